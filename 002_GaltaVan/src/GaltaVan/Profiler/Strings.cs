namespace GaltaVan.Profiler
{
	/// <summary>
	/// Texts that the profiler's core classes show, e.g. the profiling names of start infos.
	/// </summary>
	internal static class Strings
	{
		/// <summary>
		/// Formatted with two arguments: {0} is filled by the first and {1}, the process id, by the
		/// second.
		/// </summary>
		internal const string ProfileProcessStartInfo_AttachProfilingName = "{0} (PID={1})";
		internal const string MemoryDumpTarget = "MemoryDump";
		internal const string IISy_ProfilingName = "{0} (ASP.NET using IIS)";
		/// <summary>
		/// Has no placeholder, so formatting it with arguments leaves it unchanged.
		/// </summary>
		internal const string IISyD_ProfilingName = "ASP.NET using IIS";
		internal const string IISExpressy_ProfilingName = "{0} (ASP.NET using IIS Express)";
		internal const string IISExpressyD_ProfilingName = "ASP.NET using IIS Express";
		internal const string WebDevServery_ProfilingName = "{0} (ASP.NET using WebDev.WebServer)";
		internal const string WebDevServeryD_ProfilingName = "ASP.NET using WebDev.WebServer";
		internal const string ServicexD_ProfilingName = "{0} (Windows Service)";
		internal const string SilverlightOOBy_ProfilingName = "{0} (Out-of-browser Silverlight)";
		internal const string Silverlighty_ProfilingName = "{0} (Silverlight)";
		internal const string SilverlightRequesty_ProfilingName = "Silverlight {0}";
		internal const string WinStoreAppy_ProfilingName = "{0} (Windows Store app)";
		internal const string WinStoreAppySelect_ProfilingName = "Unknown Windows Store app";
		internal const string TestRunner_ProfilingName = "Unit test runner";
	}
}
