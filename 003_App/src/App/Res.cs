namespace App
{
	/// <summary>
	/// Texts that App's classes show.
	/// </summary>
	internal static class Res
	{
		internal const string TempCleanupError = "A temporary file could not be created.";
	}
}
