namespace GaltaVan.Serialization
{
	/// <summary>
	/// Reads hierarchical data; a <see cref="ReaderAction"/> is given one to read with.
	/// </summary>
	public class HierarchicalReader
	{
	}
}
