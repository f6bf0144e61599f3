using System;
using System.IO;
using GaltaVan.NetMemProfiler;
using GaltaVan.Profiler;
using Microsoft.Win32;
using Xunit;
using Dto = GaltaVan.NetMemProfiler.Core.Serialization;

namespace GaltaVan.Tests
{
	public class SettingsAndProjectTests
	{
		[Fact]
		public void SavedProjectOpensWithItsStartInfoAndSettings()
		{
			string folder = Path.Combine(Path.GetTempPath(), "GaltaVanTests_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			try
			{
				// The paths are only stored, never opened, so they need not exist.
				var startInfo = new ProfileProcessStartInfo(ProfilingType.Application, "/opt/apps/Worker.exe");
				startInfo.ProgramArguments = "--items 5";
				startInfo.WorkingDirectory = "/opt/apps";
				var settings = new SessionSettings();
				settings.MaxCollectedMemory = 2000;
				settings.AutoCollectInterval = 33;
				settings.InstanceTracking = InstanceTracking.Limited;
				settings.AutosaveFolder = "/var/sessions";

				var project = new ProfilerProject(null, "Worker", startInfo, settings, new DataCollectionRuleCollection(true));
				string path = Path.Combine(folder, "Worker.memprof");
				project.Save(path);
				// Saving clears the dirty flag.
				Assert.False(project.IsDirty);

				var opened = new ProfilerProject(null, path);
				Assert.Equal(ProfilingType.Application, opened.StartInfo.ProfilingType);
				Assert.Equal("/opt/apps/Worker.exe", opened.StartInfo.ProgramPath);
				Assert.Equal("--items 5", opened.StartInfo.ProgramArguments);
				Assert.Equal("/opt/apps", opened.StartInfo.WorkingDirectory);
				Assert.Equal(2000, opened.Settings.MaxCollectedMemory);
				Assert.Equal(33, opened.Settings.AutoCollectInterval);
				Assert.Equal(InstanceTracking.Limited, opened.Settings.InstanceTracking);
				Assert.Equal("/var/sessions", opened.Settings.AutosaveFolder);
				// The session name is the project file name, extension included.
				Assert.Equal("Worker.memprof", opened.SessionName);
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void ChangedSettingsRaiseSettingsChangedAndPersistInTheStore()
		{
			// A unique subkey per run keeps values from other runs out. It is removed in the
			// finally block.
			string rootKey = "GaltaVanTests_" + Guid.NewGuid().ToString("N");
			try
			{
				var settings = new SessionSettings(new ProfilerRegistrySettingsProvider(false, rootKey));
				int changes = 0;
				settings.SettingsChanged += (sender, e) => changes++;

				settings.AutoCollectInterval = 25;
				settings.AutoStopSession = true;
				// Setting the same value again raises no event, so the count is 2, not 3.
				settings.AutoStopSession = true;
				Assert.Equal(2, changes);

				// A second provider on the same key sees what the first one wrote.
				var reread = new SessionSettings(new ProfilerRegistrySettingsProvider(false, rootKey));
				Assert.Equal(25, reread.AutoCollectInterval);
				Assert.True(reread.AutoStopSession);
				// A value that was never written reads back as its default of 10.
				Assert.Equal(10, reread.MaxTriggeredSnapShots);
			}
			finally
			{
				// The path must match the provider's root. false means a missing key does not
				// throw.
				Registry.CurrentUser.DeleteSubKeyTree(@"Software\GaltaVan\MemProfiler5\" + rootKey, false);
			}
		}

		[Fact]
		public void StartInfoOfAProgramIsNamedAfterTheProgramFile()
		{
			var startInfo = new ProfileProcessStartInfo(ProfilingType.Application, "/opt/apps/Worker.exe");
			Assert.Equal("Worker.exe", startInfo.ProfilingName);

			startInfo.ProgramPath = "/usr/local/bin/other-tool";
			// A name without an extension is taken whole.
			Assert.Equal("other-tool", startInfo.ProfilingName);
		}

		[Fact]
		public void AllowedProcessIsMappedByNameToAndFromTheFileFormat()
		{
			var startInfo = new ProfileProcessStartInfo(ProfilingType.Application, "/opt/apps/Worker.exe");
			startInfo.AllowedProcesses = AllowedProcess.OnlyStarted;

			// The two enums are mapped by member name, so OnlyStarted survives the trip in both
			// directions.
			Dto.ProfileProcessStartInfo serialized = startInfo.ToSerialized();
			Assert.Equal(Dto.AllowedProcess.OnlyStarted, serialized.AllowedProcesses);
			Assert.Equal(AllowedProcess.OnlyStarted, new ProfileProcessStartInfo(serialized).AllowedProcesses);
		}
	}
}
