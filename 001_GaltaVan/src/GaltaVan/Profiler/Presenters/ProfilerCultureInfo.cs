using System.Globalization;

namespace GaltaVan.Profiler.Presenters
{
    /// <summary>
    /// The culture the presenters format their user texts with.
    /// </summary>
    public static class ProfilerCultureInfo
    {
        public static CultureInfo CurrentCulture
        {
            get { return CultureInfo.CurrentCulture; }
        }
    }
}
