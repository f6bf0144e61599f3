using System.Threading;
using System.Windows.Threading;

namespace EltenorOutOfProcWindowHost
{
    /// <summary>
    /// A background STA thread that runs its own dispatcher loop for the life of the process.
    /// </summary>
    internal class DispatcherWorkerThread
    {
        private readonly Thread thread;

        internal DispatcherWorkerThread()
        {
            this.thread = new Thread(Dispatcher.Run)
            {
                IsBackground = true,
                Name = "DispatcherWorkerThread"
            };
            this.thread.SetApartmentState(ApartmentState.STA);
            this.thread.Start();
        }
    }
}
