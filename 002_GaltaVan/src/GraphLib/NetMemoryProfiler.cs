/*
 * Drives a profiled process and its snapshot storage for one session, and defines the instance
 * filter definitions used to narrow heap data. The constructor copies settings into session-owned
 * objects, attaches the storage and creates the ProfilerProcess while the process state is locked.
 * Public snapshot, start and stop calls apply any pending collection rules, create a token, then
 * run the work in one of three ways: directly, through a ContextAction on SnapshotContext's queue,
 * or through a SessionOperation that brackets it with the process's BeginOperation and
 * EndOperation. Events and user queries go through the application's Dispatcher. The filter
 * classes build item sets from instance keys, and the duplicate variant also excludes other types.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using GaltaVan.Profiler.Memory;
using GaltaVan.Profiler.Memory.Analysis;

#pragma warning disable 067, 219, 162, 109
namespace GraphLib
{
	using System.Runtime.CompilerServices;
	using System.ComponentModel;

	public partial class ProfilerSession : SessionBase
	{
		public event EventHandler ResultAvailable;

		public event ProgressEventHandler Progress;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public event EventHandler Ended;

		public event EventHandler Resumed;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public event CancelEventHandler Closing;

		public event SettingsRequestedEventHandler SettingsRequested;

		public event ValidatingEventHandler Validating;

		public event EventHandler Updated;

		public event EventHandler StateChanged;

		public event CompletedEventHandler Completed;

		/// <summary>
		/// Requires a non-null application and comparison storage, else ArgumentNullException. When
		/// a project is given, any null settings, start settings or rules fall back to the
		/// project's. They are then passed to CopyFrom on the fresh objects created above, so the
		/// session keeps its own instances.
		/// </summary>
		internal ProfilerSession(ProfilerHost application, ProfilerProject2 project, SessionSettingsModel settings, DataCollectionRuleSet rules, ProcessStartSettings processSettings, StorageContext comparison, bool ownsComparison, bool isTemporary) : base(application, project)
		{
			this.sessionSettings = new SessionSettingsModel();
			this.dataCollectionRules = new DataCollectionRuleSet();
			this.startSettings = new ProcessStartSettings();
			this.readBufferSize = 259;
			this.shouldCollect = true;

			if (application == null)
			{
				throw new ArgumentNullException("application");
			}

			if (comparison == null)
			{
				throw new ArgumentNullException("comparison");
			}

			if (project != null)
			{
				if (settings == null)
				{
					settings = project.SessionSettings;
				}

				if (processSettings == null)
				{
					processSettings = project.StartSettings;
				}

				if (rules == null)
				{
					rules = project.DataCollectionRules;
				}
			}

			if (settings != null)
			{
				this.sessionSettings.CopyFrom(settings);
			}

			if (rules != null)
			{
				this.dataCollectionRules.CopyFrom(rules);
			}

			if (processSettings != null)
			{
				this.startSettings.CopyFrom(processSettings);
			}

			this.storage = comparison;
			this.processState = comparison.GetProcessState();
			this.ownsStorage = ownsComparison;
			this.isTemporary = isTemporary;

			if (this.startSettings == null)
			{
				this.startSettings = new ProcessStartSettings();
			}

			// LockState pairs with UnlockState in the finally, so the process state is unlocked
			// even if repository lookup, support checks, Attach or the process constructor throws.
			this.LockState();

			try
			{
				this.GetRepository();
				this.UpdateSupport();
				// ownsComparison is also kept in ownsStorage, which decides whether Release
				// disposes the storage.
				this.storage.Attach(this, ownsComparison, true);
				this.process = new ProfilerProcess(this, this.processState.GetSyncRoot(), this.sessionSettings.AttachOptions, this.sessionSettings.ProfilingLevel, application.GetProfilerOptions(), application.RequiresRuntimeCheck());
				// The process gets the session's own rule set here; after this, edits only set
				// rulesModified, and ApplyPendingRules sends a clone.
				this.process.SetDataCollectionRules(this.dataCollectionRules);
			}
			finally
			{
				this.UnlockState();
			}

			// Project and application registration happen after the lock is released.
			if (project != null)
			{
				project.AddEntry(this);
			}

			base.GetApplication().RegisterSession(this);
			// Handlers are attached after the CopyFrom calls above, so copying the initial values
			// does not run MarkModified.
			this.sessionSettings.Changed += new EventHandler(this.OnSettingsChanged);
			this.startSettings.PropertyChanged += new PropertyChangedEventHandler(this.OnStartSettingsChanged);
			this.dataCollectionRules.Changed += new EventHandler(this.OnRulesChanged);
		}

		static ProfilerSession()
		{
			log = ProfilerDefaults.CreateLogger(typeof(ProfilerSession));
			progressSteps = new int[] { 40, 60, 0, 100 };
			comparisonProgressSteps = new int[] { 39, 58, 61, 100 };
		}

		/// <summary>
		/// Only flags the change; the rules reach the process at the next snapshot call through
		/// ApplyPendingRules.
		/// </summary>
		private void OnRulesChanged(object sender, EventArgs e)
		{
			this.rulesModified = true;
		}

		/// <summary>
		/// Starts as supported, with full support only in the Professional edition. When the
		/// application requires a runtime check, the located runtime, or else the default runtime,
		/// decides both flags and overrides the edition result. For example, an available runtime
		/// whose kind is not Full gives supported but not fully supported. Analysis options that
		/// disallow full analysis clear full support last. Runs from the constructor and from the
		/// AnalysisOptions setter.
		/// </summary>
		private void UpdateSupport()
		{
			this.isSupported = true;
			this.isFullySupported = ProfilerEnvironment.Edition == ProfilerEdition.Professional;

			if (base.GetApplication().RequiresRuntimeCheck())
			{
				RuntimeInfo runtime = RuntimeLocator.FindRuntime(false);

				if (runtime == null || !runtime.IsAvailable())
				{
					runtime = RuntimeLocator.FindDefaultRuntime();
				}

				if (runtime != null && runtime.IsAvailable())
				{
					this.isSupported = true;
					this.isFullySupported = runtime.GetKind() == RuntimeKind.Full;
				}
				else
				{
					this.isSupported = false;
					this.isFullySupported = false;
				}
			}

			if (this.analysisOptions != null && !this.analysisOptions.AllowFullAnalysis)
			{
				this.isFullySupported = false;
			}
		}

		/// <summary>
		/// Disposes the process, and disposes the storage only when this session owns it. It then
		/// detaches the session from its container and the application. Setting Dump to null runs
		/// UpdateDacFolder when a dump was set, which deletes any temporary DAC file and folder.
		/// </summary>
		internal override void Release()
		{
			if (this.process != null)
			{
				this.process.Dispose();
			}

			this.process = null;

			if (this.ownsStorage && this.storage != null)
			{
				this.storage.Dispose();
			}

			this.storage = null;

			if (base.Container != null)
			{
				base.Container.Remove(this);
			}

			base.GetApplication().UnregisterSession(this);
			this.Dump = null;
		}

		#region Delegates to member variables in other objects

		/// <summary>
		/// Locking, tokens and refreshes all go to the process state taken from the storage in the
		/// constructor; its sync root guards the result fields and snapshot reads in this class.
		/// </summary>
		internal Object GetSyncRoot()
		{
			return this.processState.GetSyncRoot();
		}

		private void RefreshState()
		{
			this.processState.Refresh(true);
		}

		private Object CreateToken()
		{
			return this.processState.CreateToken();
		}

		private void ReleaseToken(Object token)
		{
			this.processState.ReleaseToken(token);
		}

		private void LockState()
		{
			this.processState.Lock();
		}

		private void UseToken(Object token)
		{
			this.processState.UseToken(token);
		}

		private void UnlockState()
		{
			this.processState.Unlock();
		}

		#endregion

		/// <summary>
		/// Unlike TakeNamedSnapshot, this queues on SnapshotContext directly, so the process's
		/// BeginOperation and EndOperation are not called around it.
		/// </summary>
		public IAsyncOperation TakePeakSnapshotAsync()
		{
			this.ApplyPendingRules();
			// The token is created on the caller's thread before queuing, and the delegate
			// captures it for the deferred collection.
			Object token = this.CreateToken();

			return SnapshotContext.Enqueue(new ContextAction(delegate(SnapshotContext context)
			{
				context.Progress.SetStatus("Collecting peak snapshot", false);
				this.CollectHeapSnapshot(true, token, context);
			}));
		}

		public void TakeSnapshot()
		{
			this.ApplyPendingRules();
			// Runs on the calling thread with no token and no progress context.
			this.CollectHeapSnapshot(true, null, null);
		}

		/// <summary>
		/// Comparisons nest: the comparer is created on the first call, and only if the storage can
		/// compare. Each call raises the depth.
		/// </summary>
		private void BeginComparison()
		{
			if (this.comparer == null && this.storage.CanCompare())
			{
				this.comparer = new SnapshotComparer(this.storage);
			}

			this.comparisonDepth++;
		}

		/// <summary>
		/// The comparison runs only when the depth returns to zero. For example, Begin, Begin, End,
		/// End compares once, on the second End. If the storage could not compare, the comparer is
		/// null and nothing runs. Either way the comparer is reset for the next outermost Begin.
		/// </summary>
		private void EndComparison(SnapshotContext context)
		{
			this.comparisonDepth--;

			if (this.comparisonDepth == 0)
			{
				if (this.comparer != null)
				{
					this.comparer.Compare(context);
				}

				this.comparer = null;
			}
		}

		public void ClearSnapshot()
		{
			// The result fields are cleared under the sync root; the process's latest snapshot is
			// cleared after the lock is released.
			lock (this.GetSyncRoot())
			{
				this.lastResult = null;
				this.hasPendingResult = false;
			}

			if (this.process != null)
			{
				this.process.ClearLatestSnapshot();
			}
		}

		public IAsyncOperation TakeSnapshotOfKind(SnapshotKind kind)
		{
			return this.TakeNamedSnapshot(null, kind);
		}

		/// <summary>
		/// name may be null, as it is from TakeSnapshotOfKind.
		/// </summary>
		public IAsyncOperation TakeNamedSnapshot(string name, SnapshotKind kind)
		{
			this.ApplyPendingRules();
			Object token = this.CreateToken();

			return this.RunOperation(new ContextAction(delegate(SnapshotContext context)
			{
				context.Progress.SetStatus("Collecting Snapshot", false);

				this.CollectSnapshot(token, name, kind, context);
			}));
		}

		/// <summary>
		/// Runs CollectSnapshot directly on the calling thread with no token or context.
		/// </summary>
		public void QueueSnapshot(SnapshotKind kind)
		{
			this.ApplyPendingRules();
			this.CollectSnapshot(null, null, kind, null);
		}

		public void QueueNamedSnapshot(string name, SnapshotKind kind)
		{
			this.ApplyPendingRules();
			this.CollectSnapshot(null, name, kind, null);
		}

		/// <summary>
		/// Under the sync root, a modified rule set is sent as a clone rather than the editable
		/// instance. The flag is reset whether or not anything was sent.
		/// </summary>
		private void ApplyPendingRules()
		{
			lock (this.GetSyncRoot())
			{
				if (this.rulesModified)
				{
					this.process.SetDataCollectionRules(this.dataCollectionRules.Clone());
				}

				this.rulesModified = false;
			}
		}

		/// <summary>
		/// Throws unless the session file is temporary. Matching snapshots are removed from the
		/// file first, then their named entries are deleted from the repository's entry store in a
		/// single batch.
		/// </summary>
		private void RemoveDebugSnapshots()
		{
			if (!base.SessionFile.IsTemporary)
			{
				throw new InvalidOperationException("Can only remove debug snapshots from a temporary session file");
			}

			List<SnapshotSource> removed = new List<SnapshotSource>();

			// GetSnapshots returns an array, so removing snapshots inside this loop does not
			// disturb the iteration.
			foreach (SnapshotSource snapshot in base.SessionFile.GetSnapshots())
			{
				if (snapshot.Kind == SnapshotKind.Debug)
				{
					base.SessionFile.RemoveSnapshot(snapshot);
					removed.Add(snapshot);
				}
			}

			if (removed.Count > 0)
			{
				EntryStore store = base.GetRepository().GetEntryStore();

				using (store.BeginBatch())
				{
					foreach (SnapshotSource snapshot in removed)
					{
						String entryName = SnapshotEntryNames.GetEntryName(snapshot);
						store.DeleteEntry(entryName);
					}
				}
			}
		}

		/// <summary>
		/// Always records the failures first. With Report and a reporter, the report is posted to
		/// the dispatcher and false is returned; without a reporter it returns true. With
		/// CollectSnapshot, the handling is queued and false is returned. Any other action returns
		/// true.
		/// </summary>
		internal bool HandleAssertions(AssertionFailure[] failures)
		{
			this.RecordAssertions(failures);

			switch (this.sessionSettings.AssertionAction)
			{
				case AssertionAction.Report:

					if (this.assertionReporter != null)
					{
						base.GetApplication().Dispatcher.BeginInvoke(new ReportFailuresCallback(this.assertionReporter.Report), new object[] { failures });

						return false;
					}

					return true;

				case AssertionAction.CollectSnapshot:

					SnapshotContext.Enqueue(new ContextAction(delegate(SnapshotContext context)
					{
						this.ProcessFailedAssertions(context, failures);
					}));

					return false;

				default:

					return true;
			}
		}

		/// <summary>
		/// The snapshot limit is read again after AcquireToken returns. If it was reached
		/// meanwhile, the token is released through SkipSnapshot. For example, with a limit of 3
		/// and a count already at 3, no token is acquired at all. Non-critical exceptions from
		/// collecting or stopping are swallowed.
		/// </summary>
		private void ProcessFailedAssertions(SnapshotContext context, AssertionFailure[] failures)
		{
			try
			{
				if (this.sessionSettings.CollectSnapshotOnAssertion && this.assertionSnapshotCount < this.sessionSettings.MaxAssertionSnapshots)
				{
					Object token = this.AcquireToken(context.Operation);

					if (this.assertionSnapshotCount < this.sessionSettings.MaxAssertionSnapshots)
					{
						this.assertionSnapshotCount++;

						context.Progress.SetStatus("Collecting Snapshot for Failed Assertion", false);

						try
						{
							this.CollectSnapshot(token, null, SnapshotKind.Triggered, context);
						}
						catch (Exception ex)
						{
							if (ExceptionFilter.IsCritical(ex))
							{
								throw;
							}
						}
					}
					else
					{
						this.SkipSnapshot(token);
					}
				}

				// Stopping acquires its own token, separate from the one used for the snapshot.
				if (this.sessionSettings.StopOnAssertion)
				{
					Object token = this.AcquireToken(context.Operation);

					context.Progress.SetStatus("Stopping Session after Failed Assertion", false);
					this.StopCore(true, StopReason.Requested, null, token, context);
				}

				if (this.sessionSettings.ShowAssertionReport && this.assertionReporter != null)
				{
					base.GetApplication().Dispatcher.BeginInvoke(new ReportCallback(this.assertionReporter.Report), null);
				}
			}
			catch (Exception ex)
			{
				if (ExceptionFilter.IsCritical(ex))
				{
					throw;
				}
			}

			// This runs after the try block, so even after a swallowed failure the reporter still
			// gets the failures or, without one, the process is resumed.
			if (this.assertionReporter != null)
			{
				base.GetApplication().Dispatcher.BeginInvoke(new ReportFailuresCallback(this.assertionReporter.Report), new object[] { failures });
			}
			else
			{
				this.process.Resume();
			}
		}

		/// <summary>
		/// Throws only when there is no process, for example after Release.
		/// </summary>
		public void ResumeLeakReporting()
		{
			if (this.process == null)
			{
				throw new InvalidOperationException("Cannot resume memory leaks report when leaks have not been reported.");
			}

			this.process.Resume();
		}

		/// <summary>
		/// Queued work shares assertionSnapshotCount and MaxAssertionSnapshots with
		/// assertion-triggered snapshots.
		/// </summary>
		internal void QueueDebugSnapshot(string name)
		{
			SnapshotContext.Enqueue(new ContextAction(delegate(SnapshotContext context)
			{
				this.CollectTriggeredSnapshot(context, name);
			}));
		}

		/// <summary>
		/// Uses the same double check of the limit as ProcessFailedAssertions. Every exception is
		/// logged and rethrown. TriggeredSnapshotDone runs in the finally, so it is also called
		/// when the limit skipped the snapshot.
		/// </summary>
		private void CollectTriggeredSnapshot(SnapshotContext context, string name)
		{
			try
			{
				if (this.assertionSnapshotCount < this.sessionSettings.MaxAssertionSnapshots)
				{
					Object token = this.AcquireToken(context.Operation);

					if (this.assertionSnapshotCount < this.sessionSettings.MaxAssertionSnapshots)
					{
						this.assertionSnapshotCount++;

						context.Progress.SetStatus("Collecting Snapshot", false);
						this.CollectSnapshot(token, name, SnapshotKind.Triggered, context);
					}
					else
					{
						this.SkipSnapshot(token);
					}
				}
			}
			catch (Exception ex)
			{
				log.Write("Exception when collecting triggered snapshot", ex);

				throw;
			}
			finally
			{
				this.process.TriggeredSnapshotDone();
			}
		}

		private void SkipSnapshot(Object token)
		{
			this.ReleaseToken(token);
		}

		public SnapshotDescriptor LatestSnapshot
		{
			get
			{
				lock (this.GetSyncRoot())
				{
					return this.process.GetLatestSnapshot();
				}
			}
		}

		public StorageContext Storage
		{
			get
			{
				return this.storage;
			}
		}

		public bool IsRunning
		{
			get
			{
				return this.storage.GetProcessState().IsRunning();
			}
		}

		public bool Enabled
		{
			get
			{
				return this.enabled;
			}

			set
			{
				this.enabled = value;
			}
		}

		/// <summary>
		/// NotStarted whenever there is no process, including after Release.
		/// </summary>
		public SessionStatus Status
		{
			get
			{
				if (this.process != null)
				{
					return this.process.GetStatus();
				}

				return SessionStatus.NotStarted;
			}
		}

		public ProcessStartSettings Options
		{
			get
			{
				return this.startSettings;
			}
		}

		/// <summary>
		/// Changing the location drops the cached profile so that Profile reloads it on the next
		/// read.
		/// </summary>
		public string ProfileLocation
		{
			get
			{
				return this.profileLocation;
			}

			set
			{
				if (this.profileLocation != value)
				{
					this.profileLocation = value;
					this.profile = null;
				}
			}
		}

		/// <summary>
		/// Loaded lazily and cached; null while no location is set.
		/// </summary>
		public ProfileSettings Profile
		{
			get
			{
				if (this.profile == null && this.profileLocation != null)
				{
					this.profile = ProfileHelper.LoadProfile(this.profileLocation);
				}

				return this.profile;
			}
		}

		/// <summary>
		/// Only a different value runs UpdateDacFolder, so reassigning the same dump keeps existing
		/// temporary files.
		/// </summary>
		public DumpSource Dump
		{

			get
			{
				return this.dump;
			}

			set
			{
				if (this.dump != value)
				{
					this.dump = value;
					this.UpdateDacFolder();
				}
			}
		}

		public bool IsFinished
		{
			get
			{
				return this.isFinished;
			}
		}

		/// <summary>
		/// Deletes any previous temporary DAC file and folder before choosing a new folder.
		/// RuntimeVersion dumps use the locator's folder. DacFile dumps copy the file into a new
		/// temporary folder, which becomes the DAC folder. Other kinds leave the folder empty.
		/// </summary>
		private void UpdateDacFolder()
		{
			if (!string.IsNullOrEmpty(this.dacFilePath))
			{
				TempFileHelper.DeleteFile(this.dacFilePath);
				this.dacFilePath = null;
			}

			if (!string.IsNullOrEmpty(this.dacTempFolder))
			{
				TempFileHelper.DeleteFolder(this.dacTempFolder);
				this.dacTempFolder = null;
			}

			// Reset before the switch so that any kind or failure that sets nothing leaves
			// GetDacFolder empty, which TryLoadDump checks.
			dacFolder = "";

			if (this.dump != null)
			{
				switch (this.dump.Kind)
				{
					case DumpSourceKind.RuntimeVersion:

						this.dacFolder = DacLocator.GetDacFolder(this.dump.RuntimeVersion);
						break;

					case DumpSourceKind.DacFile:

						string sourcePath = this.dump.DacFilePath;

						if (!string.IsNullOrEmpty(sourcePath))
						{
							try
							{
								FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(sourcePath);
								bool is64Bit = ProfileHelper.Is64BitImage(sourcePath);
								this.dacTempFolder = TempFileHelper.CreateTempFolder();

								string fileName;

								if (string.IsNullOrEmpty(this.dacFileName))
								{
									fileName = string.Format(CultureInfo.InvariantCulture, "mscordacwks_{0}_{0}_{1}.{2}.{3}.{4}.dll", is64Bit ? "AMD64" : "x86",
																		 versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart, versionInfo.FilePrivatePart);
								}
								else
								{
									fileName = this.dacFileName;
								}

								this.dacFilePath = Path.Combine(this.dacTempFolder, fileName);
								TempFileHelper.EnsureDirectory(this.dacFilePath);
								File.Copy(sourcePath, this.dacFilePath, true);

								// Assigned last in the try, so any failure above leaves the folder
								// empty. Fatal exceptions are rethrown; others are only logged.
								this.dacFolder = this.dacTempFolder;
							}
							catch (Exception ex)
							{
								if (ExceptionFilter.IsFatal(ex))
								{
									throw;
								}

								log.Write("Failed to retrieve MsCorDacFolder form specific file.", ex);
							}
						}

						break;
				}
			}
		}

		internal string GetDacFolder()
		{
			return this.dacFolder;
		}

		/// <summary>
		/// Expects Dump to be set.
		/// </summary>
		internal string GetDumpPath()
		{
			return this.dump.DumpPath;
		}

		internal bool IsSupported()
		{
			return this.isSupported;
		}

		internal bool GetFullySupported()
		{
			return this.isFullySupported;
		}

		public string GetSessionLabel()
		{
			return null;
		}

		public SessionSettingsModel SessionSettings
		{
			get
			{
				return this.sessionSettings;
			}
		}

		public DataCollectionRuleSet DataCollectionRules
		{
			get
			{
				return this.dataCollectionRules;
			}
		}

		public bool IsTemporary
		{
			get
			{
				return this.isTemporary;
			}
		}

		public bool ShouldCollect
		{
			get
			{
				return this.shouldCollect;
			}

			set
			{
				this.shouldCollect = value;
			}
		}

		public IAssertionReporter AssertionReporter
		{

			get
			{
				return this.assertionReporter;
			}

			set
			{
				this.assertionReporter = value;
			}
		}

		/// <summary>
		/// Refreshes the process state under the sync root before reading, and returns an empty
		/// array when there is no process.
		/// </summary>
		internal SnapshotHandle[] GetSnapshots()
		{
			lock (this.GetSyncRoot())
			{
				this.RefreshState();

				if (this.process != null)
				{
					return this.process.GetSnapshots();
				}

				return new SnapshotHandle[0];
			}
		}

		public int ReadBufferSize
		{
			get
			{
				return this.readBufferSize;
			}
		}

		public SnapshotResult LastResult
		{
			get
			{
				return this.lastResult;
			}
		}

		public bool HasPendingResult
		{
			get
			{
				return this.hasPendingResult;
			}
		}

		/// <summary>
		/// Needs at least two snapshots in the session file, otherwise returns
		/// ComparisonData.Empty. The second-to-last is used; for snapshots A, B, C that is B. If it
		/// equals current, current is reused instead of read from the repository. The result is
		/// then loaded against the storage's types and instances.
		/// </summary>
		private ComparisonData ReadPreviousComparison(ComparisonData current)
		{
			SnapshotSource[] snapshots = base.SessionFile.GetSnapshots();
			if (snapshots.Length >= 2)
			{
				SessionRepository repository;
				repository = base.GetRepository();
				SnapshotSource previous;
				previous = snapshots[snapshots.Length - 2];
				ComparisonData comparison;

				if (previous.Equals((Object) current))
					{
				comparison = current;
				}
				else
				{
				comparison = repository.ReadComparison(this, previous);
				}

				log.Write("Reading previous comparison objects");
				repository.LoadComparison(this, comparison, null, this.storage.GetTypes(), this.storage.GetInstances());

				return comparison;
			}

			return ComparisonData.Empty;
		}

		/// <summary>
		/// BeginOperation here is balanced by EndOperation in SessionOperation.Complete.
		/// </summary>
		private IAsyncOperation RunOperation(ContextAction action)
		{
			this.process.BeginOperation();

			var operation = new SessionOperation(this, action);
			operation.Start();
			return operation.Operation;
		}

		public AnalysisSettings AnalysisOptions
		{
			set
			{
				this.analysisOptions = value;
				this.UpdateSupport();
			}

			get
			{
				return this.analysisOptions;
			}
		}

		/// <summary>
		/// The tracing scope covers only creating the token and starting the operation, not the
		/// queued start itself.
		/// </summary>
		public IAsyncOperation StartAsync(TimeSpan timeout)
		{
			using (Tracing.Scope scope = Tracing.Enter(log, "StartAsync"))
			{
				Object token = this.CreateToken();

				return this.RunOperation(new ContextAction(delegate(SnapshotContext context)
				{
					context.Progress.SetStatus("Starting session", false);
					this.StartCore(timeout, token, context);
				}));
			}
		}

		public void StartProfiling(TimeSpan timeout)
		{
			this.StartCore(timeout, null, null);
		}

		/// <summary>
		/// Every path ends with UnlockState in the finally, after UseToken at the top. Progress is
		/// passed to the process only when a context exists.
		/// </summary>
		private void StartCore(TimeSpan timeout, Object token, SnapshotContext context)
		{
			this.UseToken(token);
			log.Write("Starting profiled process.");

			try
			{
				try
				{
					this.process.Start(context != null ? context.Progress : null, timeout);
				}
				catch
				{
					throw;
				}
			}
			finally
			{
				this.UnlockState();
			}
		}

		public void Stop()
		{
			using (Tracing.Scope scope = Tracing.Enter(log, "Stop"))
			{
				this.StopCore(true, StopReason.Requested, null, null, null);
			}
		}

		public IAsyncOperation StopAsync()
		{
			using (Tracing.Scope scope = Tracing.Enter(log, "StopAsync"))
			{
				Object token = this.CreateToken();

				IAsyncOperation operation = this.RunOperation(new ContextAction(delegate(SnapshotContext context)
				{
					context.Progress.SetStatus("Stopping session", false);
					this.StopCore(true, StopReason.Requested, null, token, context);
				}));

				return operation;
			}
		}

		/// <summary>
		/// Only the first request is queued: the flag is set under the sync root, and later calls
		/// return at once. The token is acquired inside the queued action, not when the stop is
		/// requested.
		/// </summary>
		internal void RequestStop(bool force, StopReason reason, string message)
		{
			lock (this.storage.GetProcessState().GetSyncRoot())
			{
				if (this.stopRequested)
				{
					return;
				}

				this.stopRequested = true;
			}

			SnapshotContext.Enqueue(new ContextAction(delegate(SnapshotContext context)
			{
				context.Progress.SetStatus("Stopping session", false);
				Object token = this.AcquireToken(context.Operation);
				this.StopCore(force, reason, message, token, context);
			}));
		}

		public StopReason StopReason
		{
			get
			{
				return this.process.GetStopReason();
			}
		}

		public string StopMessage
		{
			get
			{
				return this.process.GetStopMessage();
			}
		}

		private void OnTimer(object state)
		{
			this.Poll();
		}

		/// <summary>
		/// Handlers run through the dispatcher before the status is updated.
		/// </summary>
		internal void RaiseProgress(ProgressInfo info)
		{
			base.GetApplication().Dispatcher.Invoke(this.Progress, this, info);
			this.UpdateStatus();
		}

		/// <summary>
		/// ResultAvailable is raised while the sync root is still held.
		/// </summary>
		internal void SetResult(SnapshotResult result)
		{
			lock (this.GetSyncRoot())
			{
				this.lastResult = result;
				this.hasPendingResult = false;

				base.GetApplication().Dispatcher.Invoke(this.ResultAvailable, this, EventArgs.Empty);
			}
		}

		internal void RaiseEnded()
		{
			base.GetApplication().Dispatcher.Invoke(this.Ended, this, EventArgs.Empty);
		}

		internal void RaiseResumed()
		{
			base.GetApplication().Dispatcher.Invoke(this.Resumed, this, EventArgs.Empty);
		}

		/// <summary>
		/// Runs RaiseClosing on the dispatcher and returns true when a handler cancelled.
		/// </summary>
		internal bool InvokeCancelClose()
		{
			var callback = new QueryCallback(this.RaiseClosing);
			return (bool)base.GetApplication().Dispatcher.Invoke(callback, (object[])null);
		}

		/// <summary>
		/// A non-empty fileName replaces the name UpdateDacFolder gives the copied DAC file. A
		/// DacFile dump is tried this way only once, guarded by dacFileLoaded. If that yields a
		/// folder, true is returned; otherwise the user is asked through SettingsRequested.
		/// </summary>
		internal bool TryLoadDump(string fileName)
		{
			if (!string.IsNullOrEmpty(fileName))
			{
				this.dacFileName = fileName;
			}

			if (this.dump != null && this.dump.Kind == DumpSourceKind.DacFile && !this.dacFileLoaded)
			{
				this.dacFileLoaded = true;
				this.UpdateDacFolder();

				if (!string.IsNullOrEmpty(this.GetDacFolder()))
				{
					return true;
				}
			}

			var callback = new QueryCallback(this.RequestDump);

			return (bool)base.GetApplication().Dispatcher.Invoke(callback, (object[])null);
		}

		/// <summary>
		/// ValidateSessionEventArgs starts with Cancel set to true, so a handler must clear it to
		/// accept the path; with no handler the result is also true.
		/// </summary>
		internal bool CheckDumpFile(string path)
		{
			var callback = new QueryCallback(delegate
			{
				ValidatingEventHandler handler = this.Validating;

				if (handler != null)
				{
					ValidateSessionEventArgs args = new ValidateSessionEventArgs(this, path);
					handler(this, args);

					return args.Cancel;
				}

				return true;
			});

			return (bool)base.GetApplication().Dispatcher.Invoke(callback, (object[])null);
		}

		internal override void RaiseUpdated()
		{
			base.GetApplication().Dispatcher.Invoke(this.Updated, this, EventArgs.Empty);
		}

		internal override void RaiseStateChanged()
		{
			base.GetApplication().Dispatcher.Invoke(this.StateChanged, this, EventArgs.Empty);
		}

		private void OnSettingsChanged(object sender, EventArgs e)
		{
			this.MarkModified();
		}

		private void OnStartSettingsChanged(object sender, PropertyChangedEventArgs e)
		{
			this.MarkModified();
		}

		private void OnOperationFinished(SnapshotContext context)
		{
			this.FinishOperation(context);
		}

		/// <summary>
		/// Without handlers nothing is cancelled.
		/// </summary>
		private bool RaiseClosing()
		{
			CancelEventHandler handler = this.Closing;

			if (handler != null)
			{
				CancelEventArgs args = new CancelEventArgs();
				handler(this, args);

				return args.Cancel;
			}

			return false;
		}



		/// <summary>
		/// A handler supplies the dump in Result. Assigning it to Dump runs UpdateDacFolder.
		/// Returns false when there is no handler or no result.
		/// </summary>
		private bool RequestDump()
		{
			SettingsRequestedEventHandler handler = this.SettingsRequested;

			if (handler != null)
			{
				SessionStartingEventArgs args = new SessionStartingEventArgs(this, this.Profile);
				handler(this, args);

				if (args.Result != null)
				{
					this.Dump = args.Result;
					return true;
				}
			}

			return false;
		}

		private sealed partial class SnapshotComparer
		{
			/// <summary>
			/// The status text is set only when there is a context and the snapshot is not empty;
			/// the comparison itself runs in every case, including with a null context.
			/// </summary>
			internal void Compare(SnapshotContext context)
			{
				ProgressReporter progress = context != null ? context.Progress : null;

				if (progress != null && this.snapshot != SnapshotSource.Empty)
				{
					progress.SetStatus("Comparing snapshots", false);
				}

				this.storage.CompareSnapshots(this.snapshot, this.previousSnapshot, this.comparison, this.typeData, this.instanceData, null, context);
			}
		}

		/// <summary>
		/// Wraps a ContextAction as an async operation. Execute passes the operation itself as the
		/// context and reports Completed once the action returns.
		/// </summary>
		private sealed class SessionOperation : AsyncOperationBase
		{
			private ProfilerSession session;

			private ContextAction action;

			internal SessionOperation(ProfilerSession session, ContextAction action)
				: base(null, null, null)
			{
				this.session = session;
				this.action = action;
			}

			protected override OperationResult Execute()
			{
				this.action(this);

				return OperationResult.Completed;
			}

			/// <summary>
			/// Base completion runs before the process's EndOperation, which pairs with
			/// BeginOperation in RunOperation.
			/// </summary>
			protected override void Complete()
			{
				base.Complete();
				this.session.process.EndOperation();
			}
		}
	}

	/// <summary>
	/// Sent with SettingsRequested: handlers read Profile and set Result to the dump source to use,
	/// or leave it null.
	/// </summary>
	public class SessionStartingEventArgs : SessionEventArgs
	{
		private ProfileSettings profile;

		private DumpSource result;

		internal SessionStartingEventArgs(ProfilerSession session, ProfileSettings profile)
			: base(session)
		{
			this.profile = profile;
		}

		public ProfileSettings Profile
		{
			get
			{
				return this.profile;
			}
		}

		public DumpSource Result
		{
			set
			{
				this.result = value;
			}

			get
			{
				return this.result;
			}
		}
	}

	/// <summary>
	/// Cancel starts true, so a validation is rejected unless a handler sets it false.
	/// </summary>
	public class ValidateSessionEventArgs : SessionEventArgs
	{
		private string path;

		private bool cancel;

		internal ValidateSessionEventArgs(ProfilerSession session, string path)
			: base(session)
		{
			this.path = path;
			this.Cancel = true;
		}

		public string Path
		{
			get
			{
				return this.path;
			}
		}

		public bool Cancel
		{
			get
			{
				return this.cancel;
			}

			set
			{
				this.cancel = value;
			}
		}
	}

	public partial class InstancesFilterDefinition : FilterDefinition
	{
		public override bool IncludesAll
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// The filter holds an item set built from the storage and filled with this definition's
		/// Instances.
		/// </summary>
		public override IInstanceFilter CreateFilter(StorageContext context)
		{
			ItemSet items = this.BuildFilter(context);

			return new InstanceFilter(this, items);
		}

		internal ItemSet BuildFilter(StorageContext context)
		{
			ItemSet items = context.CreateItemSet();
			items.AddRange(this.Instances);

			return items;
		}

		/// <summary>
		/// The cast assumes other is an InstancesFilterDefinition; the Instances values are
		/// compared with ==.
		/// </summary>
		protected override bool EqualsNoBase(FilterDefinition other)
		{
			InstancesFilterDefinition definition = (InstancesFilterDefinition) other;

			return this.Instances == definition.Instances;
		}

		protected override int GetHashCodeNoBase()
		{
			return this.Instances.GetHashCode();
		}

		/// <summary>
		/// Includes only the instance keys in its set. No type is included or excluded, and
		/// allocation matches stay Unknown.
		/// </summary>
		internal class InstanceFilter : IInstanceFilter
		{
			private InstancesFilterDefinition definition;

			private ItemSet items;

			/// <summary>
			/// Only the key is consulted; type, call stack and size are ignored.
			/// </summary>
			public bool IsInstanceIncluded(InstanceKey key, ManagedType type, CallStack callStack, int size)
			{
				return this.items.Contains(key);
			}

			public bool IsAnyInstanceIncluded
			{
				get
				{
					return true;
				}
			}

			public bool IsTypeIncluded(ManagedType type)
			{
				return false;
			}

			public bool IsAnyTypeIncluded
			{
				get
				{
					return false;
				}
			}

			/// <summary>
			/// Virtual so that DuplicateInstanceFilter can exclude every type but its own.
			/// </summary>
			public virtual bool IsTypeExcluded(ManagedType type)
			{
				return false;
			}

			public FilterMatch IsAllocationIncluded(ManagedType type, CallStack callStack, AllocationSite site)
			{
				return FilterMatch.Unknown;
			}

			public FilterMatch AllocationsIncluded
			{
				get
				{
					return FilterMatch.Unknown;
				}
			}

			public FilterDefinition Definition
			{
				get
				{
					return this.definition;
				}
			}

			internal InstanceFilter(InstancesFilterDefinition definition, ItemSet items)
			{
				this.definition = definition;
				this.items = items;
			}
		}
	}

	public class DuplicateInstancesFilterDefinition : InstancesFilterDefinition
	{
		private DuplicateInstanceSet sourceInstances;

		public DuplicateInstanceSet SourceInstances
		{
			get
			{
				return this.sourceInstances;
			}
		}

		/// <summary>
		/// The description is built by a static method because it must exist before the base
		/// constructor runs.
		/// </summary>
		public DuplicateInstancesFilterDefinition(DuplicateInstanceSet instances, SnapshotSource snapshot, IFormatProvider formatProvider)
			: base(instances.Instances, CreateDescription(instances, formatProvider), snapshot)

		{
			this.sourceInstances = instances;
		}

		public override IInstanceFilter CreateFilter(StorageContext context)
		{
			return new DuplicateInstanceFilter(this, this.BuildFilter(context));
		}

		/// <summary>
		/// Uses N0 with the given provider. For example, 1234 instances under an en-US provider
		/// give "1,234 duplicate instances of Type '…'". When the set has a holder, "held" is
		/// inserted before "duplicate".
		/// </summary>
		private static string CreateDescription(DuplicateInstanceSet instances, IFormatProvider formatProvider)
		{
			String typeName = instances.Type.FormatName(TypeNameFormat.Full, TypeNameOptions.ExcludeNamespace | TypeNameOptions.ShortGenericArguments);
			String description;
			if (instances.Holder == null)
			{
			description = string.Format(formatProvider, "{0:N0} duplicate instances of Type '{1}'", instances.Instances.Count, typeName);
			}
			else
			{
			description = string.Format(formatProvider, "{0:N0} held duplicate instances of Type '{1}'", instances.Instances.Count, typeName);
			}

			return description;
		}

		public override bool IsSnapshotSpecific
		{
			get
			{
				return true;
			}
		}

		public override bool HasOptimizedCombine(FilterDefinition other)
		{
			return other is SingleTypeInstancesFilterDefinition || other is AnalysisInstancesFilterDefinition;
		}

		/// <summary>
		/// An analysis filter is handled here only when it carries exactly one issue id, and that
		/// id is a duplicate or held-duplicate issue. In that case, and for a single-type filter, a
		/// null type or one matching the source type keeps this definition unchanged, and any other
		/// type gives an empty definition. Anything else falls back to the base combine.
		/// </summary>
		protected override FilterDefinition CombineWith(FilterDefinition other, string name)
		{
			AnalysisInstancesFilterDefinition analysisDefinition = other as AnalysisInstancesFilterDefinition;

			if (analysisDefinition != null)
			{
				IssueId[] issueIds = analysisDefinition.GetIssueIds();

				if (issueIds.Length == 1)
				{
					if (issueIds[0] == KnownIssues.DuplicateInstances || issueIds[0] == KnownIssues.HeldDuplicateInstances)
					{
						TypeFilter analysisType = analysisDefinition.Type;
						
						if (analysisType == null || analysisType.Matches(this.sourceInstances.Type))
						{
							return this;
						}

						return new EmptyTypeInstancesFilterDefinition(name);
					}
				}
			}

			SingleTypeInstancesFilterDefinition singleTypeDefinition = other as SingleTypeInstancesFilterDefinition;

			if (singleTypeDefinition != null)
			{
				TypeFilter singleType = singleTypeDefinition.Type;

				if (singleType == null || singleType.Matches(this.sourceInstances.Type))
				{
					return this;
				}

				return new EmptyTypeInstancesFilterDefinition(name);
			}

			return base.CombineWith(other, name);
		}

		protected override bool EqualsNoBase(FilterDefinition other)
		{
			return ((DuplicateInstancesFilterDefinition) other).SourceInstances == this.SourceInstances;
		}

		protected override int GetHashCodeNoBase()
		{
			return this.SourceInstances.GetHashCode();
		}

		/// <summary>
		/// Excludes every type other than the duplicate set's type; the Definition cast assumes it
		/// was built from a DuplicateInstancesFilterDefinition.
		/// </summary>
		private sealed class DuplicateInstanceFilter : InstancesFilterDefinition.InstanceFilter
		{
			public override bool IsTypeExcluded(ManagedType type)
			{
				DuplicateInstancesFilterDefinition definition = this.Definition as DuplicateInstancesFilterDefinition;

				return type != definition.sourceInstances.Type;
			}

			internal DuplicateInstanceFilter(DuplicateInstancesFilterDefinition definition, ItemSet items)
				: base(definition, items)
			{
			}
		}
	}
}
