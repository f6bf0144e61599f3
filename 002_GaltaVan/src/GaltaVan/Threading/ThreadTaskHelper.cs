using System.Runtime.CompilerServices;
using GaltaVan.Diagnostics;

namespace GaltaVan.Threading
{
    public delegate void AsyncOpMethodInvoker( AsyncOp opInfo );

    public delegate TResult AsyncOpMethodInvoker<TResult>( AsyncOp<TResult> opInfo );

    public delegate object ObjectFunc();

    public delegate void OpInfoMethodInvoker( OpInfoToken opInfo );

    public delegate TResult OpInfoMethodInvoker<TResult>( OpInfoToken opInfo );

    public delegate void OpProgressChangedEventHandler( object source, OpProgressChangedEventArgs e );

    /// <summary>
    /// The states follow the lifecycle order: an operation is NotStarted, then Started, then
    /// Finished. Keep the explicit values if states are compared or stored as numbers.
    /// </summary>
    public enum OpState
    {
        NotStarted = 0,

        Started = 1,

        Finished = 2
    }

    public delegate void OperationCompletedEventHandler( object source, OperationCompletedEventArgs e );

    public delegate void OperationCompletedEventHandler<T>( object source, OperationCompletedEventArgs<T> e );

    public delegate void ProfilerProgressChangedEventHandler( object source, ProfilerProgressChangedEventArgs e );
}
