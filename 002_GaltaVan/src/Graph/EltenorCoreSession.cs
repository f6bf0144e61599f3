/*
 * Profiling-session members: lifecycle events, snapshot capture, starting and stopping, and
 * locating a report folder. Public calls come in synchronous and asynchronous pairs that share one
 * Core method. The async form captures a lock context on the calling thread, then runs the Core
 * method later with that context and a progress callback, either through RunTask or through
 * IVisitCallback.Run. Setting changes are only flagged when they happen and are pushed to the
 * controller just before a snapshot is taken. Events that need an answer (stop, report source,
 * continue) run synchronously on the dispatcher, and their handler results become the return
 * values.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;

#pragma warning disable 1591

namespace Graph
{
    /// <summary>
    /// A bit-flag set: ReadWrite (3) and AllAccess (7) both contain the Read bit, so a Read test
    /// succeeds for them. ExecuteFlags (120) is Execute, Guard, NoAccess and WriteCopy together
    /// (8+16+32+64).
    /// </summary>
    [Flags]
    public enum AccessFlags
    {
        None = 0,

        Read = 1,

        ReadWrite = 3,

        AllAccess = 7,

        Execute = 8,

        Guard = 16,

        NoAccess = 32,

        WriteCopy = 64,

        ExecuteFlags = 120,

        NoCache = 128,

        WriteCombine = 256,

        Reserved = 512,

        Private = 1024,

        Mapped = 2048,

        Common = 1663,

        Standard = 1599
    }

    /// <summary>
    /// Not marked as flags, so First to Fourth are plain sequential values. Mask (63) keeps the low
    /// six bits where they live, while Hidden (64) and Marked (128) sit above it and Combined (192)
    /// is both. Example: Marked plus Second is 130, and 130 AND Mask gives 2, which is Second.
    /// </summary>
    public enum ReportFlags
    {
        None = 0,

        First = 1,

        Second = 2,

        Third = 3,

        Fourth = 4,

        Hidden = 64,

        Marked = 128,

        Mask = 63,

        Combined = 192
    }

    public partial class ProfilingSession : ProfilingSessionBase
    {
        /// <summary>
        /// Notification events are raised through the services dispatcher's Raise; Stopping,
        /// ReportRequested and ContinueRequested are instead invoked synchronously so their
        /// handlers' answers can be read back.
        /// </summary>
        public event EventHandler SnapshotReady;

        public event DataEventHandler DataReceived;

        [EditorBrowsable(EditorBrowsableState.Never)]
        public event EventHandler LeaksReported;

        public event EventHandler SnapshotTaken;

        [EditorBrowsable(EditorBrowsableState.Never)]
        public event CancelEventHandler Stopping;

        public event ReportRequestedEventHandler ReportRequested;

        public event ContinueRequestedEventHandler ContinueRequested;

        public event EventHandler Opened;

        public event EventHandler Closing;

        public event ProgressEventHandler Progressed;

        /// <summary>
        /// Only sets a flag; ApplyPendingSettings pushes the settings once before the next
        /// snapshot, so several changes in a row lead to a single ApplySettings call.
        /// </summary>
        private void OnSettingsChanged(object sender, EventArgs e)
        {
            settingsChanged = true;
        }

        /// <summary>
        /// Derives the two capability flags. By default the session is active and is dirty only
        /// when the profiler host reports a Managed status. When the debug core is in use, an
        /// available service makes the session dirty only in Full mode; if no service is available,
        /// both flags become false. The filter check runs last and overrides both paths.
        /// </summary>
        private void UpdateSessionCapabilities()
        {
            sessionActive = true;
            sessionDirty = ProfilerHost.Status == RuntimeStatus.Managed;

            if (GetServices().UseDebugCore())
            {
                IDebugCoreService debugCore = DebugCoreServices.GetService(false);
                // Falls back to the default service when the first lookup yields none or an
                // unavailable one; the fallback can itself be null, which the next test handles.
                if (debugCore == null || !debugCore.IsAvailable())
                    debugCore = DebugCoreServices.GetDefaultService();

                if (debugCore != null && debugCore.IsAvailable())
                {
                    sessionActive = true;
                    sessionDirty = debugCore.GetMode() == DebugCoreMode.Full;
                }
                else
                {
                    sessionActive = false;
                    sessionDirty = false;
                }
            }

            if (snapshotFilter != null && !snapshotFilter.TrackChanges)
                sessionDirty = false;
        }

        /// <summary>
        /// The owner is disposed only when this session owns it, but the reference is cleared
        /// either way. Setting ReportSource to null goes through its setter, which deletes any
        /// temporary copy and folder when a source was set before.
        /// </summary>
        internal override void ReleaseResources()
        {
            if (controller != null)
                controller.Dispose();
            controller = null;

            if (ownsOwner && owner != null)
                owner.Dispose();
            owner = null;

            if (sessionHost != null)
                sessionHost.Detach(this);

            GetServices().RemoveSession(this);
            ReportSource = null;
        }

        internal object GetSyncRoot()
        {
            return sessionLock.GetSyncRoot();
        }

        private void CheckState()
        {
            sessionLock.Check(true);
        }

        /// <summary>
        /// The context is taken on the caller's thread so that a background worker can later enter
        /// the lock on that caller's behalf through EnterShared or EnterExclusive.
        /// </summary>
        private object CaptureContext()
        {
            return sessionLock.CaptureContext();
        }

        private void EnterShared(object context)
        {
            sessionLock.EnterShared(context);
        }

        private void ExitShared()
        {
            sessionLock.ExitShared();
        }

        private void EnterExclusive(object context)
        {
            sessionLock.EnterExclusive(context);
        }

        private void ExitExclusive()
        {
            sessionLock.ExitExclusive();
        }

        /// <summary>
        /// Settings and lock context are captured before scheduling. Unlike SnapshotLabeled, this
        /// path does not use RunTask, so controller.BeginTask is not called here.
        /// </summary>
        public AsyncOperation CapturePeakSnapshotAsync()
        {
            ApplyPendingSettings();
            object context = CaptureContext();

            return IVisitCallback.Run(callback =>
            {
                callback.Progress.SetStatus("Collecting peak snapshot", false);
                TakeSnapshotCore(true, context, callback);
            });
        }

        /// <summary>
        /// Synchronous form: a null context and a null callback mean no progress reporting.
        /// </summary>
        public void TakeSnapshot()
        {
            ApplyPendingSettings();
            TakeSnapshotCore(true, null, null);
        }

        /// <summary>
        /// Comparisons nest by depth. The comparison object is created only on the outermost Begin,
        /// and only when the owner can compare. Example: Begin, Begin, End, End runs
        /// CompareSnapshots once, at the final End. If CanCompare is false, the depth still counts
        /// but nothing is compared.
        /// </summary>
        private void BeginComparison()
        {
            if (pendingComparison == null && owner.CanCompare())
                pendingComparison = new SnapshotComparison(owner);

            comparisonDepth++;
        }

        private void EndComparison(IVisitCallback callback)
        {
            comparisonDepth--;
            if (comparisonDepth == 0)
            {
                if (pendingComparison != null)
                    pendingComparison.CompareSnapshots(callback);

                pendingComparison = null;
            }
        }

        /// <summary>
        /// The cached snapshot state is reset under the sync root, while the controller call is
        /// made after the lock is released.
        /// </summary>
        public void ClearPending()
        {
            lock (GetSyncRoot())
            {
                lastSnapshotInfo = null;
                hasPendingSnapshot = false;
            }

            if (controller != null)
                controller.ClearPending();
        }

        public AsyncOperation SnapshotWithOptions(SnapshotOptions options)
        {
            return SnapshotLabeled(null, options);
        }

        /// <summary>
        /// Goes through RunTask, so the controller sees BeginTask now and EndTask when the task
        /// finishes.
        /// </summary>
        public AsyncOperation SnapshotLabeled(string label, SnapshotOptions options)
        {
            ApplyPendingSettings();
            object context = CaptureContext();

            return RunTask(callback =>
            {
                callback.Progress.SetStatus("Collecting Snapshot", false);
                CollectSnapshotCore(context, label, options, callback);
            });
        }

        public void SnapshotNow(SnapshotOptions options)
        {
            ApplyPendingSettings();
            CollectSnapshotCore(null, null, options, null);
        }

        public void CaptureNamed(string label, SnapshotOptions options)
        {
            ApplyPendingSettings();
            CollectSnapshotCore(null, label, options, null);
        }

        /// <summary>
        /// ApplySettings is called only when the flag was set, and the flag is cleared under the
        /// same lock so that a concurrent change is not lost halfway.
        /// </summary>
        private void ApplyPendingSettings()
        {
            lock (GetSyncRoot())
            {
                if (settingsChanged)
                    controller.ApplySettings(configuration.GetSettings());

                settingsChanged = false;
            }
        }

        /// <summary>
        /// The number of instances to read comes from the snapshot's ReportedInstancesCount, and
        /// the instances stream is disposed as soon as the keys are handed to the builder.
        /// </summary>
        internal void ReadSnapshotData(SnapshotFile file, SnapshotBuilder builder)
        {
            InstanceReader reader = owner.GetInstanceReader();
            Snapshot snapshot = builder.GetSnapshot();

            using (Stream stream = file.OpenStream(StreamKind.Instances))
            {
                NodeKeyType[][] instances = reader.ReadInstances(stream, snapshot.ReportedInstancesCount);
                builder.SetInstances(instances, null, 0, false);
            }
        }

        public void ExportSnapshot(string path, ExportColumn[] columns, bool includeHeader)
        {
            ExportCore(path, columns, includeHeader, Target);
        }

        public void ExportSnapshotTo(string path, ExportColumn[] columns, bool includeHeader)
        {
            ExportToCore(path, columns, includeHeader, Target);
        }

        /// <summary>
        /// Returns false when the entries were handed off, either posted to the current filter
        /// through BeginInvoke or processed in the background. It returns true when no one took
        /// them: Invoke mode with no filter, or any other dispatch mode.
        /// </summary>
        internal bool DispatchStatus(StatusEntry[] entries)
        {
            PrepareStatus(entries);

            switch (lastResult.Dispatch)
            {
                case DispatchMode.Invoke:
                    if (currentFilter != null)
                    {
                        GetServices().Dispatcher.BeginInvoke(new StatusHandler(currentFilter.HandleStatus), new object[] { entries });
                        return false;
                    }
                    return true;

                case DispatchMode.Background:
                    IVisitCallback.Run(callback => ProcessStatus(callback, entries));
                    return false;

                default:
                    return true;
            }
        }

        public void ResumeLeakReporting()
        {
            // Throws when no controller exists, rather than silently doing nothing.
            if (controller == null)
                throw new InvalidOperationException("Cannot resume memory leaks report when leaks have not been reported.");

            controller.ResumeLeakReporting();
        }

        internal void MarkLabel(string label)
        {
            IVisitCallback.Run(callback => ApplyLabel(callback, label));
        }

        private void OnEnterShared(object context)
        {
            EnterShared(context);
        }

        public ProcessData SnapshotData
        {
            get
            {
                lock (GetSyncRoot())
                {
                    return controller.GetData();
                }
            }
        }

        public IGraphOwner Target
        {
            get
            {
                return owner;
            }
        }

        public bool HasUnsavedChanges
        {
            get
            {
                return owner.GetDocument().IsDirty();
            }
        }

        public bool IsRecording
        {
            get
            {
                return isRecording;
            }
            set
            {
                isRecording = value;
            }
        }

        public SessionState State
        {
            get
            {
                if (controller != null)
                    return controller.GetState();

                return SessionState.Idle;
            }
        }

        public SessionOptions Options
        {
            get
            {
                return options;
            }
        }

        public string SessionLabel
        {
            get
            {
                return sessionLabel;
            }
            // The cached key is dropped only when the label really changes, so LabelKey rebuilds
            // it lazily on its next read.
            set
            {
                if (sessionLabel != value)
                {
                    sessionLabel = value;
                    labelKey = null;
                }
            }
        }

        public SnapshotKey LabelKey
        {
            get
            {
                // The key is created on first read and cached; it stays null while there is no
                // label.
                if (labelKey == null && sessionLabel != null)
                    labelKey = Utility.CreateKey(sessionLabel);

                return labelKey;
            }
        }

        public ReportSourceInfo ReportSource
        {
            get
            {
                return reportSource;
            }
            set
            {
                // Compares references, so assigning the same object again skips the file and
                // folder work.
                if (!ReferenceEquals(reportSource, value))
                {
                    reportSource = value;
                    UpdateReportFolder();
                }
            }
        }

        public bool IsFinished
        {
            get
            {
                return isFinished;
            }
        }

        /// <summary>
        /// First removes the previous temporary DAC copy and folder and resets reportFolder to an
        /// empty string. A Folder source then uses the folder of its Location. A File source is
        /// copied into a new temporary folder, which becomes the report folder. Any other kind, a
        /// null source, or a failed copy leaves the folder empty.
        /// </summary>
        private void UpdateReportFolder()
        {
            if (!string.IsNullOrEmpty(dacFilePath))
            {
                FileHelper.DeleteFile(dacFilePath);
                dacFilePath = null;
            }

            if (!string.IsNullOrEmpty(tempFolder))
            {
                FileHelper.DeleteDirectory(tempFolder);
                tempFolder = null;
            }

            reportFolder = "";

            if (reportSource == null)
                return;

            switch (reportSource.Kind)
            {
                case ReportSourceKind.Folder:
                    reportFolder = PathHelper.GetFolder(reportSource.Location);
                    break;

                case ReportSourceKind.File:
                    string sourceFile = reportSource.FileName;
                    if (!string.IsNullOrEmpty(sourceFile))
                    {
                        try
                        {
                            FileVersionInfo version = FileVersionInfo.GetVersionInfo(sourceFile);
                            bool is64Bit = Utility.Is64BitImage(sourceFile);
                            tempFolder = FileHelper.CreateTempDirectory();

                            string fileName;
                            if (string.IsNullOrEmpty(dacFileName))
                            {
                                // {0} appears twice, so a 64-bit image with file version parts 1,
                                // 2, 3, 4 gives "mscordacwks_AMD64_AMD64_1.2.3.4.dll". The
                                // invariant culture keeps the number formatting fixed.
                                fileName = string.Format(
                                    CultureInfo.InvariantCulture,
                                    "mscordacwks_{0}_{0}_{1}.{2}.{3}.{4}.dll",
                                    is64Bit ? "AMD64" : "x86",
                                    version.FileMajorPart,
                                    version.FileMinorPart,
                                    version.FileBuildPart,
                                    version.FilePrivatePart);
                            }
                            else
                            {
                                // A name stored earlier by TrySetReportFolder takes precedence
                                // over the name built from the version.
                                fileName = dacFileName;
                            }

                            dacFilePath = Path.Combine(tempFolder, fileName);
                            FileHelper.EnsureDirectory(dacFilePath);
                            // The overwrite argument is true, so a file already at the target path
                            // is replaced.
                            File.Copy(sourceFile, dacFilePath, true);
                            reportFolder = tempFolder;
                        }
                        catch (Exception ex)
                        {
                            // Critical exceptions propagate; any other failure is logged and
                            // leaves reportFolder empty.
                            if (ExceptionHelper.IsCritical(ex))
                                throw;

                            Log.Write("Failed to retrieve MsCorDacFolder form specific file.", ex);
                        }
                    }
                    break;
            }
        }

        internal string GetReportFolder()
        {
            return reportFolder;
        }

        internal string GetReportSourceName()
        {
            return reportSource.Name;
        }

        internal bool IsSessionActive()
        {
            return sessionActive;
        }

        internal bool IsSessionDirty()
        {
            return sessionDirty;
        }

        public string GetLabel()
        {
            return null;
        }

        public ResultInfo LastResult
        {
            get
            {
                return lastResult;
            }
        }

        public SessionConfiguration Configuration
        {
            get
            {
                return configuration;
            }
        }

        public bool HasStarted
        {
            get
            {
                return hasStarted;
            }
        }

        public bool AutoStart
        {
            get
            {
                return autoStart;
            }
            set
            {
                autoStart = value;
            }
        }

        public SnapshotFilterSet CurrentFilter
        {
            get
            {
                return currentFilter;
            }
            set
            {
                currentFilter = value;
            }
        }

        /// <summary>
        /// Checks the lock state under the sync root, and returns a new empty array instead of
        /// asking the controller when there is none.
        /// </summary>
        internal MemoryRegion[] GetMemoryRegions()
        {
            lock (GetSyncRoot())
            {
                CheckState();

                if (controller != null)
                    return controller.GetMemoryRegions();

                return new MemoryRegion[0];
            }
        }

        public int SnapshotCount
        {
            get
            {
                return snapshotCount;
            }
        }

        public SnapshotInfo LastSnapshotInfo
        {
            get
            {
                return lastSnapshotInfo;
            }
        }

        public bool HasPendingSnapshot
        {
            get
            {
                return hasPendingSnapshot;
            }
        }

        /// <summary>
        /// BeginTask is called before the task starts, and ProfilingTask.OnFinish calls EndTask, so
        /// every RunTask is balanced. The returned operation lets the caller watch the task.
        /// </summary>
        private AsyncOperation RunTask(TaskAction action)
        {
            controller.BeginTask();

            ProfilingTask task = new ProfilingTask(this, action);
            task.Start();
            return task.Operation;
        }

        public FilterOptions SnapshotFilter
        {
            get
            {
                return snapshotFilter;
            }
            set
            {
                // Capabilities are recomputed because the filter's TrackChanges setting can force
                // sessionDirty to false.
                snapshotFilter = value;
                UpdateSessionCapabilities();
            }
        }

        public AsyncOperation StartAsync(TimeSpan timeout)
        {
            // The trace scope covers only capturing and scheduling; it ends when the method
            // returns, before the background start runs.
            using (TraceScope.Begin(Log, "StartAsync"))
            {
                object context = CaptureContext();

                return RunTask(callback =>
                {
                    callback.Progress.SetStatus("Starting session", false);
                    StartCore(timeout, context, callback);
                });
            }
        }

        public void StartProfiling(TimeSpan timeout)
        {
            StartCore(timeout, null, null);
        }

        private void StartCore(TimeSpan timeout, object context, IVisitCallback callback)
        {
            // The exclusive lock is held for the whole controller start, and the finally block
            // releases it even when Start throws.
            EnterExclusive(context);

            Log.Write("Starting profiled process.");
            try
            {
                controller.Start(callback != null ? callback.Progress : null, timeout);
            }
            finally
            {
                ExitExclusive();
            }
        }

        public void QuickStop()
        {
            using (TraceScope.Begin(Log, "QuickStop"))
            {
                StopCore(true, StopReason.Quick, null, null, null);
            }
        }

        public void Stop()
        {
            using (TraceScope.Begin(Log, "Stop"))
            {
                StopCore(true, StopReason.Normal, null, null, null);
            }
        }

        public AsyncOperation StopAsync()
        {
            using (TraceScope.Begin(Log, "StopAsync"))
            {
                object context = CaptureContext();

                return RunTask(callback =>
                {
                    callback.Progress.SetStatus("Stopping session", false);
                    StopCore(true, StopReason.Normal, null, context, callback);
                });
            }
        }

        /// <summary>
        /// The stopRequested flag is tested and set under the document's sync root, so only the
        /// first request schedules a stop and later calls return at once. The lock context comes
        /// from the background operation, not from the caller.
        /// </summary>
        internal void RequestStop(bool waitForExit, StopReason reason, string message)
        {
            lock (owner.GetDocument().GetSyncRoot())
            {
                if (stopRequested)
                    return;

                stopRequested = true;
            }

            IVisitCallback.Run(callback =>
            {
                callback.Progress.SetStatus("Stopping session", false);
                object context = CaptureOperationContext(callback.Operation);
                StopCore(waitForExit, reason, message, context, callback);
            });
        }

        public StopReason SessionResult
        {
            get
            {
                return controller.GetResult();
            }
        }

        public string SessionName
        {
            get
            {
                return controller.GetSessionName();
            }
        }

        private void OnPollTimer(object state)
        {
            this.Poll();
        }

        /// <summary>
        /// Stops only when auto-stop is enabled and the count has reached the limit. Example: with
        /// AutoStopLimit 5, a collectedCount of 5 stops the session with reason Automatic and
        /// returns true, while 4 returns false.
        /// </summary>
        private bool TryAutomaticStop(IVisitCallback callback)
        {
            if (LastResult.AutoStop && collectedCount >= LastResult.AutoStopLimit)
            {
                callback.Progress.SetStatus("Automatically stopping session", false);
                StopCore(true, StopReason.Automatic, null, null, callback);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Subscribers hear about the data before the status is refreshed.
        /// </summary>
        internal void OnDataReady(DataEventArgs e)
        {
            GetServices().Dispatcher.Raise(DataReceived, this, e);
            UpdateStatus();
        }

        internal void OnSnapshotReady(SnapshotInfo info)
        {
            // The Ready event is raised while the sync root is still held, right after the pending
            // flag is cleared.
            lock (GetSyncRoot())
            {
                lastSnapshotInfo = info;
                hasPendingSnapshot = false;
                GetServices().Dispatcher.Raise(SnapshotReady, this, EventArgs.Empty);
            }
        }

        internal void RaiseLeaksReported()
        {
            GetServices().Dispatcher.Raise(LeaksReported, this, EventArgs.Empty);
        }

        internal void RaiseSnapshotTaken()
        {
            GetServices().Dispatcher.Raise(SnapshotTaken, this, EventArgs.Empty);
        }

        /// <summary>
        /// Runs RaiseStopping synchronously on the dispatcher and returns true when a handler set
        /// Cancel; with no subscribers it returns false.
        /// </summary>
        internal bool ConfirmStop()
        {
            BoolCallback callback = new BoolCallback(RaiseStopping);
            return (bool)GetServices().Dispatcher.Invoke(callback, null);
        }

        /// <summary>
        /// A non-empty file name is stored for naming the copied file. For a File source, only the
        /// first call tries the copy, and it returns true if that yields a folder. Every other case
        /// asks the ReportRequested handlers, and returns true only when one of them supplies a
        /// Target.
        /// </summary>
        internal bool TrySetReportFolder(string fileName)
        {
            if (!string.IsNullOrEmpty(fileName))
                dacFileName = fileName;

            if (reportSource != null && reportSource.Kind == ReportSourceKind.File && !dacCopyAttempted)
            {
                dacCopyAttempted = true;
                UpdateReportFolder();

                if (!string.IsNullOrEmpty(GetReportFolder()))
                    return true;
            }

            BoolCallback callback = new BoolCallback(this.RaiseReportRequested);
            return (bool)GetServices().Dispatcher.Invoke(callback, null);
        }

        internal bool TryCancelStop(string folderName)
        {
            // CancelArgs starts with Cancel set to true, so a handler must clear it to continue.
            // With no handler the result is also true.
            BoolCallback callback = () =>
            {
                ContinueRequestedEventHandler handler = ContinueRequested;
                if (handler != null)
                {
                    CancelArgs args = new CancelArgs(this, folderName);
                    handler(this, args);
                    return args.Cancel;
                }

                return true;
            };

            return (bool)GetServices().Dispatcher.Invoke(callback, null);
        }

        internal override void RaisePaused()
        {
            GetServices().Dispatcher.Raise(Opened, this, EventArgs.Empty);
        }

        internal override void RaiseClosing()
        {
            GetServices().Dispatcher.Raise(Closing, this, EventArgs.Empty);
        }

        private void OnSnapshotChanged(object sender, EventArgs e)
        {
            Invalidate();
        }

        private void OnSnapshotPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Invalidate();
        }

        private void HandlePending(IVisitCallback callback)
        {
            ProcessPending(callback);
        }

        private bool RaiseStopping()
        {
            // The delegate is read once into a local, so an unsubscription between the null test
            // and the call cannot leave a null delegate to invoke.
            CancelEventHandler handler = Stopping;
            if (handler != null)
            {
                CancelEventArgs args = new CancelEventArgs();
                handler(this, args);
                return args.Cancel;
            }

            return false;
        }

        private bool RaiseReportRequested()
        {
            ReportRequestedEventHandler handler = ReportRequested;
            if (handler != null)
            {
                SnapshotArgs args = new SnapshotArgs(this, LabelKey);
                handler(this, args);

                // Assigning ReportSource runs UpdateReportFolder, but true is returned whether or
                // not that produces a usable folder.
                if (args.Target != null)
                {
                    ReportSource = args.Target;
                    return true;
                }
            }

            return false;
        }

        static ProfilingSession()
        {
            Log = LogManager.GetLogger(typeof(ProfilingSession));
            stopProgress = new int[] { 40, 60, 0, 100 };
            startProgress = new int[] { 39, 58, 61, 100 };
        }

        private sealed partial class SnapshotComparison
        {
            internal void CompareSnapshots(IVisitCallback callback)
            {
                // Status text is set only when a progress reporter exists and the first snapshot
                // is not Snapshot.Empty; the comparison itself runs either way.
                ProgressReporter progress = callback != null ? callback.Progress : null;
                if (progress != null && !ReferenceEquals(firstSnapshot, Snapshot.Empty))
                    progress.SetStatus("Comparing snapshots", false);

                graphOwner.Compare(firstSnapshot, secondSnapshot, comparisonOptions, filter, results, null, callback);
            }
        }

        private sealed partial class ProfilingTask : BackgroundTask
        {
            internal ProfilingTask(ProfilingSession session, TaskAction action)
                : base(null, null, null)
            {
                this.session = session;
                this.action = action;
            }

            protected override TaskResult ExecuteCore()
            {
                // The task passes itself as the action's callback and reports Completed once the
                // action returns.
                action(this);
                return TaskResult.Completed;
            }

            protected override void OnFinish()
            {
                base.OnFinish();
                // Balances the controller.BeginTask called in RunTask.
                session.controller.EndTask();
            }
        }
    }

    public partial class SnapshotArgs : SessionEventArgs
    {
        /// <summary>
        /// Target stays null until a handler sets it; RaiseReportRequested treats null as "no
        /// source supplied".
        /// </summary>
        internal SnapshotArgs(ProfilingSession session, SnapshotKey key)
            : base(session)
        {
            _key = key;
        }

        public SnapshotKey Key
        {
            get
            {
                return _key;
            }
        }

        public ReportSourceInfo Target
        {
            get
            {
                return _target;
            }
            set
            {
                _target = value;
            }
        }
    }

    public partial class CancelArgs : SessionEventArgs
    {
        internal CancelArgs(ProfilingSession session, string folderName)
            : base(session)
        {
            _folderName = folderName;
            // Defaults to true, so a handler that leaves it untouched makes TryCancelStop return
            // true.
            Cancel = true;
        }

        public string FolderName
        {
            get
            {
                return _folderName;
            }
        }

        public Boolean Cancel
        {
            get
            {
                return _cancel;
            }
            set
            {
                _cancel = value;
            }
        }
    }
}
