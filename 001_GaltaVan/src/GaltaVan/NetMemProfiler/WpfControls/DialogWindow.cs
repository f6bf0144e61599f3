using System;
using System.ComponentModel;
using System.Windows;

namespace GaltaVan.NetMemProfiler.WpfControls
{
    /// <summary>
    /// A dialog window that tells before it closes, while it is still shown (after the Closing
    /// handlers have let it close).
    /// </summary>
    public class DialogWindow : Window
    {
        public event EventHandler BeforeClose;

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (!e.Cancel)
            {
                this.BeforeClose?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
