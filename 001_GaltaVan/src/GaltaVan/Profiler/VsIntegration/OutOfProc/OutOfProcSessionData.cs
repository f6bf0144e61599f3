using System.Collections.Generic;
using System.Runtime.Serialization;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// The detail of the faults this process sends to the host (a ProfilerException's message).
    /// </summary>
    [DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public class OutOfProcFault
    {
        public OutOfProcFault( string message )
        {
            this.Message = message;
        }

        [DataMember]
        public string Message { get; private set; }
    }

    /// <summary>
    /// A started process start: the id the later calls pass, and the environment the host gives
    /// the process it starts.
    /// </summary>
    [DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public class OutOfProcStartProcessContext
    {
        public OutOfProcStartProcessContext( int startContextId, IDictionary<string, string> environment )
        {
            this.StartContextId = startContextId;
            this.Environment = environment != null ? new Dictionary<string, string>( environment ) : null;
        }

        [DataMember]
        public int StartContextId { get; private set; }

        [DataMember]
        public Dictionary<string, string> Environment { get; private set; }
    }

    /// <summary>
    /// A started test-runner session: its id and the environment the test runner gives the tests.
    /// </summary>
    [DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public class OutOfProcSessionInformation
    {
        [DataMember]
        public string SessionId { get; set; }

        [DataMember]
        public IReadOnlyDictionary<string, string> EnvironmentVariables { get; set; }
    }

    /// <summary>
    /// What StopSessionAsync does with the session document once the session has stopped.
    /// </summary>
    [DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public enum SessionCloseAction
    {
        [EnumMember]
        DoNotSave = 0,
        [EnumMember]
        SaveIfSnapshots = 1,
        [EnumMember]
        SaveAlways = 2
    }

    /// <summary>
    /// The status text of a session document for the host's status bar.
    /// </summary>
    [DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public class SessionStatus
    {
        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public bool WantAnimation { get; set; }

        [DataMember]
        public bool AllowCancel { get; set; }
    }

    /// <summary>
    /// A set of columns the session document's type and instance lists show; the members are
    /// the field sets the main presenter offers.
    /// </summary>
    [DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public enum FieldSet
    {
    }
}
