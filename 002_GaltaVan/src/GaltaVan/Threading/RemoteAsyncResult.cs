using System;

namespace GaltaVan.Threading
{
	/// <summary>
	/// The end of a remote operation as passed to the Completed callbacks of RemoteAsyncOps.cs;
	/// those contracts name it only, so it carries nothing yet.
	/// </summary>
	[Serializable]
	public class RemoteAsyncResult
	{
	}
}
