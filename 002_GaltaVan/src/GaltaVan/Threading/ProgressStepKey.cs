using System;

namespace GaltaVan.Threading
{
	/// <summary>
	/// Names a step of a long operation, so its share of the overall progress can be looked up in
	/// <see cref="ProgressWeights"/>. A key made without a name is used only by reference.
	/// </summary>
	public sealed class ProgressStepKey
	{
		private readonly string name;

		public ProgressStepKey()
		{
		}

		public ProgressStepKey(string name)
		{
			this.name = name;
		}

		public string Name
		{
			get { return this.name; }
		}
	}
}
