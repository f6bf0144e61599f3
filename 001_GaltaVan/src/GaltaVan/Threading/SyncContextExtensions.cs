using System;
using System.Threading.Tasks;

namespace GaltaVan.Threading
{
    /// <summary>
    /// Calls that return a value, or a task, through a synchronization context: the function runs
    /// where the context runs its actions.
    /// </summary>
    public static class SyncContextExtensions
    {
        /// <summary>
        /// Blocks until the function has run; its exception is rethrown here.
        /// </summary>
        public static T Invoke<T>( this ISyncContextEx syncContext, Func<T> func )
        {
            T result = default( T );
            syncContext.Invoke( () => { result = func(); } );
            return result;
        }

        /// <summary>
        /// The task completes with the function's result, or its exception, once it has run.
        /// </summary>
        public static Task<T> InvokeAsync<T>( this ISyncContextEx syncContext, Func<T> func )
        {
            var tcs = new TaskCompletionSource<T>();
            syncContext.BeginInvokeAlways( () =>
            {
                try
                {
                    tcs.SetResult( func() );
                }
                catch( Exception ex )
                {
                    tcs.SetException( ex );
                }
            } );
            return tcs.Task;
        }

        /// <summary>
        /// The function starts where the context runs its actions; the task completes when the
        /// function's task does.
        /// </summary>
        public static Task<T> InvokeAsync<T>( this ISyncContextEx syncContext, Func<Task<T>> func )
        {
            return InvokeAsync<Task<T>>( syncContext, func ).Unwrap();
        }

        public static Task InvokeAsync( this ISyncContextEx syncContext, Func<Task> func )
        {
            return InvokeAsync<Task>( syncContext, func ).Unwrap();
        }
    }
}
