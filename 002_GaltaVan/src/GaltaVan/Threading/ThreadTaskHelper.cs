/*
 * Declares the delegate types that hand work and progress to async operations and profiler tasks,
 * where each generic variant returns a TResult or T and its non-generic twin returns nothing.
 */
using System.Runtime.CompilerServices;
using GaltaVan.Diagnostics;

namespace GaltaVan.Threading
{
    public delegate void AsyncOpMethodInvoker( AsyncOp opInfo );

    public delegate TResult AsyncOpMethodInvoker<TResult>( AsyncOp<TResult> opInfo );

    public delegate object ObjectFunc();

    public delegate void OpInfoMethodInvoker( OpInfoToken opInfo );

    public delegate TResult OpInfoMethodInvoker<TResult>( OpInfoToken opInfo );

    /// <summary>
    /// Follows the standard sender and event-args handler shape.
    /// </summary>
    public delegate void OpProgressChangedEventHandler( object source, OpProgressChangedEventArgs e );

    public delegate void ProfilerTaskAction( TaskProgress progress );

    public delegate T ProfilerTaskFunc<T>( TaskProgress progress );

    public delegate void ProfilerTaskCallback( ProfilerTask task );

    public delegate void ProfilerProgressChangedEventHandler( object source, ProfilerProgressChangedEventArgs e );
}
