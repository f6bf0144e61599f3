using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using DevExpress.Mvvm;

using GaltaVan.NetMemProfiler;
using GaltaVan.Services;
using GaltaVan.Threading;

namespace GaltaVan.Mvvm
{
    /// <summary>
    /// Waits for a session window's operations while its dispatcher keeps running: the window is
    /// disabled, and the operations' progress messages go to the progress view model until they end,
    /// the continue event is set or the time-out has passed (a negative time-out waits without a
    /// limit). Off the window's thread, or with WaitBehavior.SynchronousWait, the wait blocks instead.
    /// Errors are shown with the dialog services' message box.
    /// </summary>
    public class AsyncWaiterService : IAsyncOpWaiter
    {
        private readonly FrameworkElement owner;

        public AsyncWaiterService(FrameworkElement owner)
        {
            this.owner = owner;
        }

        public DialogServices DialogServices { get; set; }

        public ProgressViewModel ProgressViewModel { get; set; }

        public void WaitForOperations(IEnumerable<AsyncOp> operations, WaitBehavior cancelBehavior, TimeSpan timeout, ManualResetEvent continueEvent)
        {
            List<AsyncOp> pending = new List<AsyncOp>(operations);
            if (pending.Count == 0)
            {
                return;
            }

            // Not disposed: a result callback may still set it after a time-out or a continue.
            ManualResetEvent finished = new ManualResetEvent(false);
            int remaining = pending.Count;
            foreach (AsyncOp operation in pending)
            {
                operation.GetResult(result =>
                {
                    if (Interlocked.Decrement(ref remaining) == 0)
                    {
                        finished.Set();
                    }
                });
            }
            WaitHandle[] handles = continueEvent != null
                ? new WaitHandle[] { finished, continueEvent }
                : new WaitHandle[] { finished };
            int timeoutMilliseconds = timeout < TimeSpan.Zero || timeout.TotalMilliseconds >= int.MaxValue
                ? Timeout.Infinite
                : (int)timeout.TotalMilliseconds;

            if ((cancelBehavior & WaitBehavior.SynchronousWait) != 0 || !this.owner.Dispatcher.CheckAccess())
            {
                WaitHandle.WaitAny(handles, timeoutMilliseconds);
                return;
            }

            OpProgressChangedEventHandler progressHandler = this.OnProgressChanged;
            foreach (AsyncOp operation in pending)
            {
                operation.ProgressChanged += progressHandler;
            }
            bool wasEnabled = this.owner.IsEnabled;
            this.owner.IsEnabled = false;
            if (this.ProgressViewModel != null)
            {
                this.ProgressViewModel.IsActive = true;
            }
            try
            {
                DispatcherFrame frame = new DispatcherFrame();
                Task.Run(() => WaitHandle.WaitAny(handles, timeoutMilliseconds)).ContinueWith(t => frame.Continue = false);
                Dispatcher.PushFrame(frame);
            }
            finally
            {
                foreach (AsyncOp operation in pending)
                {
                    operation.ProgressChanged -= progressHandler;
                }
                this.owner.IsEnabled = wasEnabled;
                if (this.ProgressViewModel != null)
                {
                    this.ProgressViewModel.IsActive = false;
                    this.ProgressViewModel.Message = null;
                }
            }
        }

        public void ShowOperationError(Exception error)
        {
            this.DialogServices?.MessageBoxService.ShowMessage(error.Message, "", MessageButton.OK, MessageIcon.Error);
        }

        private void OnProgressChanged(object source, OpProgressChangedEventArgs e)
        {
            OpProgress child = e.Progress.ChildProgress;
            string message = child != null ? e.Progress.Message + ": " + child.Message : e.Progress.Message;
            this.owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (this.ProgressViewModel != null)
                {
                    this.ProgressViewModel.Message = message;
                }
            }));
        }
    }
}
