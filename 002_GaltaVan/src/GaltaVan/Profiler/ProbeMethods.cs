using System;
using System.IO;
using System.Text;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// Result of a probe for a redistributed file.
	/// </summary>
	internal enum ProbeResult
	{
		S_OK = 0,
		NOT_FOUND = 1,
		INSUFFICIENT_BUFFER = 2
	}

	/// <summary>
	/// Probes for a redistributed file: under a root folder (environment variables expanded), or
	/// under each folder of the PATH. A found path is written to the builder; when it is longer
	/// than pathLength, pathLength is set to its length and INSUFFICIENT_BUFFER is returned.
	/// </summary>
	internal static class ProbeMethods
	{
		public static ProbeResult ProbeRootPath(string rootPath, string subPath, StringBuilder path, ref int pathLength)
		{
			string root = Environment.ExpandEnvironmentVariables(rootPath);
			return Probe(root, subPath, path, ref pathLength);
		}

		public static ProbeResult ProbeSubPath(string subPath, StringBuilder path, ref int pathLength)
		{
			string searchPath = Environment.GetEnvironmentVariable("PATH");
			if (!string.IsNullOrEmpty(searchPath))
			{
				foreach (string folder in searchPath.Split(Path.PathSeparator))
				{
					ProbeResult result = Probe(folder, subPath, path, ref pathLength);
					if (result != ProbeResult.NOT_FOUND)
					{
						return result;
					}
				}
			}
			return ProbeResult.NOT_FOUND;
		}

		private static ProbeResult Probe(string folder, string subPath, StringBuilder path, ref int pathLength)
		{
			if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(subPath))
			{
				return ProbeResult.NOT_FOUND;
			}

			string candidate;
			try
			{
				candidate = Path.Combine(folder, subPath);
			}
			catch (ArgumentException)
			{
				return ProbeResult.NOT_FOUND;
			}
			if (!File.Exists(candidate))
			{
				return ProbeResult.NOT_FOUND;
			}

			path.Length = 0;
			path.Append(candidate);
			if (candidate.Length > pathLength)
			{
				pathLength = candidate.Length;
				return ProbeResult.INSUFFICIENT_BUFFER;
			}
			pathLength = candidate.Length;
			return ProbeResult.S_OK;
		}
	}
}
