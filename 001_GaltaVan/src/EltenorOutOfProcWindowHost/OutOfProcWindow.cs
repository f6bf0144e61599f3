/*
 * Wraps a WPF HwndSource so that WPF content can live in a window whose caption, activation,
 * tab-out and keyboard preprocessing are relayed to a host through IOutOfProcWindowHostService. A
 * window gets its content either in the constructor or later through SetContent, which completes
 * the task that WaitForContentAsync and GetHandleAsync await. Keyboard messages are intercepted on
 * the thread's ComponentDispatcher. OnBeginPreprocessMessage forwards matching messages to the
 * host and records them in pendingMessage. Once RegisterKeyboardInputSite has run,
 * OnEndPreprocessMessage forwards the end step for the recorded message. Close removes these
 * subscriptions and disposes the window data, the content and the HwndSource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

using GaltaVan.Profiler.VsIntegration.OutOfProc;

namespace EltenorOutOfProcWindowHost
{
    internal class OutOfProcWindow : IKeyboardInputSite
    {
        private readonly IOutOfProcWindowHostService hostService;
        private readonly OutOfProcServiceInvoker serviceInvoker;
        private readonly OutOfProcWindowId windowId;

        /// <summary>
        /// The last keyboard message forwarded by OnBeginPreprocessMessage. OnEndPreprocessMessage
        /// compares its hwnd and message with the incoming message and resets message to 0 once the
        /// pair is complete.
        /// </summary>
        private MSG pendingMessage;

        /// <summary>
        /// Set by RegisterKeyboardInputSite, so that Close removes the OnEndPreprocessMessage
        /// subscription only when it was added.
        /// </summary>
        private bool keyboardSiteRegistered;

        private string caption;

        /// <summary>
        /// Null when content was passed to the constructor; otherwise SetContent completes it.
        /// </summary>
        private TaskCompletionSource<bool> contentReady;

        private HwndSource hwndSource;
        private OutOfProcCommandHandler commandHandler;
        private bool isActive;
        private object windowData;

        internal OutOfProcWindow(OutOfProcWindowId windowId, IOutOfProcWindowHostService hostService, OutOfProcServiceInvoker serviceInvoker)
            : this(windowId, hostService, null, null, serviceInvoker)
        {
        }

        internal OutOfProcWindow(OutOfProcWindowId windowId, IOutOfProcWindowHostService hostService, OutOfProcCommandHandler commandHandler, Control content, OutOfProcServiceInvoker serviceInvoker)
        {
            this.windowId = windowId;
            this.hostService = hostService;
            this.serviceInvoker = serviceInvoker;
            ComponentDispatcher.ThreadPreprocessMessage += this.OnBeginPreprocessMessage;

            HwndSourceParameters hwndSourceParameters = new HwndSourceParameters("EltenorOutOfProcWindow");
            hwndSourceParameters.WindowStyle = 0;
            HwndSource hwndSource = this.hwndSource = new HwndSource(hwndSourceParameters);
            // The window style is replaced right after the HwndSource is created, before any
            // content or sizing is applied.
            MakeChildWindow(hwndSource.Handle);
            hwndSource.CompositionTarget.BackgroundColor = System.Windows.Media.Colors.White;
            hwndSource.SizeToContent = System.Windows.SizeToContent.Manual;

            // When content is supplied, the window is ready at once, so contentReady stays null
            // and WaitForContentAsync returns a completed task. WindowData stays null on this
            // path.
            if (content != null)
            {
                this.CommandHandler = commandHandler;
                hwndSource.RootVisual = (Visual)content;
            }
            else
            {
                this.contentReady = new TaskCompletionSource<bool>();
            }
        }
        /// <summary>
        /// Message codes that OnBeginPreprocessMessage forwards to the host; any other message
        /// passes through untouched.
        /// </summary>
        private static readonly uint[] KeyboardMessages = new uint[7]
        {
            256u,
            257u,
            258u,
            260u,
            261u,
            262u,
            263u
        };

        private static readonly uint[] PostprocessMessages = new uint[7]
        {
            256u,
            257u,
            258u,
            260u,
            261u,
            262u,
            263u
        };

        private static DispatcherWorkerThread WorkerThread = new DispatcherWorkerThread();
        public string Caption
        {
            get
            {
                return this.caption;
            }
        }

        public OutOfProcCommandHandler CommandHandler
        {
            get
            {
                return this.commandHandler;
            }
            private set
            {
                this.commandHandler = value;
            }
        }

        public Control Content
        {
            get
            {
                // Returns null after Close, because Close clears hwndSource, and also when the
                // root visual is not a Control.
                return (this.hwndSource?.RootVisual) as Control;
            }
        }

        public bool IsActive
        {
            get
            {
                return this.isActive;
            }
            internal set
            {
                this.isActive = value;
            }
        }

        public object WindowData
        {
            get
            {
                return this.windowData;
            }
            private set
            {
                this.windowData = value;
            }
        }

        public OutOfProcWindowId Id
        {
            get
            {
                return this.windowId;
            }
        }

        IKeyboardInputSink IKeyboardInputSite.Sink
        {
            get
            {
                return this.hwndSource;
            }
        }

        /// <summary>
        /// On a window created without content, call this at most once, because a second SetResult
        /// on contentReady throws. The content is placed before contentReady completes, so code
        /// that awaits it sees the content.
        /// </summary>
        public void SetContent(Control content, OutOfProcCommandHandler commandHandler, object windowData)
        {
            this.hwndSource.RootVisual = (Visual)content;
            this.CommandHandler = commandHandler;
            this.WindowData = windowData;

            if (this.contentReady != null)
            {
                this.contentReady.SetResult(true);
            }
        }

        public void SetCaption(string text, bool isFilePath)
        {
            try
            {
                this.hostService?.SetWindowCaption(this.windowId, text, isFilePath);
                // Runs only if the host call did not throw. For file paths the local caption
                // becomes an empty string. An exception leaves the old caption in place and is
                // swallowed.
                this.caption = isFilePath ? "" : text;
            }
            catch
            {
            }
        }

        public async Task<bool> TrySetCaptionAsync(string text, bool isFilePath)
        {
            try
            {
                // If hostService is null, the await receives a null task and throws, and the catch
                // turns that into false. The caption changes only when the host reports success.
                if (await this.hostService?.TrySetWindowCaptionAsync(this.windowId, text, isFilePath))
                {
                    this.caption = isFilePath ? "" : text;
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        public Task WaitForContentAsync()
        {
            return this.contentReady?.Task ?? Task.FromResult(true);
        }

        /// <summary>
        /// The handle exists from construction on, but callers receive it only after content has
        /// been set.
        /// </summary>
        internal async Task<IntPtr> GetHandleAsync()
        {
            await this.WaitForContentAsync();
            return this.hwndSource.Handle;
        }

        /// <summary>
        /// Content must already be set, because the root visual is cast to Control. Continue
        /// navigation lets tabbing leave the content instead of cycling within it.
        /// </summary>
        internal void RegisterKeyboardInputSite()
        {
            Control control = (Control)this.hwndSource.RootVisual;
            KeyboardNavigation.SetTabNavigation(control, KeyboardNavigationMode.Continue);
            KeyboardNavigation.SetControlTabNavigation(control, KeyboardNavigationMode.Continue);

            ((IKeyboardInputSink)this.hwndSource).KeyboardInputSite = this;
            this.keyboardSiteRegistered = true;

            // Added after OnBeginPreprocessMessage, so a message reaching this handler can be
            // matched against the one the begin step stored.
            ComponentDispatcher.ThreadPreprocessMessage += this.OnEndPreprocessMessage;
        }

        internal void Close()
        {
            ComponentDispatcher.ThreadPreprocessMessage -= this.OnBeginPreprocessMessage;
            if (this.keyboardSiteRegistered)
            {
                ComponentDispatcher.ThreadPreprocessMessage -= this.OnEndPreprocessMessage;
            }
            // Clearing hwndSource makes a second Close skip the disposal. Window data is disposed
            // before the content and the HwndSource.
            if (this.hwndSource != null)
            {
                (this.WindowData as IDisposable)?.Dispose();
                (this.hwndSource.RootVisual as IDisposable)?.Dispose();
                this.hwndSource.Dispose();
                this.hwndSource = null;
            }
        }

        /// <summary>
        /// Overwrites the style at index -16 through SetWindowLong with the value shown, then calls
        /// SetWindowPos with zero coordinates and the given flag value.
        /// </summary>
        private static void MakeChildWindow(IntPtr handle)
        {
            NativeMethods.SetWindowLong(handle, -16, new IntPtr(1107296256));
            NativeMethods.SetWindowPos(handle, IntPtr.Zero, 0, 0, 0, 0, 39u);
        }

        bool IKeyboardInputSite.OnNoMoreTabStops(TraversalRequest request)
        {
            // Hands tab traversal to the host. If the call cannot be made, TryInvoke yields null
            // and the result is false.
            return this.serviceInvoker.TryInvoke(this.hostService, service => service.TabOut(this.windowId, new WpfTraversalRequest(request))) ?? false;
        }

        private void OnEndPreprocessMessage(ref MSG msg, ref bool handled)
        {
            // Only the message recorded by the begin step is forwarded, so the host receives end
            // calls only for messages it received begin calls for.
            if (this.pendingMessage.hwnd == msg.hwnd && this.pendingMessage.message == msg.message)
            {
                this.pendingMessage.message = 0;
                // A lambda cannot capture ref parameters, so msg and handled are copied to locals
                // first.
                MSG message = msg;
                bool wasHandled = handled;
                // The host's answer replaces handled; a failed call reports the message as not
                // handled.
                handled = this.serviceInvoker.TryInvoke(this.hostService, service => service.EndPreProcessMessage(this.windowId, new WindowsMessage(message), wasHandled)) ?? false;
            }
        }

        private void OnBeginPreprocessMessage(ref MSG msg, ref bool handled)
        {
            uint item = (uint)msg.message;
            // Skips messages another handler has already taken, any message while focus is outside
            // this HwndSource, and any message not in KeyboardMessages.
            if (!handled && ((IKeyboardInputSink)this.hwndSource).HasFocusWithin() && System.Linq.Enumerable.Contains(KeyboardMessages, item))
            {
                // Recorded before the host call so that OnEndPreprocessMessage can pair its end
                // step with it.
                this.pendingMessage = msg;
                MSG message = msg;
                bool wasHandled = handled;
                handled = this.serviceInvoker.TryInvoke(this.hostService, service => service.BeginPreProcessMessage(this.windowId, new WindowsMessage(message), wasHandled)) ?? false;
            }
        }

        void IKeyboardInputSite.Unregister()
        {
        }
    }
}
