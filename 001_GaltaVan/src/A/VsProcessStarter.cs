/*
 * Starts, launches and attaches processes through profilerApp.VsService and records each resulting
 * StartedProcessInfo in a locked list. That list is later used to pick the launch action for
 * snapshot collection and to find the temporary files to delete when a session disconnects.
 * Asynchronous service calls are waited on synchronously, and in StartProcess and
 * BeginCollectSnapshot failures go to the exception handler after AggregateException is unwrapped.
 * AttachProcess runs through eventInvoker.SyncContext.Send and rethrows non-fatal errors on the
 * caller's thread.
 */
using GaltaVan.Diagnostics;
using GaltaVan.NetMemProfiler;
using GaltaVan.Profiler;
using GaltaVan.Profiler.VsIntegration;
using GaltaVan.NetMemProfiler.Utility;
using GaltaVan.Threading;
using App;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace A
{
    /// <summary>
    /// A process starter that uses the VS integration to launch new applications and attach
    /// to existing applications. This class is used when another GUI, e.g. the Visual 
    /// Studio integration, is controlling the profiler.
    /// </summary>
    internal class VsProcessStarter : ICustomProcessStarter
    {
        private readonly OutOfProcProfilerApplication profilerApp;
        private readonly EventInvoker eventInvoker;

        /// <summary>
        /// Every process started or attached here; access locks the list itself, and this class
        /// only ever adds entries.
        /// </summary>
        private readonly List<StartedProcessInfo> startedProcesses = new List<StartedProcessInfo>();

        private IExceptionHandler exceptionHandler;
        internal VsProcessStarter(OutOfProcProfilerApplication profilerApp, IExceptionHandler exceptionHandler, EventInvoker eventInvoker)
        {
            this.profilerApp = profilerApp;
            this.eventInvoker = eventInvoker;
            this.exceptionHandler = exceptionHandler;
        }

        private static readonly ILogger logger = LoggerManager.GetLogger("A.VsProcessStarter");

        public bool AllowDeclarativeAssertions => false;

        internal void AddStartedProcess(StartedProcessInfo proc)
        {
            lock (startedProcesses)
            {
                startedProcesses.Add(proc);
            }
        }

        #region ICustomProcessStarter Members

        private const string EvalAssemblyPrefix = "@C#-eval@";
        private const string ProfilerInstrumentationAssemblyName = "GaltaVan.NetMemProfiler.InstrumentationHelper2, Version=4.0.0.0, Culture=neutral, PublicKeyToken=2dc3dfad160eda83";

        /// <summary>
        /// With an initializer, the process is started locally and then attached; without one, the
        /// VS service launches it under the debugger. Either way the result is recorded before
        /// conversion.
        /// </summary>
        public ProcessInfo? StartProcess(ProcessStartInfo startInfo, ProcessType processType,
            ProcessInitializer processInitializer)
        {
            StartedProcessInfo? procInfo = null;
            try
            {
                if (processInitializer != null)
                {
                    // The process is started suspended, so the initializer and the debugger attach
                    // both happen before its primary thread runs; it is resumed only after both
                    // succeed.
                    var processInfo = ProcessInfo.StartProcess(startInfo, true);
                    try
                    {
                        processInitializer(processInfo);
                        procInfo = profilerApp.VsService.AttachDebugger(processInfo.ToAppProcessInfo(), processType);
                    }
                    catch
                    {
                        // A start that failed ends the suspended process instead of leaving it.
                        processInfo.Terminate();
                        throw;
                    }
                    processInfo.ResumePrimaryThread();
                }
                else
                {
                    var launchTask = profilerApp.VsService.LaunchDebuggerAsync(startInfo, processType, null, profilerApp.Preferences.AnyCPUAs32bit);
                    // .Result blocks and wraps failures in AggregateException, which the outer
                    // catch unwraps to its inner exception before passing it on.
                    procInfo = launchTask.Result;
                }

                AddStartedProcess(procInfo);
            }
            catch (AggregateException agEx)
            {
                exceptionHandler.HandleException(agEx.InnerException, UnexpectedExceptionAction.ThrowIfUserMode);
            }
            catch (Exception ex)
            {
                exceptionHandler.HandleException(ex, UnexpectedExceptionAction.ThrowIfUserMode);
            }

            // When starting fails and the handler returns instead of throwing, procInfo is still
            // null and null is passed to the converter.
            return ProcessInfoConverter.Convert(procInfo?.ProcessInfo);
        }

        /// <summary>
        /// Launches one store app package through the VS service and blocks for the result. Unlike
        /// StartProcess, failures are not routed to the exception handler, and a null result is
        /// returned without being recorded.
        /// </summary>
        public ProcessInfo? LaunchAppPackage(WinStoreApp app,
            System.Collections.Generic.IDictionary<string, string> environment, ProcessInitializer processInitializer)
        {
            if (app == null)
            {
                throw new ArgumentNullException(nameof(app));
            }

            if (processInitializer != null)
            {
                throw new NotImplementedException("processInitializer not implemented in LaunchAppPackage");
            }

            StartedProcessInfo? procInfo = null;

            var appCollection = new WinStoreAppCollection(new[] { app });
            var launchTask = profilerApp.VsService.LaunchAppPackageAsync(appCollection, environment, profilerApp.Preferences.AnyCPUAs32bit);
            procInfo = launchTask.Result;

            if (procInfo == null)
            {
                return null;
            }
            else
            {
                AddStartedProcess(procInfo);

                var concreteProcInfo = procInfo.ProcessInfo;

                return ProcessInfoConverter.Convert(concreteProcInfo);
            }
        }

        public ProcessInfo? AttachProcess(ProcessInfo procInfo, ProcessType processType)
        {
            StartedProcessInfo? startedProc = null;
            Exception? exception = null;
            // Fatal exceptions are rethrown inside the Send callback; other exceptions are
            // captured and rethrown after Send returns, on the caller's thread.
            void invoker()
            {
                try
                {
                    startedProc = profilerApp.VsService.AttachDebugger(procInfo.ToAppProcessInfo(), processType);
                    AddStartedProcess(startedProc);
                }
                catch (Exception ex)
                {
                    if (ExceptionManager.IsFatalException(ex))
                    {
                        throw;
                    }
                    else
                    {
                        exception = ex;
                    }
                }
            }

            eventInvoker.SyncContext.Send(_ => invoker(), null);

            if (exception != null)
                throw exception;

            return ProcessInfoConverter.Convert(startedProc?.ProcessInfo);
        }

        /// <summary>
        /// Process id 0 is ignored. The launch action comes from the recorded entry with that id;
        /// if there is none, the action shared by all recorded entries is used, or the default
        /// value when they differ or none are recorded.
        /// </summary>
        public void BeginCollectSnapshot(int processId)
        {
            if (processId != 0)
            {
                DbgLaunchAction? defaultAction = null;

                StartedProcessInfo? procInfo = null;
                lock (startedProcesses)
                {
                    foreach (StartedProcessInfo localInfo in startedProcesses)
                    {
                        // Example: entries with actions X, X and no match give X; entries with X
                        // then Y give default(DbgLaunchAction). The scan stops at the matching
                        // entry.
                        if (defaultAction == null)
                        {
                            defaultAction = localInfo.LaunchAction;
                        }
                        else if (defaultAction != localInfo.LaunchAction)
                        {
                            defaultAction = default(DbgLaunchAction);
                        }

                        if (localInfo.ProcessInfo != null && localInfo.ProcessInfo.Pid == processId)
                        {
                            procInfo = localInfo;

                            break;
                        }
                    }
                }

                try
                {
                    var task = profilerApp.VsService.BeginCollectSnapshotAsync(processId, procInfo == null ? defaultAction.GetValueOrDefault() : procInfo.LaunchAction);
                    // Blocks until the service call finishes; an AggregateException is unwrapped
                    // as in StartProcess.
                    task.Wait();
                }
                catch (AggregateException agEx)
                {
                    exceptionHandler.HandleException(agEx.InnerException, UnexpectedExceptionAction.ThrowIfUserMode);
                }
                catch (Exception ex)
                {
                    exceptionHandler.HandleException(ex, UnexpectedExceptionAction.ThrowIfUserMode);
                }
            }
        }

        private bool CheckPath(string path) => !string.IsNullOrEmpty(path);

        public void EndCollectSnapshot()
        {
            this.profilerApp.VsService.EndCollectSnapshot();
        }

        /// <summary>
        /// Registers the connected process and its debugger exchange entry point with the VS
        /// service when one exists. A failure is logged and ignored, and begin and end lines are
        /// logged either way.
        /// </summary>
        public void SessionConnected(ProcessInfo profiledProcess, long debuggerExchangeEntryPoint)
        {
            logger.Info(string.Format(CultureInfo.InvariantCulture, "Begin SessionConnected: {0}", profiledProcess.Id));
            try
            {
                this.profilerApp.VsService?.AddProfiledProcess(profiledProcess.Id, debuggerExchangeEntryPoint);
            }
            catch (Exception)
            {
                // We'll just have to live with not being able to change instrumentation method in this case,
                // e.g. when profiling in server mode
                logger.Info(string.Format(CultureInfo.InvariantCulture, "Error when calling AddProfiledProcess: {0}", profiledProcess.Id));
            }
            finally
            {
                logger.Info(string.Format(CultureInfo.InvariantCulture, "End SessionConnected: {0}", profiledProcess.Id));
            }
        }

        public void SessionDisconnected(ProcessInfo profiledProcess)
        {
            try
            {
                this.profilerApp.VsService?.RemoveProfiledProcess(profiledProcess.Id);
            }
            catch (Exception)
            {
                // We'll just have to live with not being able to change instrumentation method in this case,
                // e.g. when profiling in server mode
            }

            // Only the first recorded entry with this process id is used; its temporary files are
            // deleted and untracked, while the entry itself stays in the list.
            StartedProcessInfo procInfo;
            lock (startedProcesses)
            {
                procInfo = startedProcesses.Find(info => (info.ProcessInfo?.Pid == profiledProcess.Id));
            }

            if (procInfo != null && procInfo.TemporaryFiles != null)
            {
                foreach (var tmpFile in procInfo.TemporaryFiles)
                {
                    TempTracker.DeleteFileAndUntrack(tmpFile);
                }
            }
        }
        #endregion
    }
}
