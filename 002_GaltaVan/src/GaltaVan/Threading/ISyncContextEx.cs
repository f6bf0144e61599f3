using System;

using GaltaVan.Diagnostics;
using GaltaVan.Profiler.Logging;

namespace GaltaVan.Threading
{
	/// <summary>
	/// Extends the <see cref="System.Threading.SynchronizationContext"/> class with additional convenience methods.
	/// </summary>
	public interface ISyncContextEx
	{
		/// <summary>
		/// Gets if an <see cref="System.Threading.SynchronizationContext"/> is available.
		/// </summary>
		bool InvokeRequired { get; }

		/// <summary>
		/// Invokes the method in the current synchronization context, blocking until the operation has completed.
		/// </summary>
		void Invoke(Action action);

		/// <summary>
		/// Invokes the method in the current synchronization context asynchronously. 
		/// </summary>
		void BeginInvokeAlways(Action action);

		/// <summary>
		/// Invokes the method in the current synchronization context asynchronously if an <see cref="System.Threading.SynchronizationContext"/> is available; otherwise the current thread is used.
		/// </summary>
		void BeginInvokeIfRequired(Action action);
	}
}
