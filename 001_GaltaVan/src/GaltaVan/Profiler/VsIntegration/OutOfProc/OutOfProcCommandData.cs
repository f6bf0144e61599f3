using System.Runtime.Serialization;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// The state UpdateCommand reports for a command. Unknown means the UI thread could not be
    /// asked in time; the host asks again after its next UI update.
    /// </summary>
    [DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public enum UpdateCommandResult
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        Available = 1,
        [EnumMember]
        Disabled = 2,
        [EnumMember]
        Unknown = 3
    }

    /// <summary>
    /// What the host shows for a command that has command data: text, visibility, enabled and
    /// checked state.
    /// </summary>
    [DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public class RemoteCommandData
    {
        [DataMember]
        public bool IsEnabled { get; set; }

        [DataMember]
        public bool IsVisible { get; set; }

        [DataMember]
        public bool IsChecked { get; set; }

        [DataMember]
        public string Text { get; set; }
    }
}
