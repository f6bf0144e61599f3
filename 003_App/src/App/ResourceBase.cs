namespace App
{
	/// <summary>
	/// Base of the named items: name, kind, origin, value index and range.
	/// </summary>
	internal abstract class ResourceBase
	{
		protected ResourceBase() {}

		protected ResourceBase(string name, ItemKind kind)
		{
			this.Name = name;
			this.Kind = kind;
		}

		internal string Name { get; set; }

		internal ItemKind Kind { get; set; }

		internal ItemOrigin Origin { get; set; }

		internal int ValueIndex { get; set; }

		internal long Minimum { get; set; }

		internal long Maximum { get; set; }
	}
}
