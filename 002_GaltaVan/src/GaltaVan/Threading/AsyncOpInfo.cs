using System;
using GaltaVan.Diagnostics;

namespace GaltaVan.Threading
{
	/// <summary>
	/// The bits combine, so AllowCancel | KnownProgress is 3. Even without KnownProgress,
	/// WaitingForUser progress may be reported as long as AllowCancel is set.
	/// </summary>
	[Flags]
	public enum OpFlags
	{
		None = 0,

		AllowCancel = 1,
		KnownProgress = 2
	}

	public enum ProgressType
	{
		/// <summary>
		/// Unknown progress for the operation, just show progress UI that tickes.
		/// </summary>
		Unknown,

		/// <summary>
		/// The reported <see cref="OpProgress.Progress"/> value is representative of the overall progress
		/// of the operation (i.e. progress values range between 0.0 and 1.0 throughout the lifetime of the operation).
		/// </summary>
		Known,

		/// <summary>
		/// The reported <see cref="OpProgress.Progress"/> value is not representative of the overall progress
		/// of the operation, e.g. since a single operation is an aggregated ASyncOp representing multiple
		/// lower-level operations each one with its progress ranging between 0.0 and 1.0 
		/// (i.e. progress values that ranges between 0.0 and 1.0 for each sub-operation, and then resets to 0.0 between each sub-operation).
		/// 
		/// A progress UI may show indeterminate values in this case, or a known progress if the
		/// operation or UI also provide the total progress.
		/// </summary>
		Estimated,

		/// <summary>
		/// The operation is not progressing due to waiting for the user (i.e. WaitForUser progress state).
		/// This progress can be reported even if the operation does not support progress reporting (<see cref="OpFlags.KnownProgress"/>)
		/// as long as the <see cref="OpFlags.AllowCancel"/> flag is set.
		/// </summary>
		WaitingForUser
	}
}
