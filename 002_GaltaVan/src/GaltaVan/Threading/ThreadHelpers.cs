using System;
using System.Collections.Generic;
using System.Threading;


namespace GaltaVan.Threading
{
	public delegate void CancelCallback();

	public enum ConcurrencyBehaviour {
		ThrowException,
		WaitForFinished
	}

	public enum ErrorAction {
		None,
		Throw,
		ShowMessage
	}

	/// <summary>
	/// Each value is a single bit, so options combine with |. Default is zero, so test a flag with
	/// &amp; rather than comparing for equality.
	/// </summary>
	[Flags]
	public enum WaitBehavior {
		Default = 0,
		ShowAvailableCancel = 1,
		AlwaysShowCancel = 4,
		AlwaysEnableCancel = 8,
		AllowLimitedUi = 16,
		SynchronousWait = 32
	}

	public interface IAsyncOpWaiter
	{
		/// <summary>
		/// cancelBehavior is a WaitBehavior flags value and may hold several options at once.
		/// </summary>
		void WaitForOperations( IEnumerable<AsyncOp> operations, WaitBehavior cancelBehavior,
			TimeSpan timeout, ManualResetEvent continueEvent );
		void ShowOperationError( Exception error );
	}

	public interface IBlockingAsyncOpWaiter : IAsyncOpWaiter
	{
		void WaitForBlockingOperation( AsyncOp operation, ManualResetEvent continueEvent );
	}
}
