namespace Metadata
{
	/// <summary>
	/// The kind of key of a <see cref="TypedKeyValue"/>.
	/// </summary>
	public enum RepositoryKind
	{
	}
}
