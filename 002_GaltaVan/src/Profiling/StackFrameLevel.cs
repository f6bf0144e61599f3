namespace Profiling
{
	/// <summary>
	/// The detail level of the shown stack frames, stored as an int setting.
	/// </summary>
	public enum StackFrameLevel
	{
	}
}
