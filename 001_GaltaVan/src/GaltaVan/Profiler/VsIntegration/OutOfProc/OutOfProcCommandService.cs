using System;
using System.ServiceModel;
using System.ComponentModel.Design;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GaltaVan.Diagnostics;
using GaltaVan.Mvvm;
using GaltaVan.Services;
using GaltaVan.Threading;
using Task = System.Threading.Tasks.Task;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// Implements the out-of-proc command service.
    /// </summary>
    /// <remarks>This class is marked with ServiceBehavior so that multiple concurrent calls are allowed. reentrantSyncContext is used to ensure that all calls to ICommandService are done through the main thread of the out-of-proc deployment.</remarks>
    [ServiceBehavior( UseSynchronizationContext = false,
                      IncludeExceptionDetailInFaults = true,
                      ConcurrencyMode = ConcurrencyMode.Multiple,
                      InstanceContextMode = InstanceContextMode.PerSession )]
    public class OutOfProcCommandService : IOutOfProcCommandService
    {
        private readonly IProfilerOutOfProcVsContext context;
        private readonly EltenorOutOfProcWindowHost.IOutOfProcWindowManager windowDeployment;
        /// <summary>
        /// Number of commands scheduled by ExecuteCommand that have not yet finished. Calls may run
        /// concurrently on several threads, so it is changed only through Interlocked and read
        /// through Volatile.
        /// </summary>
        private int asyncOperationInProgress;
        /// <summary>
        /// Set when a UI-thread update attempt failed and a host refresh is queued. While it is
        /// set, UpdateCommand returns Unknown without trying the UI thread again.
        /// </summary>
        private bool updateUIInProgress;

        private IReentrantSyncContext syncContext;

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public OutOfProcCommandService()
            : this( (IProfilerOutOfProcVsContext)A.OutOfProcApp.Instance )
        {
        }


        internal OutOfProcCommandService(IProfilerOutOfProcVsContext context)
        {
            this.context = context;
            // Read once per instance. With a per-session instance, later changes to the context
            // are not seen by an open session.
            this.windowDeployment = this.context.WindowDeployment;
            this.syncContext = this.context.SyncContext;
        }

        /// <summary>
        /// Executes the command, but without returning any value.
        /// </summary>
        public void ExecuteOneWayCommand( OutOfProcWindowId windowId, Guid cmdSetId, int cmdId )
        {
            // The result is dropped, so a one-way caller is never told that a disabled or unknown
            // command was ignored.
            this.ExecuteCommand( windowId, cmdSetId, cmdId );
        }


        /// <summary>
        /// Executes the command.
        /// </summary>
        /// <returns>A value indicating whether the out-of-proc command could be executed. Note that this doesn't actually say anything about 
        /// the actual command execution, just that the command execution could be started.</returns>
        public bool ExecuteCommand( OutOfProcWindowId windowId, Guid cmdSetId, int cmdId )
        {
            OutOfProcCommandHandler cmdService;
            // An empty id selects the default handler. An id that FindById does not resolve leaves
            // the handler null, so the command is refused.
            if (windowId != OutOfProcWindowId.Empty)
            {
                var windowData = this.windowDeployment.FindWindow(windowId);
                cmdService = windowData?.CommandHandler;
            } else
            {
                cmdService = this.context.DefaultCommandHandler;
            }

            var cmdID = new CommandID( cmdSetId, cmdId );
            // No handler or a disabled command returns false without scheduling anything.
            if (cmdService != null &&
                cmdService.IsCommandEnabled( cmdID ))
            {
                // Execute asynchronously to avoid blocking VsPackage.
                // Note that this may return to the client process and start executing new calls while the command processing is
                // still ongoing, but at least we've configured reentrantSyncContext to allow this.
                this.MarkAsyncOperationInProgress();

                // Using a lambda to call an async method; the lambda is required since BeginInvokeIfRequired doesn't know that the call is asynchronous.
                this.syncContext.BeginInvokeIfRequired(async () => {
                                                           try
                                                           {
                                                               // Nothing awaits this lambda, so failures have to be
                                                               // reported here instead of reaching the host.
                                                               await cmdService.ExecuteCommandAsync( cmdID );
                                                           }
                                                           catch (Exception ex)
                                                           {
                                                               ExceptionManager.UnexpectedException(ex);
                                                           }
                                                           finally
                                                           {
                                                               // Decrementing in finally keeps the counter balanced
                                                               // when the command throws. It was incremented before
                                                               // scheduling, so HasActiveAsyncOperations is already
                                                               // true when the call returns.
                                                               this.MarkAsyncOperationDone();
                                                           }
                                                       } );
                // True only means the command was scheduled; it may still be running or fail
                // later.
                return true;
            }

            return false;
        }

        internal bool HasActiveAsyncOperations => Volatile.Read(ref this.asyncOperationInProgress) > 0;

        internal void MarkAsyncOperationInProgress()
        {
            Interlocked.Increment(ref this.asyncOperationInProgress);
        }

        internal void MarkAsyncOperationDone()
        {
            Interlocked.Decrement(ref this.asyncOperationInProgress);
        }

        /// <summary>
        /// Gets a command updated result.
        /// </summary>
        /// <returns>The result for the command update request.</returns>
        public UpdateCommandResult UpdateCommand( OutOfProcWindowId windowId, Guid cmdSetId, int cmdId, out RemoteCommandData remoteCmdData )
        {
            OutOfProcCommandHandler cmdService;
            if (windowId != OutOfProcWindowId.Empty)
            {
                var windowData = this.windowDeployment.FindWindow(windowId);
                cmdService = windowData?.CommandHandler;
            } else
            {
                cmdService = this.context.DefaultCommandHandler;
            }


            // None is returned with null data when there is no handler or the command is disabled.
            var result = UpdateCommandResult.None;
            // The out parameter must be set on every path; it stays null unless the UI-thread call
            // succeeds.
            remoteCmdData = null;
            if (cmdService != null)
            {
                var cmdID = new CommandID( cmdSetId, cmdId );

                if (cmdService.IsCommandEnabled( cmdID ))
                {
                    if (!Volatile.Read( ref this.updateUIInProgress ))
                    {
                        RemoteCommandData newRemoteCmdData = null;

                        // Use TryInvokeNonBlocking to avoid deadlock if TryGetNewCommandData calls methods (showing combobox data) 
                        // on main thread main and they are calling the out-of-proc service.
                        bool success = this.syncContext.TryInvokeNonBlocking( () => {
                                                                                  NewCommandData newCmdData;
                                                                                  bool? available = cmdService.TryGetNewCommandData( cmdID, out newCmdData );
                                                                                  // A null answer leaves the result at None.
                                                                                  if (available != null)
                                                                                  {
                                                                                      result = available.Value ? UpdateCommandResult.Available : UpdateCommandResult.Disabled;
                                                                                  }

                                                                                  if (newCmdData != null)
                                                                                  {
                                                                                      // IsEnabled is taken from the result. So when
                                                                                      // availability was null but data came back, the
                                                                                      // command is reported as not enabled.
                                                                                      newRemoteCmdData =
                                                                                          new RemoteCommandData
                                                                                              {
                                                                                                  IsEnabled =
                                                                                                  result ==
                                                                                                  UpdateCommandResult
                                                                                                  .Available,
                                                                                                  Text = newCmdData.Text,
                                                                                                  IsVisible =
                                                                                                  newCmdData.Visible
                                                                                              };
                                                                                      var checkCommandData = newCmdData as CheckCommandData;
                                                                                      if (checkCommandData != null)
                                                                                      {
                                                                                          // IsChecked is only filled in for check commands and
                                                                                          // keeps its default otherwise.
                                                                                          newRemoteCmdData.IsChecked = checkCommandData.IsChecked;
                                                                                      }
                                                                                  }
                                                                              } );
                        if (success)
                        {
                            remoteCmdData = newRemoteCmdData;
                        } else
                        {
                            // We couldn't get the UI thread to do the TryUpdateCommandData call. 
                            // This may mean that the UI thread is locked up (for example running some long running and blocking operation), 
                            // or that the UI thread is itself waiting for some action that requires this thread. 
                            // We need to ensure that this doesn't cause the call to throw a thread synchronization timeout exception, so we'll 
                            // return the Unknown status.
                            Volatile.Write( ref this.updateUIInProgress, true );
                            // Queues a host refresh, so the host asks again once the UI thread is
                            // free. Until that refresh starts, every query gets Unknown instead of
                            // another attempt.
                            this.syncContext.BeginInvokeNonBlocking( this.RepeatUpdateCommandsAsync );
                            result = UpdateCommandResult.Unknown;
                        }
                    } else
                    {
                        // A background TryUpdateCommandData is already in progress, so just return unknown status
                        result = UpdateCommandResult.Unknown;
                    }
                }
            }

            return result;
        }

        private void RepeatUpdateCommandsAsync()
        {
            // Cleared before UpdateUI, so the queries that the refresh triggers get a real
            // attempt. It is cleared even when there is no host.
            Volatile.Write( ref this.updateUIInProgress, false );
            var host = this.context.VisualStudioService;
            try
            {
                if (host != null)
                {
                    host.UpdateUI();
                }
            }
            catch (Exception)
            {
                // The UI update is only a refresh request, so failures are ignored.
            }
        }
    }
}
