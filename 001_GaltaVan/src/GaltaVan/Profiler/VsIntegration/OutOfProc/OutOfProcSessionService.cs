/*
 * Exposes a WCF service through which an out-of-process client drives profiling sessions: starting
 * processes under a session, injecting callbacks, stopping sessions, and loading, saving and
 * querying session windows. Starting a process takes several calls. BeginStartProcessAsync opens a
 * start context on the session's active process starter and registers it under a new integer id.
 * StartProcessAsync, InjectCallbackAsync and NotifyProcessStartedAsync then look up that entry by
 * id, and EndStartProcessAsync or AbortStartProcessAsync removes it and disposes or aborts the
 * context. The entry list and id counter are shared by concurrent calls and guarded by lockObj.
 * Window-based calls resolve a ProfilerMainPresenter from the window manager and do their work
 * through profilerSyncCtx rather than on the calling thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;

using GaltaVan.Diagnostics;
using GaltaVan.NetMemProfiler;
using GaltaVan.NetMemProfiler.Presenters;
using GaltaVan.Profiler.Memory;
using GaltaVan.Profiler.VsIntegration;
using GaltaVan.Threading;
using EltenorOutOfProcWindowHost;
using TypeInstanceId = Graph.InstanceId;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// Because calls arrive concurrently on WCF threads, every access to startEntries and
    /// lastStartContextId goes through lockObj, and work on presenters and sessions is marshalled
    /// explicitly through profilerSyncCtx.
    /// </summary>
    [ServiceBehavior(
        UseSynchronizationContext = false, // If we don't do this single calls can never be executed from multiple threads... we lock manualy instead
        IncludeExceptionDetailInFaults = true, //out-of-process is currently only used in development .net memory profiler, automated testing of VS add-in, or as worker process for injected callback 
        // one reason for setting multiple is that the StartProcess operation can be simultaneously from multiple sources.
        ConcurrencyMode = ConcurrencyMode.Multiple
        )]
    public class OutOfProcSessionService : IOutOfProcSessionService
    {
        /// <summary>
        /// Held only around list and counter operations, never across calls into sessions, starters
        /// or contexts.
        /// </summary>
        private readonly Object lockObj = new Object();

        private readonly GaltaVan.NetMemProfiler.ProfilerApplication profilerApplication;
        /// <summary>
        /// Presenter and session work runs on this context via Invoke (blocking), InvokeAsync
        /// (awaitable) or BeginInvokeAlways (fire and forget).
        /// </summary>
        private readonly IReentrantSyncContext profilerSyncCtx;
        private readonly ISessionFileManager sessionManager;
        private readonly OutOfProcWindowManager wndManager;

        /// <summary>
        /// Start contexts that have been begun but not yet ended or aborted, searched linearly by
        /// StartContextId.
        /// </summary>
        private List<ProcessStartInfoEntry> startEntries = new List<ProcessStartInfoEntry>();
        /// <summary>
        /// AddEntry pre-increments this, so the first id issued is 1 and ids are not reused by this
        /// instance.
        /// </summary>
        private int lastStartContextId;

        /// <summary>
        /// Parameterless constructor for the service host; it casts the window manager and sync
        /// context from A.OutOfProcApp.Instance, so an instance of another type makes construction
        /// throw InvalidCastException.
        /// </summary>
        public OutOfProcSessionService()
            : this(GaltaVan.NetMemProfiler.ProfilerApplication.Current,  
                  (OutOfProcWindowManager)A.OutOfProcApp.Instance.WindowManager,
                  (IReentrantSyncContext)A.OutOfProcApp.Instance.SyncContext)
        {
        }

        /// <summary>
        /// The session file manager is read from the application once here and kept for all later
        /// session lookups.
        /// </summary>
        internal OutOfProcSessionService(GaltaVan.NetMemProfiler.ProfilerApplication profilerApp, OutOfProcWindowManager wndManager, IReentrantSyncContext profilerSyncCtx)
        {
            this.profilerApplication = profilerApp;
            this.wndManager = wndManager;
            this.profilerSyncCtx = profilerSyncCtx;

            this.sessionManager = profilerApp.SessionFileManager;
            
        }

        private static readonly ILogger logger = LoggerManager.GetLogger(typeof(OutOfProcSessionService).FullName);

        /// <summary>
        /// Removes the entry before aborting it, so later calls with this id find nothing; an
        /// unknown id removes and aborts nothing, and the call still completes.
        /// </summary>
        public Task AbortStartProcessAsync(int startContextId)
        {
            ProcessStartInfoEntry entry = GetEntry(startContextId);
            RemoveEntry(entry);
            entry?.StartProcessContext?.Abort();

            return Task.FromResult(true);
        }

        /// <summary>
        /// sessionId must parse as a GUID, otherwise the Guid constructor throws; an unknown
        /// session or a session without an active starter throws to the client. Returns the new
        /// start context id together with the profiler environment the client needs to launch the
        /// process.
        /// </summary>
        public Task<GaltaVan.Profiler.VsIntegration.OutOfProc.OutOfProcStartProcessContext> BeginStartProcessAsync(string sessionId, bool expectProcInfo, GaltaVan.Profiler.VsIntegration.DbgLaunchAction dbgLaunchAction)
        {
            var activeSession = this.sessionManager.GetActiveSession(new SessionId(new Guid(sessionId)));
            if (activeSession == null)
                throw new ArgumentException($"Unknown session: {sessionId}");

            var processStarter = activeSession.GetActiveProcessStarter();
            if (processStarter == null)
                throw new InvalidOperationException($"Session has no active process starter: {sessionId}");

            ProcessStarter.StartProcessContext startProcessContext;
            // Only a VsProfileProcessStarter receives dbgLaunchAction; any other starter begins
            // without it.
            var attacher = processStarter as VsProfileProcessStarter;
            if (attacher != null)
            {
                startProcessContext = attacher.BeginStartProcess(expectProcInfo, dbgLaunchAction);
            }
            else
            {
                startProcessContext = processStarter.BeginStartProcess(expectProcInfo);
            }


            // The entry is registered only after BeginStartProcess returns, so a failing begin
            // leaves nothing in startEntries.
            int startContextId = AddEntry(startProcessContext, activeSession);

            return Task.FromResult(new OutOfProcStartProcessContext(startContextId,
                startProcessContext.GetProfilerEnvironment()));
        }
        
        /// <summary>
        /// Normal completion of a start: the entry is removed first and its context is disposed,
        /// not aborted.
        /// </summary>
        public Task EndStartProcessAsync(int startContextId)
        {
            ProcessStartInfoEntry entry = GetEntry(startContextId);
            RemoveEntry(entry);
            entry?.StartProcessContext?.Dispose();

            return Task.FromResult(true);
        }

        /// <summary>
        /// Returns false for an unknown id, and also when the process lookup or the injection
        /// throws (the error is logged). A session without an active starter throws before the try
        /// block and reaches the client as a fault.
        /// </summary>
        public Task<bool> InjectCallbackAsync(int startContextId, int processId)
        {
            ProcessStartInfoEntry entry = GetEntry(startContextId);
            if (entry != null)
            {
                var session = entry.ProfilerSession;
                var processStarter = session.GetActiveProcessStarter();
                if (processStarter == null)
                    throw new InvalidOperationException($"Session has no active process starter: {session.DisplayName}");

                try
                {
                    // The ProcessInfo is disposed once InjectCallback has returned its result.
                    using (var procInfo = ProcessInfo.GetProcessById(processId))
                    {
                        return Task.FromResult(entry.ProfilerSession.GetActiveProcessStarter().InjectCallback(procInfo, entry.StartProcessContext.GetProfilerEnvironment()));
                    }
                }
                catch (Exception x)
                {
                    logger.Error("Failed to InjectCallback", x);
                }
            }

            return Task.FromResult(false);
        }

        /// <summary>
        /// True only when the session exists, is in the Starting state and has at least one start
        /// process with the TestRunner profiling type; false otherwise.
        /// </summary>
        public bool IsSessionAvailable(string sessionId)
        {
            var activeSession = this.sessionManager.GetActiveSession(new SessionId(new Guid(sessionId.ToString())));
            var procs = activeSession?.StartProcesses;

            if (procs != null && activeSession.State == ActiveSessionState.Starting)
                return procs.Any(p => p.ProfilingType == ProfilingType.TestRunner);

            return false;
        }

        public Task LaunchIEAsync(int startContextId, string url)
        {
            throw new NotSupportedException();
        }

        public bool IsSessionModified(OutOfProcWindowId windowId)
        {
            var session = this.wndManager.GetWindowData(windowId) as ProfilerMainPresenter;
            return session?.Session?.IsModified ?? false;
        }

        /// <summary>
        /// Runs on the profiler sync context; returns false when the window has no
        /// ProfilerMainPresenter or OpenSessionAsync throws, so load errors never reach the client.
        /// </summary>
        public async Task<bool> LoadSessionAsync(OutOfProcWindowId windowId, string sessionPath)
        {
            return await profilerSyncCtx.InvokeAsync( async () =>
            {
                ProfilerMainPresenter session = this.wndManager.GetWindowData(windowId) as ProfilerMainPresenter;
                if (session != null)
                {
                    try
                    {
                        await this.profilerApplication.OpenSessionAsync(session, sessionPath);
                        return true;
                    }
                    catch (Exception)
                    {
                        // Do not propogate any errors
                    }
                }

                return false;
            } );
        }

        /// <summary>
        /// Invoke blocks the calling WCF thread until the save finishes on the sync context; any
        /// exception from SaveSessionAs becomes false.
        /// </summary>
        public bool SaveSession(OutOfProcWindowId windowId, string sessionPath)
        {
            return this.profilerSyncCtx.Invoke(() =>
            {
                var presenter = this.wndManager.GetWindowData(windowId) as ProfilerMainPresenter;
                if (presenter != null)
                {
                    try
                    {
                        return presenter.SaveSessionAs(sessionPath, false);
                    }
                    catch (Exception)
                    {
                    }
                }

                return false;
            });
        }

        /// <summary>
        /// An unknown id is ignored. Otherwise a VS starter is told the process connected before
        /// the start context is notified. A null startedProcessInfo skips the connection notice but
        /// still calls NotifyStarted with null. Failures are only logged, and the call always
        /// completes.
        /// </summary>
        public Task NotifyProcessStartedAsync(int startContextId, StartedProcessInfo startedProcessInfo)
        {
            ProcessStartInfoEntry entry = GetEntry(startContextId);
            if (entry != null)
            {
                try
                {
                    ProcessInfo procInfo = startedProcessInfo != null ? ProcessInfoConverter.Convert(startedProcessInfo.ProcessInfo) : null;
                    var procStarter = entry.ProfilerSession.GetActiveProcessStarter() as VsProfileProcessStarter;
                    if (startedProcessInfo != null)
                    {
                        procStarter?.NotifyProcessConnected(startedProcessInfo);
                    }

                    entry.StartProcessContext?.NotifyStarted(procInfo);

                }
                catch (Exception x)
                {
                    logger.Warn("NotifyProcessStartedAsync failed", x);
                }
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// Every active session, not just the one owning the process, is asked to invalidate its
        /// debug snapshot for this process id.
        /// </summary>
        public void OnDebugContinue(int processId)
        {
            var sessions = sessionManager.GetActiveSessions();

            foreach (var session in sessions)
            {
                session.InvalidateDebugSnapshot(processId);
            }
        }

        /// <summary>
        /// Uses the first ProfilerMainPresenter found for the process; when there is no presenter,
        /// active session or profiled process, nothing happens.
        /// </summary>
        public Task ShowInstanceInfoAsync(int processId, uint instanceNo)
        {
            return this.profilerSyncCtx.InvokeAsync(async () =>
            {
                var presenter = this.profilerApplication.FindPresentersForProcess(processId)
                .Where(p => p is ProfilerMainPresenter)
                .Cast<ProfilerMainPresenter>()
                .FirstOrDefault();

                if (presenter != null)
                {
                    var comparison = presenter.Comparison;

                    var session = presenter.Session as ActiveSession;
                    if( session != null )
                    {
                        // The client's instance number is wrapped as a TypeInstanceId for lookups
                        // in the comparison.
                        TypeInstanceId id = new TypeInstanceId(instanceNo);


                        // Get profiled process...
                        var proc = session.GetProcessFromOsPid(processId);
                        if( proc != null )
                        {
                            var dbgSnapshot = session.GetDebugSnapshot(processId);
                            // A debug snapshot is collected when none exists, when the
                            // comparison's primary snapshot is not the debug snapshot, or when the
                            // instance is missing from the comparison.
                            if( dbgSnapshot == null || comparison.PrimarySnapshot != dbgSnapshot || comparison.GetTypeInstance(id) == null)
                            {
                                await this.profilerApplication.CollectSnapshotAsync(presenter, null, new Profiler.ProfiledProcess[] { proc }, SnapshotCollection.DebugSnapshot);
                            }

                            // Checked after the possible collection, so details or the message are
                            // shown only when a debug snapshot exists for the process at that
                            // point.
                            if (session.HasDebugSnapshot(processId))
                            {
                                if (comparison.GetTypeInstance(id) != null)
                                {
                                    presenter.ShowTypeInstanceDetails(id, true, true);

                                    this.profilerApplication.CurrentView = presenter;
                                }
                                else
                                {
                                    this.profilerApplication.MessageBoxService.ShowMessage("The instance to visualize cannot be found, probably because it is a temporary instance.", ".NET Memory Profiler", DevExpress.Mvvm.MessageButton.OK, DevExpress.Mvvm.MessageIcon.Information);
                                }
                            }
                        }
                    }

                }
            });
        }
        
        /// <summary>
        /// An unknown id does nothing and the call still completes; a session without an active
        /// starter throws.
        /// </summary>
        public Task StartProcessAsync(int startContextId, string executablePath, string workingDir, string arguments, bool mergeEnvironment)
        {
            ProcessStartInfoEntry entry = GetEntry(startContextId);
            if (entry != null)
            {
                var session = entry.ProfilerSession;
                var processStarter = session.GetActiveProcessStarter();
                if (processStarter == null)
                    throw new InvalidOperationException($"Session has no active process starter: {session.DisplayName}");

                try
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo(executablePath);
                    startInfo.WorkingDirectory = workingDir;
                    startInfo.Arguments = arguments;
                    
                    // Shell execute stays on unless the path is rooted, exists and ends in .exe in
                    // any letter case. For example, an existing rooted tool.exe is started
                    // directly, while a bare name such as tool.exe, or a document such as
                    // report.txt, goes through the shell.
                    bool useShellExecute = true;

                    try
                    {
                        if (!String.IsNullOrEmpty(executablePath)
                            && Path.IsPathRooted(executablePath)
                            && File.Exists(executablePath)
                            && String.Equals(Path.GetExtension(executablePath), ".exe", StringComparison.InvariantCultureIgnoreCase)
                            )
                        {
                            useShellExecute = false;
                        }
                    }
                    catch (Exception)
                    {
                        // Do not assume the executablePath form the client is correct.

                    }
                    startInfo.UseShellExecute = useShellExecute;
                    processStarter.StartProcessFromStartInfo(startInfo, ProcessType.Any, entry.StartProcessContext, null);
                }
                catch (Exception x)
                {
                    // A ProfilerException is rethrown as a FaultException carrying only its
                    // message; any other exception falls through to the plain rethrow.
                    AssertException(x);
                    throw;
                }
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// Creates and starts a local TestRunner session on the window's presenter and returns its
        /// id and profiler environment variables. Returns null when the window has no
        /// ProfilerMainPresenter or creation or start fails; failures are logged.
        /// </summary>
        public Task<OutOfProcSessionInformation> StartTestRunnerSessionAsync(OutOfProcWindowId windowId, string title)
        {
            return this.profilerSyncCtx.InvokeAsync(async () =>
            {
                using (var scope = Logger.LogScope(logger, "CreateSession"))
                {
                    var presenter = this.wndManager
                       .GetWindowData(windowId) as ProfilerMainPresenter;

                    if (presenter != null)
                    {
                        // A null title falls back to "Test session".
                        var startInfo = new ProfileProcessStartInfo(ProfilingType.TestRunner, title ?? "Test session");

                        ActiveSession session = null;

                        try
                        {
                            // Creating and starting the session happens inside a presenter task
                            // scope, which ends when the using block is disposed.
                            using (var id = presenter.TaskScheduler.BeginTask())
                            {
                                var project = this.profilerApplication.ActiveProject;
                                session = this.profilerApplication.CreateLocalSession(project,
                                    startInfo,
                                    null,
                                    null,
                                    null,
                                    presenter.Comparison, true, null);

                                session.SessionCallbacks = presenter.CreateSessionCallbacks();

                                // Do not automatically stop session
                                session.Settings.AutoStopSession = false;

                                var opInfo = new OpInfo();
                                await session.StartAsync(TimeSpan.MaxValue, opInfo.Token);
                            }

                            // Pending event actions raised during start are awaited before the
                            // environment is read.
                            await presenter.TaskScheduler.EventInvoker.AwaitPendingActionsAsync();

                            var profilerEnv = session.GetProfilerEnvironment(session.StartInfo);
                            // The environment is copied into a new dictionary, so the returned
                            // ReadOnlyDictionary does not wrap the session's own collection.
                            var env = new Dictionary<string, string>();
                            if (profilerEnv != null )
                            {
                                foreach(var key in profilerEnv.Keys)
                                {
                                    env.Add(key, profilerEnv[key]);
                                }
                            }

                            return new OutOfProcSessionInformation
                            {
                                SessionId = session.Id.ToString(),
                                EnvironmentVariables = new ReadOnlyDictionary<string, string>(env)
                            };
                        }
                        catch (Exception x)
                        {
                            logger.Error("Failed to start test runner session.", x);
                        }
                        finally
                        {
                            // Runs on success as well as failure, after the returned information
                            // has been built.
                            session?.Release();
                        }
                    }
                    else
                    {
                        logger.Error("Session to start not found.");
                    }
                }

                return null;
            });
        }

        /// <summary>
        /// Stops through the presenter's task scheduler when a presenter shows the session,
        /// otherwise stops the session directly. Returns true once stopped, and false for an
        /// unknown session or any exception, which is logged.
        /// </summary>
        public Task<bool> StopSessionAsync(string sessionId, SessionCloseAction documentCloseAction)
        {
            return this.profilerSyncCtx.InvokeAsync(async () =>
            {
                var activeSession = this.sessionManager.GetActiveSession(new SessionId(new Guid(sessionId.ToString())));
                if (activeSession != null)
                {
                    try
                    {
                        // The cast throws if the matching presenter is not a
                        // ProfilerMainPresenter; that exception is caught below and the result
                        // becomes false.
                        var presenter = (ProfilerMainPresenter)System.Linq.Enumerable.FirstOrDefault(this.profilerApplication.GetAllPresenters(),
                            p => p.Session == activeSession);

                        if (presenter != null)
                        {
                            await presenter.TaskScheduler.QueueSessionActionIfNecessaryAsync(async () =>
                            {
                                await presenter.StopProfilerAsync(ProfilerStop.Immediate);
                            });
                        }
                        else
                        {
                            await activeSession.StopAsync().AsTask();
                        }

                        // If we have a session, it means that the process has been stopped.
                        bool prepareForSnapshot = false;
                        // DoNotSave gives false and SaveAlways gives true; any other action gives
                        // true only when the session file has at least one snapshot header, so
                        // zero snapshots means PrepareClose is not called.
                        if (documentCloseAction != SessionCloseAction.DoNotSave)
                        {
                            prepareForSnapshot = documentCloseAction == SessionCloseAction.SaveAlways || activeSession.SessionFile.GetSnapshotHeaders().Length > 0;
                        }

                        if (prepareForSnapshot && presenter != null)
                        {
                            presenter.PrepareClose(true);
                        }

                        return true;
                    }
                    catch (Exception x)
                    {
                        logger.Error("Failed to stop session.", x);
                    }
                }

                return false;
            });
        }

        /// <summary>
        /// The increment and the insertion share one lock, so two concurrent begins get distinct
        /// ids; with lastStartContextId at 4 they receive 5 and 6.
        /// </summary>
        private int AddEntry(ProcessStarter.StartProcessContext startProcessContext, ActiveSession activeSession)
        {
            int startContextId;
            lock (this.lockObj)
            {
                startContextId = ++lastStartContextId;

                startEntries.Add(new ProcessStartInfoEntry(startContextId, startProcessContext, activeSession));
            }

            return startContextId;
        }

        /// <summary>
        /// Returns null for an unknown or already removed id; the entry is used after the lock is
        /// released, which relies on its fields being readonly.
        /// </summary>
        private ProcessStartInfoEntry GetEntry(int startContextId)
        {
            lock (this.lockObj)
            {
                return startEntries.FirstOrDefault(e => e.StartContextId == startContextId);
            }
        }


        /// <summary>
        /// Returns normally for anything that is not a ProfilerException, leaving the caller to
        /// rethrow the original exception.
        /// </summary>
        private void AssertException(Exception error)
        {
            var pfx = error as ProfilerException;
            if (pfx != null)
            {
                throw new FaultException<OutOfProcFault>(new OutOfProcFault(pfx.Message));
            }
        }

        /// <summary>
        /// Removes a specific entry.
        /// </summary>
        /// <param name="entry"></param>
        /// <returns>true if the entry was removed; false otherwise.</returns>
        bool RemoveEntry(ProcessStartInfoEntry entry)
        {
            // Removal compares references, since the entry type defines no Equals; a null or
            // already removed entry yields false.
            lock (this.lockObj)
            {
                return this.startEntries.Remove(entry);
            }
        }

        /// <summary>
        /// Immutable pairing of a start context id with its start context and the session it was
        /// begun on.
        /// </summary>
        private class ProcessStartInfoEntry
        {
            internal readonly GaltaVan.Profiler.ProcessStarter.StartProcessContext StartProcessContext;
            internal readonly int StartContextId;
            internal readonly ActiveSession ProfilerSession;

            internal ProcessStartInfoEntry(int startContextId, GaltaVan.Profiler.ProcessStarter.StartProcessContext startProcessContext, ActiveSession profilerSession)
            {
                this.StartContextId = startContextId;
                this.StartProcessContext = startProcessContext;
                this.ProfilerSession = profilerSession;
            }
        }

        /// <summary>
        /// Each presenter field set is cast to the service's FieldSet type; returns null when the
        /// window has no presenter or no field sets are available.
        /// </summary>
        public FieldSet[] GetAvailableFieldSets(OutOfProcWindowId windowId)
        {
            return this.profilerSyncCtx.Invoke<FieldSet[]>(() =>
            {
                ProfilerMainPresenter session = this.wndManager.GetWindowData(windowId) as ProfilerMainPresenter;
                var fieldSets = session?.GetAvailableFieldSets();
                if (fieldSets != null)
                {
                    return Array.ConvertAll(fieldSets, p => (FieldSet)p);
                }

                return null;
            });
        }

        /// <summary>
        /// Returns null when the presenter, its settings or the field set is missing.
        /// </summary>
        public FieldSet? GetFieldSet(OutOfProcWindowId windowId)
        {
            return this.profilerSyncCtx.Invoke<FieldSet?>(() =>
            {
                ProfilerMainPresenter session = this.wndManager.GetWindowData(windowId) as ProfilerMainPresenter;
                var fieldSet = session?.PresenterSettings?.FieldSet;

                return fieldSet.HasValue ? (FieldSet?)fieldSet.Value : null;
            });
        }

        /// <summary>
        /// BeginInvokeAlways queues the change and returns without waiting, so the caller cannot
        /// observe whether it was applied; an unknown window is silently ignored.
        /// </summary>
        public void SetFieldSet(OutOfProcWindowId windowId, FieldSet fieldSet, bool isSingleFieldSet)
        {
            profilerSyncCtx.BeginInvokeAlways(() =>
            {
                ProfilerMainPresenter session = this.wndManager.GetWindowData(windowId) as ProfilerMainPresenter;
                session?.PresenterSettings?.SetFieldSet(fieldSet, isSingleFieldSet);
            });
        }

        /// <summary>
        /// Returns null for an unknown or closing window. An active status message turns animation
        /// on; otherwise the counter summary is shown without animation.
        /// </summary>
        public Task<SessionStatus> GetSessionStatusAsync(OutOfProcWindowId windowId)
        {
            return profilerSyncCtx.InvokeAsync<SessionStatus>(() =>
            {
                ProfilerMainPresenter session = this.wndManager.GetWindowData(windowId) as ProfilerMainPresenter;
                if( session != null && !session.IsClosing)
                {
                    string statusMessage = session.ActiveStatusMessage;
                    bool wantAnimation = false;
                    // With no active status message, the text is built from a fresh profiler
                    // status, and it is null when that status is null.
                    if (String.IsNullOrEmpty(statusMessage))
                    {
                        statusMessage = this.GetProfilerStatusText(session.CreateProfilerStatus());
                    }
                    else
                    {
                        wantAnimation = true;
                    }


                    return new SessionStatus()
                    {
                        Message = statusMessage,
                        WantAnimation = wantAnimation,
                        AllowCancel = session.ActiveStatusAllowCancel
                    };
                }

                return null;
            });
        }

        /// <summary>
        /// Builds the counter summary in the profiler culture and returns null for null stats. The
        /// delta format "+#,0;-#,0" signs both directions, and zero uses the first section and
        /// shows as +0. For example, with 12345 instances, a delta of -20 and a byte delta of 512,
        /// an en-US culture gives "12,345 (-20)" and "(+512)".
        /// </summary>
        private string GetProfilerStatusText( ProfilerStatus stats )
        {
            if( stats != null )
            {
                string format;
                // Peak bytes appear only when known; otherwise the shorter format leaves the sixth
                // argument unused.
                if (stats.PeakBytesCount.HasValue)
                {
                    format = "Number of live instances: {0:N0} ({1:+#,0;-#,0}); Number of live bytes: {2:N0} ({3:+#,0;-#,0}); Instance data bytes collected: {4:N0}; Peak bytes: {5:N0}";
                }
                else
                {
                    format = "Number of live instances: {0:N0} ({1:+#,0;-#,0}); Number of live bytes: {2:N0} ({3:+#,0;-#,0}); Instance data bytes collected: {4:N0}";
                }

                return String.Format(GaltaVan.Profiler.Presenters.ProfilerCultureInfo.CurrentCulture, format,
                stats.TotalInstances, stats.DeltaInstances,
                stats.TotalBytes, stats.DeltaBytes,
                stats.InstanceDataBytesCollected,
                stats.PeakBytesCount
                );
            }

            return null;
        }

    }
}
