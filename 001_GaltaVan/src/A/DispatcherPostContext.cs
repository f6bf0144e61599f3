using System;
using System.Threading;
using System.Windows.Threading;

namespace A
{
    /// <summary>
    /// Posts to a WPF dispatcher at Normal priority, as DispatcherSynchronizationContext.Post does;
    /// Mono's WindowsBase has that class but not its constructors (NotImplementedException).
    /// </summary>
    internal sealed class DispatcherPostContext : SynchronizationContext
    {
        private readonly Dispatcher dispatcher;

        internal DispatcherPostContext(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => d(state)));
        }
    }
}
