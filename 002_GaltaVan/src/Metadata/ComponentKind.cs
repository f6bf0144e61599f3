namespace Metadata
{
	/// <summary>
	/// Which installed component an <see cref="InstalledComponent"/> denotes.
	/// </summary>
	public enum ComponentKind
	{
		Whidbey,
		Marshal
	}
}
