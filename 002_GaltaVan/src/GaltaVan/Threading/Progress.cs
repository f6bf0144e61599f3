using System;


namespace GaltaVan.Threading
{
	/// <summary>
	/// Specifies the kind of of progress information that is available for an <see cref="GaltaVan.Threading.IOpProgress"/> instance.
	/// </summary>
	public enum ProgressType
	{
		/// <summary>
		/// No progress information is available.
		/// </summary>
		Unknown,

		/// <summary>
		/// A known progress value is available.
		/// </summary>
		Known,

		/// <summary>
		/// An estimated progress value is available.
		/// </summary>
		Estimated,

		/// <summary>
		/// Signals that we're waiting for user input.
		/// </summary>
		WaitingForUser,

		/// <summary>
		/// The amount done is not known, so a progress display just ticks; the same as Unknown.
		/// </summary>
		Indeterminate = Unknown,
	}

	/// <summary>
	/// Specifies the flags available for an operation.
	/// </summary>
	[Flags()]
	public enum OpFlags
	{
		/// <summary>
		/// The default behaviour.
		/// </summary>
		None = 0,

		/// <summary>
		/// The operation accepts cancel.
		/// </summary>
		AllowCancel = 0x01,

		/// <summary>
		/// The operation supports progress reporting.
		/// </summary>
		KnownProgress = 0x02, 
	}

	/// <summary>
	/// Specifies the operation state.
	/// </summary>
	public enum OpState
	{
		/// <summary>
		/// THe operation hasn't been started yet.
		/// </summary>
		NotStarted = 0,

		/// <summary>
		/// The operation has been started, but hasn't been finished yet.
		/// </summary>
		Started,

		/// <summary>
		/// The operation is finished.
		/// </summary>
		Finished,
	}
}
