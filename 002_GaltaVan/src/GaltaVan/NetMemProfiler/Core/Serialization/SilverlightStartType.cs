namespace GaltaVan.NetMemProfiler.Core.Serialization
{
    /// <summary>
    /// Same numbers as GaltaVan.Profiler.SilverlightStartType; keep the two lists in step.
    /// </summary>
    public enum SilverlightStartType
    {
        ApplicationPackage = 0,
        OutOfBrowserApplicationPackage = 1,
        WebDevServer = 2,
        RequestUrl = 3,
        IISExpress = 4,
        IIS = 5
    }
}
