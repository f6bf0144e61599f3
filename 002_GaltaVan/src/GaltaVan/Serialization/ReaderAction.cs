namespace GaltaVan.Serialization
{
	/// <summary>
	/// Represents a method that reads data using a <see cref="HierarchicalReader"/>.
	/// </summary>
	public delegate void ReaderAction(HierarchicalReader reader);
}
