/*
 * Declares how profiler operations are awaited: a waiter for sets of asynchronous operations with
 * a cancel behaviour, timeout and continue event, a variant for one blocking operation, and
 * related enums.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace GaltaVan.NetMemProfiler
{
	public enum ErrorAction
	{
		None = 0,
		Throw = 1,
		ShowMessage = 2
	}

	public interface IAsyncOpWaiter
	{
		void WaitForOperations(IEnumerable<GaltaVan.Threading.AsyncOp> operations, WaitBehavior cancelBehavior, TimeSpan timeout, ManualResetEvent continueEvent);

		void ShowOperationError(Exception error);
	}

	public interface IBlockingAsyncOpWaiter : IAsyncOpWaiter
	{
		void WaitForBlockingOperation(GaltaVan.Threading.AsyncOp operation, ManualResetEvent continueEvent);
	}

	public enum ProfilerTaskBehaviour
	{
		Normal = 0,
		BlocksMainThread = 1,
		PauseTargetForDebugging = 2
	}

	/// <summary>
	/// Bits 1, 4, 8, 16 and 32, with 2 unused; Default sets none.
	/// </summary>
	[System.Flags]
	public enum WaitBehavior
	{
		Default = 0,
		ShowAvailableCancel = 1,
		AlwaysShowCancel = 4,
		AlwaysEnableCancel = 8,
		AllowLimitedUi = 16,
		SynchronousWait = 32
	}
}
