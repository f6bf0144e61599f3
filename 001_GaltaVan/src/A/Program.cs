using System;

namespace A
{
	/// <summary>
	/// The start of the out-of-process profiler UI that Visual Studio starts: the command line is
	/// read into the options, and the application object runs until it is shut down.
	/// </summary>
	internal static class Program
	{
		[STAThread]
		private static int Main(string[] args)
		{
			OutOfProcOptions options;
			try
			{
				options = OutOfProcOptions.Read(args);
			}
			catch (ArgumentException e)
			{
				Console.Error.WriteLine(e.Message);
				Console.Error.WriteLine("Usage: GaltaVan.OutOfProc /FM:HOST-CONNECTION-NAME");
				return 1;
			}

			new OutOfProcProfilerApplication(options).Run();
			return 0;
		}
	}
}
