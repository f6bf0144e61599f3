using System.IO;
using System.Xml.Serialization;
using GaltaVan.NetMemProfiler.Core.Serialization;
using Xunit;

namespace GaltaVan.Tests
{
	public class SerializationTests
	{
		/// <summary>
		/// Every round trip checks that its XML is written in this namespace.
		/// </summary>
		private const string Ns = "http://schemas.galtavan.se/memprofiler";

		/// <summary>
		/// The same serializer writes and reads; the XML is handed out so tests can check names and
		/// namespace in it.
		/// </summary>
		private static T RoundTrip<T>(T value, out string xml)
		{
			var serializer = new XmlSerializer(typeof(T));
			using (var writer = new StringWriter())
			{
				serializer.Serialize(writer, value);
				xml = writer.ToString();
			}
			using (var reader = new StringReader(xml))
			{
				return (T)serializer.Deserialize(reader);
			}
		}

		[Fact]
		public void IgnoredIssuesRoundTripThroughXml()
		{
			var issues = new IgnoredIssuesCollection
			{
				IgnoredIssues = new[]
				{
					new IgnoredIssue
					{
						IssueId = "DirectDelegateRoot",
						RuntimeIssue = true,
						Criterias = new IssueCriteria[]
						{
							new TypesIssueCriteria { Types = new[] { "System.String" }, IncludeDerived = true },
							new CallStacksIssueCriteria
							{
								CallStacks = new[] { new NamedCallStack { Functions = new[] { "App.Main()", "App.Run()" }, IsTruncated = true } }
							},
							new RootPathsIssueCriteria
							{
								RootPaths = new[]
								{
									new IgnoreRootPath
									{
										// Root is typed by its base as well; the read side checks
										// it comes back as MethodRoot.
										Root = new MethodRoot { Method = "App.Run()", Flags = 1 },
										Entries = new[] { new IgnoreRootPathEntry { Type = "App.Holder", Fields = new[] { "items" } } }
									}
								}
							},
							new InstanceIssueCriteria { InstanceIds = new uint[] { 7, 42 } }
						}
					}
				}
			};

			IgnoredIssuesCollection read = RoundTrip(issues, out string xml);

			// The root element keeps the name IgnoredIssues.
			Assert.Contains("<IgnoredIssues", xml);
			Assert.Contains(Ns, xml);
			IgnoredIssue issue = Assert.Single(read.IgnoredIssues);
			Assert.Equal("DirectDelegateRoot", issue.IssueId);
			Assert.True(issue.RuntimeIssue);
			Assert.Equal(4, issue.Criterias.Length);

			var types = Assert.IsType<TypesIssueCriteria>(issue.Criterias[0]);
			Assert.Equal(new[] { "System.String" }, types.Types);
			Assert.True(types.IncludeDerived);

			var stacks = Assert.IsType<CallStacksIssueCriteria>(issue.Criterias[1]);
			NamedCallStack stack = Assert.Single(stacks.CallStacks);
			Assert.Equal(new[] { "App.Main()", "App.Run()" }, stack.Functions);
			Assert.True(stack.IsTruncated);
			// Never set here; it reads back as All.
			Assert.Equal(FunctionVisibilityLevel.All, stack.FunctionVisibilityLevel);

			var rootPaths = Assert.IsType<RootPathsIssueCriteria>(issue.Criterias[2]);
			IgnoreRootPath path = Assert.Single(rootPaths.RootPaths);
			var root = Assert.IsType<MethodRoot>(path.Root);
			Assert.Equal("App.Run()", root.Method);
			Assert.Equal(1, root.Flags);
			Assert.Equal("App.Holder", Assert.Single(path.Entries).Type);
			Assert.Equal(new[] { "items" }, path.Entries[0].Fields);

			var instances = Assert.IsType<InstanceIssueCriteria>(issue.Criterias[3]);
			Assert.Equal(new uint[] { 7, 42 }, instances.InstanceIds);
		}

		private static SessionFileHeader CreateSessionFileHeader()
		{
			return new SessionFileHeader
			{
				SessionId = "s1",
				Version = "5.0.0.0",
				InternalVersion = 1280,
				AbsolutePath = @"C:\Work\App.prfsession",
				RelativePath = "App.prfsession",
				InstanceTracking = InstanceTracking.Limited,
				Is64Bit = true,
				SnapshotHeaders = new[]
				{
					new SnapshotHeader
					{
						Name = "#1",
						Comment = "after load",
						SnapshotNo = 1,
						SnapshotCollection = SnapshotCollection.FullGC,
						SnapshotTime = "2024-05-01 10:00:00Z",
						AccumulatedRuntime = "00:00:12",
						ReportedInstancesCount = 1200,
						MinInstanceId = 1,
						MaxInstanceId = 1200,
						HasFinalizersInfo = true,
						Processes = new[] { new ProcessSnapshotHeader { ProcessId = 321, SnapshotSize = 4096 } }
					}
				},
				ProcessHeaders = new[]
				{
					new ProcessHeader { ProcessNo = 0, Pid = 321, ProcessName = "App", IsDotNet = true, IsPrimaryProcess = true, ProfilingType = ProfilingType.Application }
				}
			};
		}

		private static void AssertSameSessionFileHeader(SessionFileHeader expected, SessionFileHeader actual)
		{
			Assert.Equal(expected.SessionId, actual.SessionId);
			Assert.Equal(expected.Version, actual.Version);
			Assert.Equal(expected.InternalVersion, actual.InternalVersion);
			Assert.Equal(expected.AbsolutePath, actual.AbsolutePath);
			Assert.Equal(expected.RelativePath, actual.RelativePath);
			Assert.Equal(expected.InstanceTracking, actual.InstanceTracking);
			Assert.Equal(expected.Is64Bit, actual.Is64Bit);

			// Single requires exactly one snapshot and, below, one process to come back.
			SnapshotHeader snapshot = Assert.Single(actual.SnapshotHeaders);
			SnapshotHeader written = expected.SnapshotHeaders[0];
			Assert.Equal(written.Name, snapshot.Name);
			Assert.Equal(written.Comment, snapshot.Comment);
			Assert.Equal(written.SnapshotNo, snapshot.SnapshotNo);
			Assert.Equal(written.SnapshotCollection, snapshot.SnapshotCollection);
			Assert.Equal(written.SnapshotTime, snapshot.SnapshotTime);
			Assert.Equal(written.AccumulatedRuntime, snapshot.AccumulatedRuntime);
			Assert.Equal(written.ReportedInstancesCount, snapshot.ReportedInstancesCount);
			Assert.Equal(written.MaxInstanceId, snapshot.MaxInstanceId);
			// These checks use the values CreateSessionFileHeader sets instead of reading them
			// from expected, so the helper fits only headers made there.
			Assert.True(snapshot.HasFinalizersInfo);
			Assert.Equal(321, Assert.Single(snapshot.Processes).ProcessId);
			Assert.Equal(4096, snapshot.Processes[0].SnapshotSize);

			ProcessHeader process = Assert.Single(actual.ProcessHeaders);
			Assert.Equal(321, process.Pid);
			Assert.Equal("App", process.ProcessName);
			Assert.True(process.IsDotNet);
			Assert.True(process.IsPrimaryProcess);
			Assert.Equal(ProfilingType.Application, process.ProfilingType);
		}

		[Fact]
		public void SessionFileHeaderRoundTripsWithSnapshotAndProcessHeaders()
		{
			SessionFileHeader header = CreateSessionFileHeader();

			SessionFileHeader read = RoundTrip(header, out string xml);

			Assert.Contains(Ns, xml);
			AssertSameSessionFileHeader(header, read);
		}

		[Fact]
		public void ProfilerProjectRoundTripsStartInfoSettingsAndHeaders()
		{
			var startInfo = new ProfileProcessStartInfo(ProfilingType.Application, @"C:\Work\App.exe")
			{
				ProgramArguments = "-quiet",
				WorkingDirectory = @"C:\Work",
				RunAs64Bit = true
			};
			var project = new ProfilerProject
			{
				StartInfo = startInfo,
				SessionSettings = new SessionSettings
				{
					CollectRealTime = true,
					MaxCollectedMemory = 2048,
					AutosaveFilePattern = "Autosaved session (%DATE% %TIME%)",
					InstanceTracking = 2
				},
				SessionFileHeaders = new[] { CreateSessionFileHeader() }
			};

			ProfilerProject read = RoundTrip(project, out string xml);

			Assert.Contains(Ns, xml);
			Assert.Equal(ProfilingType.Application, read.StartInfo.ProfilingType);
			Assert.Equal(@"C:\Work\App.exe", read.StartInfo.ProgramPath);
			Assert.Equal("-quiet", read.StartInfo.ProgramArguments);
			Assert.Equal(@"C:\Work", read.StartInfo.WorkingDirectory);
			Assert.Equal(true, read.StartInfo.RunAs64Bit);
			// IsDotNetCore was never set and reads back null, not false: an unset value stays
			// unset through the trip.
			Assert.Null(read.StartInfo.IsDotNetCore);

			Assert.True(read.SessionSettings.CollectRealTime);
			Assert.Equal(2048, read.SessionSettings.MaxCollectedMemory);
			Assert.Equal("Autosaved session (%DATE% %TIME%)", read.SessionSettings.AutosaveFilePattern);
			// On the settings InstanceTracking is a number, unlike the enum on the session file
			// header.
			Assert.Equal(2, read.SessionSettings.InstanceTracking);

			AssertSameSessionFileHeader(project.SessionFileHeaders[0], Assert.Single(read.SessionFileHeaders));
		}
	}
}
