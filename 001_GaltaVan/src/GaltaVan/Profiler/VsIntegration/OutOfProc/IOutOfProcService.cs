using System.ServiceModel;
using System.Threading.Tasks;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// The handshake and shutdown Visual Studio calls on this process (OutOfProcService).
    /// </summary>
    [ServiceContract]
    public interface IOutOfProcService
    {
        [OperationContract]
        void Connect( int hostProcId );

        [OperationContract]
        Task<bool> InitializeProfilerServiceAsync();

        [OperationContract]
        void ShutDown();
    }
}
