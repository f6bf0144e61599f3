/*
 * Marshals work onto one WPF dispatcher thread and lets that thread keep running queued calls
 * while it is itself blocked waiting. Work arrives by three routes: direct dispatcher posts
 * (BeginInvokeAlways, Post), a reentrant queue used by synchronous calls from other threads
 * (Invoke, Send, TryInvokeNonBlocking, BeginInvokeReentrant), and a nonblocking queue that is held
 * back while any scope from CreateNonblockingScope is open. Reentrant items are taken one at a
 * time by posted Dispatch calls, by CheckReentrantCall, or by the wait loop of
 * InvokeOnWorkerThread. That loop runs an action on a pool thread while pumping the queue, so the
 * worker can call Invoke back without deadlocking. queueMutex guards the nonblocking state, and
 * syncRoot guards the reentrant queue and its event.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

using GaltaVan.Diagnostics;
using GaltaVan.Threading;

namespace A
{
    /// <summary>
    /// Synchronizations support for WPF dispatcher threads.
    /// </summary>
    /// <remarks>
    /// <para>This sync context also supports reentrancy by automatically allowing previously
    /// invoked functions complete.</para>
    /// </remarks>
    internal class MainThreadInvoker : GaltaVan.Profiler.VsIntegration.OutOfProc.DirectCallDispatcher, IReentrantSyncContext, ISyncContextEx
    {
        /// <summary>
        /// Create a new MainThreadInvoker instance tied to the specified WPF dispatcher.
        /// </summary>
        internal MainThreadInvoker(Dispatcher dispatcher, IExceptionHandler exceptionHandler)
        {
            this.dispatcher = dispatcher;
            syncContext = new DispatcherPostContext(this.dispatcher);
            ExceptionHandler = exceptionHandler;
            // Both delegates are created once, so each post of Dispatch reuses the same delegate
            // instead of converting the method group on every call.
            this.dispatchAction = Dispatch;
            this.dispatchCallback = DispatchCallback;
        }

        /// <remarks>
        /// <para>This method may be called from another thread.</para>
        /// </remarks>
        public bool InvokeRequired => dispatcher != Dispatcher.CurrentDispatcher;

        /// <summary>
        /// Retrieves the event triggered when as reentrant call is being made.
        /// </summary>
        public WaitHandle PendingReentrantCallEvent => reentrantEvent;

        /// <summary>
        /// Creates a nonblocking scope that replaces BeginInvokeNonBlocking with BeginInvokeAlways. 
        /// The calling code should dispose the scope to revert the behavior of
        /// BeginInvokeNonBlocking, executing any non-blocking actions queued during the lifetime 
        /// of the nonblocking scope.
        /// </summary>
        public NonblockingScope CreateNonblockingScope()
        {
            // Incrementing under queueMutex and pulsing wakes any TryInvokeNonBlocking caller
            // waiting on this monitor, so it sees the open scope and marks its not-yet-started
            // action to be skipped.
            lock (queueMutex)
            {
                Interlocked.Increment(ref nonblockingCount);
                Monitor.PulseAll(queueMutex);
            }
            // Scopes nest: each one adds one to nonblockingCount, and only the dispose that brings
            // the count back to zero drains the held queue.
            return new NonblockingScope(this);
        }

        /// <summary>
        /// Posts at Normal priority and returns at once; it bypasses both internal queues, so
        /// CheckReentrantCall and the InvokeOnWorkerThread pump never run these actions.
        /// </summary>
        public void BeginInvokeAlways(Action action) => dispatcher.BeginInvoke(DispatcherPriority.Normal, action);

        /// <summary>
        /// Queues the action on the same reentrant queue as Invoke, so it runs when the posted
        /// Dispatch reaches it, or earlier if the dispatcher thread pumps the queue through
        /// CheckReentrantCall or InvokeOnWorkerThread; no completion event is created because
        /// nobody waits on it.
        /// </summary>
        public void BeginInvokeReentrant(Action action)
        {
            using (var item = new FunctionItem(action, false))
            {
                lock (syncRoot)
                {
                    reentrantQueue.Enqueue(item);

                    // The event is set on the empty-to-one transition and reset by each consumer
                    // that empties the queue, so it tracks whether items are waiting.
                    if (reentrantQueue.Count == 1)
                    {
                        reentrantEvent.Set();
                    }
                }

                // Triggers call to Dispatch(...) asynchronously
                syncContext.Post(dispatchCallback, null);
            }
        }

        /// <summary>
        /// On the dispatcher's own thread the action completes before this returns; from any other
        /// thread it is only posted.
        /// </summary>
        public void BeginInvokeIfRequired(Action action)
        {
            if (dispatcher.Thread == Thread.CurrentThread)
            {
                action();
            }
            else
            {
                BeginInvokeAlways(action);
            }
        }

        /// <summary>
        /// While a scope is open the action just waits in nonblockingQueue; otherwise a drain is
        /// posted. Several calls outside a scope post several drains, and the later ones find the
        /// queue empty.
        /// </summary>
        public void BeginInvokeNonBlocking(Action action)
        {
            bool beginInvoke;

            lock (queueMutex)
            {
                nonblockingQueue.Enqueue(new FunctionItem(action, false));
                // Example: with one scope open the count is 1, so no drain is posted and the item
                // runs when EndNonblockingScope drops the count to 0.
                beginInvoke = nonblockingCount == 0;
            }

            if (beginInvoke)
            {
                BeginInvokeAlways(InvokeNonBlocking);
            }
        }

        /// <summary>
        /// Runs at most one pending reentrant call inline on the dispatcher thread, for example a
        /// blocked Invoke from another thread; it throws InvalidOperationException on any other
        /// thread and does nothing when the queue is empty.
        /// </summary>
        public void CheckReentrantCall()
        {
            if (dispatcher.Thread != Thread.CurrentThread)
                throw new InvalidOperationException();

            FunctionItem item = null;

            lock (syncRoot)
            {
                if (reentrantQueue.Count > 0)
                {
                    item = reentrantQueue.Dequeue();
                    if (reentrantQueue.Count == 0)
                        reentrantEvent.Reset();
                }
            }

            // The item runs outside syncRoot so other threads can keep queuing while it executes.
            if (item != null)
                DispatchReentrantFunctionItem(item);
        }

        /// <summary>
        /// Returns the same instance rather than a copy, so every captured context shares one set
        /// of queues, locks and scope count.
        /// </summary>
        public override SynchronizationContext CreateCopy() => this;

        /// <remarks>
        /// <para>This method is called from the dispatcher thread.</para>
        /// </remarks>
        public void EndNonblockingScope()
        {
            // Only the dispose that reaches zero drains the queue. On the dispatcher thread the
            // drain runs inline; elsewhere it is posted, so the items still execute on the
            // dispatcher thread.
            if (Interlocked.Decrement(ref nonblockingCount) == 0)
            {
                if (!InvokeRequired)
                {
                    // Called on the dispatcher thread, so we don't need to BeginInvoke
                    InvokeNonBlocking();
                }
                else
                {
                    BeginInvokeAlways(InvokeNonBlocking);
                }
            }
        }

        /// <summary>
        /// Runs inline on the dispatcher thread. Otherwise the caller blocks until the dispatcher
        /// thread has run the action, and any exception it threw is rethrown here.
        /// </summary>
        public void Invoke(Action action)
        {
            if (dispatcher.Thread == Thread.CurrentThread)
            {
                action();
            }
            else
            {
                // Passing true gives the item a CompletedEvent, which
                // DispatchReentrantFunctionItem sets after the action finishes or fails; disposing
                // the item releases that event.
                using (var item = new FunctionItem(action, true))
                {
                    lock (syncRoot)
                    {
                        reentrantQueue.Enqueue(item);

                        if (reentrantQueue.Count == 1)
                        {
                            reentrantEvent.Set();
                        }
                    }

                    // Triggers call to Dispatch(...) asynchronously
                    syncContext.Post(DispatchSyncCall, null);

                    // Whichever dispatcher-side path dequeues the item first runs it: the posted
                    // DispatchSyncCall, CheckReentrantCall, or the InvokeOnWorkerThread pump. The
                    // pump case is what lets a worker thread call back here without deadlock.
                    WaitHandle.WaitAny(new WaitHandle[] { item.CompletedEvent });

                    if (item.Exception != null)
                        throw item.Exception;
                }
            }
        }

        /// <summary>
        /// SynchronizationContext.Post maps to a plain dispatcher post and Send maps to the
        /// blocking Invoke.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => BeginInvokeAlways(() => d(state));

        public override void Send(SendOrPostCallback d, object? state) => Invoke(() => d(state));

        /// <summary>
        /// Runs the action synchronously on the dispatcher thread unless a scope is open, or opens
        /// before the action starts. It returns false without running the action in that case, true
        /// after it ran, and rethrows the action's exception; the caller blocks until the
        /// dispatcher thread has run or skipped the wrapper.
        /// </summary>
        public bool TryInvokeNonBlocking(Action action)
        {
            lock (queueMutex)
            {
                if (nonblockingCount > 0)
                    return false;
            }

            // finished, running, nonblockingPending and nonblockingAborted are read and written
            // only under queueMutex and form the handshake between this caller and the wrapper
            // running on the dispatcher thread.
            bool finished = false;
            bool running = false;
            bool nonblockingPending = false;
            bool nonblockingAborted = false;
            Exception? actionException = null;
            Action currentInvoke = () =>
            {
                lock (queueMutex)
                {
                    // The caller has already seen a scope open, so the action is skipped and the
                    // caller is woken to return false.
                    if (nonblockingPending)
                    {
                        nonblockingAborted = true;
                        Monitor.PulseAll(queueMutex);
                        return;
                    }
                    // Once running is set the caller ignores newly opened scopes, so an action
                    // that has started always completes and its outcome is reported.
                    running = true;
                }

                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    actionException = ex;
                }
                finally
                {
                    lock (queueMutex)
                    {
                        running = false;
                        finished = true;
                        Monitor.PulseAll(queueMutex);
                    }
                }
            };

            // The queue is non-empty after this enqueue, so the event is set directly, and
            // dispatchAction posts Dispatch to pull one item.
            lock (syncRoot)
            {
                var item = new FunctionItem(currentInvoke, false);
                reentrantQueue.Enqueue(item);
                reentrantEvent.Set();
            }
            dispatcher.BeginInvoke(DispatcherPriority.Normal, dispatchAction);

            lock (queueMutex)
            {
                while (true)
                {
                    // Example: a scope opens while the wrapper is still queued. The pulse from
                    // CreateNonblockingScope wakes this loop and sets nonblockingPending; when the
                    // wrapper is later dequeued it sets nonblockingAborted and the loop returns
                    // false. Had running already been set, the loop would keep waiting for
                    // finished instead.
                    if (!running)
                    {
                        if (finished)
                        {
                            if (actionException != null)
                                throw actionException;
                            return true;
                        }
                        else if (nonblockingAborted)
                        {
                            return false;
                        }
                        else if (nonblockingCount > 0)
                        {
                            nonblockingPending = true;
                        }
                    }
                    Monitor.Wait(queueMutex);
                }
            }
        }

        /// <summary>
        /// Runs action(state) through InvokeOnWorkerThread. A null state skips the call entirely,
        /// and any exception is passed to ExceptionHandler with ThrowIfUserMode rather than
        /// propagating directly.
        /// </summary>
        internal void Invoke<T>(T state, Action<T> action)
        {
            var cb = new ParametrizedDispatchItem<T>(action, state);
            if (cb.State != null)
            {
                try
                {
                    this.InvokeOnWorkerThread(() => { cb.Invoke(); });
                }
                catch (Exception ex)
                {
                    this.ExceptionHandler.HandleException(ex, UnexpectedExceptionAction.ThrowIfUserMode);
                }
            }
        }

        internal TRes InvokeRes<TArg, TRes>(TArg arg, Func<TArg, TRes> func)
            where TRes : class
        {
            // The result is returned only when the call succeeds; a null argument, or an exception
            // that the handler does not rethrow, yields null.
            var cb = new ParametrizedDispatchItem<TArg, TRes>(func, arg);
            if (cb.State != null)
            {
                try
                {
                    TRes? result = default(TRes);
                    this.InvokeOnWorkerThread(() =>
                    {
                        result = cb.Invoke();
                    }
                        );
                    return result;
                }
                catch (Exception ex)
                {
                    this.ExceptionHandler.HandleException(ex, UnexpectedExceptionAction.ThrowIfUserMode);
                }
            }

            return default(TRes);
        }

        internal TRes? InvokeStructRes<TArg, TRes>(TArg arg, Func<TArg, TRes> func)
            where TRes : struct
        {
            // Overload for functions returning a plain struct; the result is lifted to a nullable
            // so that null can stand for a skipped or failed call.
            var cb = new ParametrizedDispatchStructItem<TArg, TRes>(func, arg);
            if (cb.State != null)
            {
                try
                {
                    TRes? result = default(TRes?);
                    this.InvokeOnWorkerThread(() => { result = cb.Invoke(); });
                    return result;
                }
                catch (Exception ex)
                {
                    this.ExceptionHandler.HandleException(ex, UnexpectedExceptionAction.ThrowIfUserMode);
                }
            }

            return null;
        }

        /// <summary>
        /// Same as the overload above for functions that already return a nullable, so a null from
        /// the function itself looks the same as a skipped or failed call.
        /// </summary>
        internal TRes? InvokeStructRes<TArg, TRes>(TArg arg, Func<TArg, TRes?> func)
            where TRes : struct
        {
            var cb = new ParametrizedDispatchFuncItem<TArg, TRes>(func, arg);
            if (cb.State != null)
            {
                try
                {
                    TRes? result = default(TRes?);
                    this.InvokeOnWorkerThread(() =>
                    {
                        result = cb.Invoke();
                    }
                        );
                    return result;
                }
                catch (Exception ex)
                {
                    this.ExceptionHandler.HandleException(ex, UnexpectedExceptionAction.ThrowIfUserMode);
                }
            }

            return null;
        }

        /// <summary>
        /// Runs the action on a thread-pool task while the calling thread waits, pumping reentrant
        /// queue items one at a time. This lets the worker make synchronous Invoke calls back to
        /// the calling dispatcher thread. Returns after the worker ends and rethrows its exception
        /// on the calling thread.
        /// </summary>
        internal override void InvokeOnWorkerThread(Action action)
        {
            // PreSyncCall is raised on the calling thread before the worker starts.
            PreSyncCall?.Invoke(this, EventArgs.Empty);

            var item = new AsyncInvokeItem(action, this);

            item.Exception = null;
            item.Finished = false;

            ManualResetEvent completedEvent = new ManualResetEvent(false);
            try
            {
                void waitTaskFunc()
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        item.Exception = ex;
                    }
                    finally
                    {
                        // Finished is written under syncRoot, the same lock the pump holds when it
                        // reads the flag, so the pump sees it together with the signaled event.
                        lock (syncRoot)
                        {
                            item.Finished = true;
                            completedEvent.Set();
                        }
                    }
                }

                Task.Run(waitTaskFunc);

                // The pump wakes when the worker completes or when a reentrant item arrives; both
                // events are manual-reset, so a signal set before WaitAny is not missed.
                var events = new WaitHandle[] { completedEvent, reentrantEvent };
                while (true)
                {
                    FunctionItem? function = null;
                    lock (syncRoot)
                    {
                        // Completion is checked before the queue, so items still queued after the
                        // worker finishes are left for their posted Dispatch calls.
                        if (item.Finished)
                            break;

                        if (reentrantQueue.Count > 0)
                        {
                            function = reentrantQueue.Dequeue();
                            if (reentrantQueue.Count == 0)
                                reentrantEvent.Reset();
                        }
                    }

                    // Each item runs outside the lock, and the loop re-checks completion after
                    // every item.
                    if (function != null)
                        DispatchReentrantFunctionItem(function);
                    else
                    {
                        WaitHandle.WaitAny(events);
                    }
                }
            }
            finally
            {
                // On a normal exit the worker has already set this event, because Finished and Set
                // happen together under syncRoot.
                if (completedEvent != null)
                    completedEvent.Dispose();
            }

            if (item.Exception != null)
                throw item.Exception;
        }

        /// <summary>
        /// Takes at most one reentrant item per call, matching the one post made per enqueue; if
        /// another path already took that item, the queue is empty and nothing happens.
        /// </summary>
        private void Dispatch()
        {
            FunctionItem? item = null;

            lock (syncRoot)
            {
                if (reentrantQueue.Count > 0)
                {
                    item = reentrantQueue.Dequeue();
                    if (reentrantQueue.Count == 0)
                        reentrantEvent.Reset();
                }
            }

            if (item != null)
                DispatchReentrantFunctionItem(item);
        }

        /// <summary>
        /// Drains the nonblocking queue item by item, stopping early when a scope opens so that the
        /// remaining items wait for EndNonblockingScope. Each item runs outside queueMutex, and an
        /// exception from one item leaves the rest queued.
        /// </summary>
        private void InvokeNonBlocking()
        {
            while (true)
            {
                FunctionItem? item;
                lock (queueMutex)
                {
                    if (nonblockingCount > 0)
                        break;
                    else if (nonblockingQueue.Count > 0)
                    {
                        item = nonblockingQueue.Dequeue();
                    }
                    else
                        break;
                }

                item.Function();
            }
        }

        /// <summary>
        /// For Action items the exception is stored on the item and CompletedEvent is set in
        /// finally, which releases a blocked Invoke even on failure. Items built from a
        /// Func&lt;Task&gt; start the task and complete their TaskCompletionSource when it ends,
        /// without waiting here.
        /// </summary>
        private void DispatchReentrantFunctionItem(FunctionItem item)
        {
            if (item.Function != null)
            {
                try
                {
                    item.Function();
                }
                catch (Exception ex)
                {
                    item.Exception = ex;
                }
                finally
                {
                    item.CompletedEvent?.Set();
                }
            }
            else
            {
                var task = item.TaskFunc();
                task.ContinueWith(t =>
                {
                    if (t.IsFaulted)
                        item.TaskCompletionSource.SetException(t.Exception);
                    else
                        item.TaskCompletionSource.SetResult(true);
                });
            }
        }

        /// <summary>
        /// SendOrPostCallback adapters around Dispatch; the state argument is ignored.
        /// </summary>
        private void DispatchCallback(object state)
        {
            Dispatch();
        }

        private void DispatchSyncCall(object state)
        {
            Dispatch();
        }

        /// <summary>
        /// Guards nonblockingQueue, reads of nonblockingCount and TryInvokeNonBlocking's flags, and
        /// is the monitor for its Wait/PulseAll handshake.
        /// </summary>
        private readonly object queueMutex = new object();
        private Queue<FunctionItem> nonblockingQueue = new Queue<FunctionItem>();
        /// <summary>
        /// Filled by Invoke, BeginInvokeReentrant and TryInvokeNonBlocking, and emptied by
        /// Dispatch, CheckReentrantCall and the InvokeOnWorkerThread pump, always under syncRoot.
        /// </summary>
        private Queue<FunctionItem> reentrantQueue = new Queue<FunctionItem>();

        /// <summary>
        /// Signaled while reentrantQueue holds items; exposed as PendingReentrantCallEvent and
        /// waited on by the InvokeOnWorkerThread pump.
        /// </summary>
        private ManualResetEvent reentrantEvent = new ManualResetEvent(false);
        private object syncRoot = new object();

        private readonly Dispatcher dispatcher;

        /// <summary>
        /// Number of open nonblocking scopes; at zero, nonblocking actions are dispatched
        /// immediately.
        /// </summary>
        private int nonblockingCount = 0;
        private SynchronizationContext syncContext;

        private readonly IExceptionHandler ExceptionHandler;

        /// <summary>
        /// Event triggered before a synchronous call is made.
        /// </summary>
        /// <remarks>
        /// <para>This event is triggered before the call, on the invoking thread.</para>
        /// </remarks>
        public event EventHandler? PreSyncCall;

        private readonly Action dispatchAction;

        private readonly SendOrPostCallback dispatchCallback;

        /// <summary>
        /// Manages a nonblocking scope. The calling code should dispose the scope to revert the behavior of
        /// BeginInvokeNonBlocking, executing any non-blocking actions queued during the lifetime 
        /// of the ManagedScope.
        /// </summary>
        public struct NonblockingScope : IDisposable
        {
            private MainThreadInvoker? syncContext;

            /// <summary>
            /// Disposes this scope.
            /// </summary>
            public void Dispose()
            {
                // The field is cleared after the first Dispose, so disposing the same variable
                // twice ends the scope only once; a copy of the struct keeps its own reference.
                if (syncContext != null)
                {
                    syncContext.EndNonblockingScope();
                    syncContext = null;
                }
            }

            internal NonblockingScope(MainThreadInvoker syncContext)
            {
                this.syncContext = syncContext;
            }
        }

        /// <summary>
        /// Holds either an Action, with a CompletedEvent only when a caller waits synchronously, or
        /// a Func&lt;Task&gt; whose outcome goes to TaskCompletionSource;
        /// DispatchReentrantFunctionItem picks the path by whether Function is null.
        /// </summary>
        private class FunctionItem : IDisposable
        {
            internal readonly Action Function;
            internal readonly Func<Task>? TaskFunc;

            internal TaskCompletionSource<bool>? TaskCompletionSource;

            internal FunctionItem(Action function, bool invokeSync)
            {
                this.Function = function;
                if (invokeSync)
                    this.CompletedEvent = new ManualResetEvent(false);
            }

            internal FunctionItem(Func<Task> taskFunc)
            {
                this.TaskFunc = taskFunc;
                this.TaskCompletionSource = new TaskCompletionSource<bool>();
            }

            internal ManualResetEvent? CompletedEvent;
            internal Exception? Exception;

            public void Dispose() => this.CompletedEvent?.Dispose();
        }

        /// <summary>
        /// Binds one argument to a delegate so that InvokeOnWorkerThread can run it as a
        /// parameterless call; the three classes below do the same for functions with results.
        /// </summary>
        private sealed class ParametrizedDispatchItem<T0>
        {
            internal readonly Action<T0> Action;
            internal T0 State;

            internal ParametrizedDispatchItem(Action<T0> action, T0 state)
            {
                this.Action = action;
                this.State = state;
            }

            internal void Invoke() => this.Action(this.State);
        }

        private sealed class ParametrizedDispatchItem<TArg, TRes>
            where TRes : class
        {
            internal readonly Func<TArg, TRes?> Func;
            internal readonly TArg State;

            internal ParametrizedDispatchItem(Func<TArg, TRes?> func, TArg state)
            {
                this.Func = func;
                this.State = state;
            }

            internal TRes? Invoke() => this.Func(this.State);
        }

        private sealed class ParametrizedDispatchStructItem<TArg, TRes>
            where TRes : struct
        {
            internal readonly Func<TArg, TRes> Func;
            internal readonly TArg State;

            internal ParametrizedDispatchStructItem(Func<TArg, TRes> func, TArg state)
            {
                this.Func = func;
                this.State = state;
            }

            internal TRes? Invoke() => this.Func(this.State);
        }

        private sealed class ParametrizedDispatchFuncItem<TArg, TRes>
           where TRes : struct
        {
            internal readonly Func<TArg, TRes?> Func;
            internal readonly TArg State;

            internal ParametrizedDispatchFuncItem(Func<TArg, TRes?> func, TArg state)
            {
                this.Func = func;
                this.State = state;
            }

            internal TRes? Invoke() => Func(State);
        }

        /// <summary>
        /// Shared between the worker task and the pumping thread: the worker writes Exception and,
        /// under syncRoot, Finished, and the pump reads both after the worker ends.
        /// </summary>
        private sealed class AsyncInvokeItem
        {
            public MainThreadInvoker Context { get; }

            public Action Action { get; }

            public bool Finished { get; set; }

            internal AsyncInvokeItem(Action action, MainThreadInvoker context)
            {
                this.Action = action;
                this.Context = context;
            }

            public Exception? Exception { get; set; }
        }
    }
}
