using System;
using System.Runtime.Serialization;
using System.Windows.Input;
using System.Windows.Interop;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// A window message of this process's message loop, sent to the host so that it can handle the
    /// keys its own windows and commands own. Handles and parameters travel as 64-bit values.
    /// </summary>
    [DataContract]
    public class WindowsMessage
    {
        public WindowsMessage(MSG msg)
        {
            this.HWnd = msg.hwnd.ToInt64();
            this.Message = msg.message;
            this.WParam = msg.wParam.ToInt64();
            this.LParam = msg.lParam.ToInt64();
            this.Time = msg.time;
            this.PointX = msg.pt_x;
            this.PointY = msg.pt_y;
        }

        [DataMember]
        public long HWnd { get; set; }

        [DataMember]
        public int Message { get; set; }

        [DataMember]
        public long WParam { get; set; }

        [DataMember]
        public long LParam { get; set; }

        [DataMember]
        public int Time { get; set; }

        [DataMember]
        public int PointX { get; set; }

        [DataMember]
        public int PointY { get; set; }
    }

    /// <summary>
    /// A keyboard focus move that left the last tab stop of a window, sent to the host so that focus
    /// continues in its windows. The direction is the value of System.Windows.Input.FocusNavigationDirection.
    /// </summary>
    [DataContract]
    public class WpfTraversalRequest
    {
        public WpfTraversalRequest(TraversalRequest request)
        {
            this.Direction = (int)request.FocusNavigationDirection;
            this.Wrapped = request.Wrapped;
        }

        [DataMember]
        public int Direction { get; set; }

        [DataMember]
        public bool Wrapped { get; set; }
    }
}
