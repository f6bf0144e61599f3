using System;
using System.Collections.Generic;
using System.Threading;

namespace GaltaVan.Threading
{
    /// <summary>
    /// Interface providing clean code, intercert thread separation within an application.
	/// Note that this interface isn't threadsafe in itself, i.e. locking must be used when
	/// using this interface from multiple theads.
    /// </summary>
	public interface ITaskScheduler
    {	
		/// <summary>
		/// The scheduler does no locking itself. Callers reading this from several threads must
		/// hold their own lock.
		/// </summary>
		bool HasActiveTask { get; }

    }

	/// <summary>
	/// This interface can be used when running a TaskScheduler ontop of an UI thread that is
	/// synchronous, i.e. multithreading is handled with lock (this), Monitor.Wait and PulseAll.
	/// 
	/// WorkerThreads must synchcronously call Invoke instead of BeginInvoke when we can't be
	/// sure that the UI isn't executing a wait operation.
	/// 
	/// The benefit with this interface is that operations with this interface takes
	/// precedence over the regular ISynchronizeInvoke methods.
	/// 
	/// Implementations should ensure that:
	/// 1. BeginInvokes called from the main thread are processed even if called from within some type of "Invoke" 
	/// 2. BeginInvokes called from a worker thread are NOT processed while waiting for an Invoke call 
	///    (although they should still be queued in right order).
	/// 
	///  In non-worker threads:
	///							  Invoke called with WorkerThread		BeginInvoke called with WorkerThread                       
	/// Invoke called                  Process / block until processed   Process / block until processed
	/// BeginInvoke called             Process / block until processed   Queue Method, return immediately
	/// </summary>
	public interface IReentrantSyncContext : ISyncContextEx
	{
		bool TryInvokeNonBlocking( Action action );

		void BeginInvokeNonBlocking( Action action );

		void BeginInvokeReentrant( Action action );

		WaitHandle PendingReentrantCallEvent { get; }

		void CheckReentrantCall();
	}


	/// <summary>
	/// This is the base of IReentrantSyncContext. A worker thread that can't rule out the UI thread
	/// waiting should use Invoke, since BeginInvokes from workers are not processed while an Invoke
	/// is awaited.
	/// </summary>
	public interface ISyncContextEx
	{
		bool InvokeRequired { get; }
		void Invoke( Action action );
		void BeginInvokeIfRequired( Action action );
		void BeginInvokeAlways( Action action );
	}
}
