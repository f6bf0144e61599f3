namespace GaltaVan.NetMemProfiler.Presenters
{
    /// <summary>
    /// A presenter shown in a window of its own, which knows whether that window is the active one.
    /// </summary>
    public class ScreenPresenter
    {
        public bool IsActive { get; private set; }

        public virtual void Activate()
        {
            this.IsActive = true;
        }

        public void Deactivate()
        {
            this.IsActive = false;
        }
    }
}
