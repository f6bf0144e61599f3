/*
 * Hosts one memory-profiling session inside a WinForms message loop, with the GUI shown or hidden
 * according to the host options. Run either starts a remote profiling provider with a remote form,
 * or has the SessionManager run a local session built by CreateSession. HostCallbacks is handed to
 * the SessionManager as its IProfilerSession, and its IsRunning starts the active session through
 * StartSession, which also shows the main form when the GUI is on. The main form's collect and
 * stop requests go to CollectSnapshot and OnStopRequested. pendingOperation is shared state that
 * lets a stop request cancel a start or collect still in flight, and the main and remote forms
 * exclude each other for the host's lifetime.
 */
namespace App
{
  using System;
  using System.Collections;
  using System.ComponentModel;
  using System.Globalization;
  using System.Windows.Forms;
  using GaltaVan.Diagnostics;
  using GaltaVan.NetMemProfiler;
  using GaltaVan.Profiler;
  using Microsoft.Win32;
  using System.Collections.Generic;
  using System.IO;
  using GaltaVan.Threading;
  using GaltaVan.Profiler.Remote.Server;
  using GaltaVan.Profiler.Memory;

  internal class ProfilerSessionHost
  {
    /// <summary>
    /// Set only by ShowMainForm; it stays null when the GUI is off or the host runs in remote mode,
    /// which is why most uses check it first.
    /// </summary>
    private EltenorCore.MainForm mainForm;
    private RemoteFormController remoteFormController;
    private readonly ISessionFileTracker sessionFileTracker;
    private EltenorCore.RemoteMainForm remoteMainForm;
    private bool showGui;
    private HostOptions options;
    private ApplicationContext applicationContext;
    private SessionManager sessionManager;
    private GaltaVan.Diagnostics.ILogger logger;
    private static readonly GaltaVan.Diagnostics.ILogger nullLogger = GaltaVan.Diagnostics.LoggerManager.NullLogger;
    private bool isRegistered;
    /// <summary>
    /// Holds the start or snapshot operation that StartSession is waiting on, and is cleared by
    /// that operation's result callback; OnStopRequested cancels it instead of stopping the
    /// session.
    /// </summary>
    private GaltaVan.Threading.AsyncOp pendingOperation;
    /// <summary>
    /// Makes the "blocked waiting" message in UpdateProgress appear in the log at most once per
    /// host.
    /// </summary>
    private bool blockedMessageLogged;

    internal ProfilerSessionHost(HostOptions hostOptions, bool registered, GaltaVan.Diagnostics.ILogger sessionLogger)
    {
      this.options = hostOptions;
      this.logger = sessionLogger;
      this.isRegistered = registered;
      // This one tracker is shared by the session manager, every session CreateSession builds, the
      // remote provider and the remote form controller.
      this.sessionFileTracker = new SessionFileTracker(null);
      this.sessionManager = new SessionManager(this.sessionFileTracker, new HostCallbacks(this), hostOptions, sessionLogger, true);
      // When the session closes, the remote form controller is disposed if remote mode created
      // one.
      this.sessionManager.SessionClosed += new EventHandler(this.OnSessionClosed);
    }

    private void OnSessionClosed(object sender, EventArgs e)
    {
      if (this.remoteFormController != null)
      {
        this.remoteFormController.Dispose();
      }
    }

    internal void Run()
    {
      // applicationContext is set by the first call, so any second Run on the same host throws
      // here.
      if (this.applicationContext != null)
      {
        throw new InvalidOperationException("Only a single remoting main class can be created");
      }
      this.applicationContext = new ApplicationContext();
      // The GUI is on by default and off when NoGui or Silent is present, but an explicit ShowGui
      // value overrides both; for example, Silent together with ShowGui=true still shows the GUI.
      this.showGui = (!this.options.HasOption(SettingKeys.NoGui) && !this.options.HasOption(SettingKeys.Silent));
      if (this.options.HasOption(SettingKeys.ShowGui))
      {
        this.showGui = (bool)this.options.GetOption(SettingKeys.ShowGui);
      }
      if (this.options.HasOption(SettingKeys.RemoteMode))
      {
        // If Create returns null, no message loop runs and the session is closed straight away.
        RemoteProfilingProvider remoteProvider = RemoteProfilingProvider.Create(this.options, this.sessionFileTracker);
        if (remoteProvider != null)
        {
          remoteProvider.Start();
          if (this.showGui)
          {
            this.ShowRemoteForm();
          }
          // Blocks until the context's main form closes or Application.Exit is called
          // (HostCallbacks.Reset does this); the provider is stopped only after the loop ends.
          Application.Run(this.applicationContext);
          remoteProvider.Stop();
        }
        this.sessionManager.CloseSession();
      }
      else if (this.sessionManager.RunSession(new CreateSessionDelegate(this.CreateSession), new SessionSettings(), new DataCollectionRuleCollection(true)))
      {
        // Reached only when RunSession, given CreateSession as its factory, returns true.
        SessionFileHeader sessionFile = this.sessionManager.ActiveSession.SessionFile;
        // Keeps the form's snapshot list current while the loop runs; the handler is removed after
        // the loop so the session file no longer refers to this host.
        sessionFile.SnapshotsChanged += new EventHandler(this.OnSnapshotsChanged);
        if (this.showGui)
        {
          this.UpdateSnapshotNames();
        }
        Application.Run(this.applicationContext);
        sessionFile.SnapshotsChanged -= new EventHandler(this.OnSnapshotsChanged);
        this.sessionManager.CloseSession();
      }
      // The session manager is disposed on every path out of Run, including when no loop ran.
      this.sessionManager.Dispose();
    }

    private ActiveSession CreateSession(ProfilerProject project, GaltaVan.Profiler.ProfileProcessStartInfo startInfo, SessionSettings settings, DataCollectionRuleCollection collectionRules)
    {
      // Defaults are filled in only when there is no project; with a project, settings must be
      // non-null because LoadSymbols is read from it below.
      if (project == null)
      {
        if (settings == null)
        {
          settings = new SessionSettings();
        }
        if (collectionRules == null)
        {
          collectionRules = new DataCollectionRuleCollection(true);
        }
      }
      ISessionContext context = new SessionContext();
      // The modify lock is created with ThrowException behaviour, and the session is built and
      // initialized while holding it; the lock is released when the using block exits on return.
      SessionModifyLock sessionLock = new SessionModifyLock(GaltaVan.Threading.ConcurrencyBehaviour.ThrowException, this.sessionManager.TaskContext.EventInvoker);
      using (GaltaVan.Threading.AcquiredModifyLock modifyLock = sessionLock.AcquireModifyLock())
      {
        LocalActiveSession session = new LocalActiveSession(sessionLock, context, false, true, SessionFlags.Default, this.sessionFileTracker);
        session.SessionLogger = this.logger;
        // A single start info is wrapped in a one-element array, or null is passed; symbols are
        // loaded unless the setting is SymbolLoad.Never.
        session.Initialize(project, settings, null, collectionRules, startInfo != null ? new GaltaVan.Profiler.ProfileProcessStartInfo[] {
          startInfo
        } : null, (settings.LoadSymbols != GaltaVan.Profiler.SymbolLoad.Never));
        return session;
      }
    }

    private void OnSessionStateChanged(object sender, SessionStateEventArgs e)
    {
      ActiveSessionState state = ((ActiveSession)sender).State;
    }

    private void OnSnapshotsChanged(object sender, EventArgs e)
    {
      this.UpdateSnapshotNames();
    }

    /// <summary>
    /// Pushes the snapshot names to the main form in the order GetSnapshotHeaders returns them; it
    /// does nothing without a main form, an active session or a session file.
    /// </summary>
    private void UpdateSnapshotNames()
    {
      if (this.mainForm != null)
      {
        if (this.sessionManager.ActiveSession != null)
        {
          SessionFileHeader sessionFile = this.sessionManager.ActiveSession.SessionFile;
          if (sessionFile != null)
          {
            string[] snapshotNames = Array.ConvertAll<SnapshotHeader, string>(sessionFile.GetSnapshotHeaders(), delegate(SnapshotHeader header)
            {
              return header.Name;
            });
            this.mainForm.SetSnapshotNames(snapshotNames);
          }
        }
      }
    }

    /// <summary>
    /// Fails once the main form exists; otherwise the remote form and its controller are created
    /// only on the first call. Making the form the context's main form lets closing it end
    /// Application.Run.
    /// </summary>
    private void ShowRemoteForm()
    {
      if (this.mainForm != null)
      {
        throw new InvalidOperationException("Cannot switch to remoting mode after being started in main mode");
      }
      if (this.remoteMainForm == null)
      {
        this.remoteMainForm = new EltenorCore.RemoteMainForm();
        this.remoteMainForm.ShowRegistrationMessage = !this.isRegistered;
        this.remoteFormController = new RemoteFormController(this.remoteMainForm, this.sessionFileTracker, this.sessionManager);
      }
      if (this.applicationContext != null)
      {
        this.applicationContext.MainForm = this.remoteMainForm;
        this.remoteMainForm.Show();
      }
    }

    /// <summary>
    /// The mirror of ShowRemoteForm: it fails after remote mode has started, and the collect and
    /// stop handlers are wired only when the form is first created, so they are never attached
    /// twice.
    /// </summary>
    private void ShowMainForm()
    {
      if (this.remoteMainForm != null)
      {
        throw new InvalidOperationException("Cannot switch back to main mode after being started in remoting mode");
      }
      if (this.mainForm == null)
      {
        this.mainForm = new EltenorCore.MainForm();
        this.mainForm.CollectRequested += new System.EventHandler(this.OnCollectRequested);
        this.mainForm.CollectGen0Requested += new System.EventHandler(this.OnCollectGen0Requested);
        this.mainForm.StopRequested += new CancelEventHandler(this.OnStopRequested);
      }
      if (this.applicationContext != null)
      {
        this.applicationContext.MainForm = this.mainForm;
        this.mainForm.Show();
      }
    }

    /// <summary>
    /// A stop request made while a start or collect is pending only cancels that operation and
    /// returns; otherwise it stops the session only when it is running and not busy.
    /// </summary>
    private void OnStopRequested(object sender, CancelEventArgs e)
    {
      ActiveSession session = this.sessionManager.ActiveSession;
      if (session != null)
      {
        if (this.pendingOperation != null)
        {
          this.pendingOperation.Cancel();
          return;
        }
        if (session.State == ActiveSessionState.Running)
        {
          if (!session.IsBusy)
          {
            using (ProfilerAsyncTask task = this.sessionManager.TaskContext.BeginTask())
            {
              // A peak snapshot is collected on stop unless the session's end action is to discard
              // the session.
              session.CollectPeakOnStop = !(session.Settings.SessionEndAction == SessionEndAction.DiscardSession);
              AsyncOp stopOperation = session.StopAsync();
              // Waits for the stop to finish, and any failure is reported as a message through
              // ErrorAction.ShowMessage.
              task.WaitForFinished(stopOperation, ErrorAction.ShowMessage);
            }
          }
        }
      }
    }

    private void OnCollectRequested(object sender, EventArgs e)
    {
      this.CollectSnapshot(SnapshotCollection.FullGC);
    }

    private void OnCollectGen0Requested(object sender, EventArgs e)
    {
      this.CollectSnapshot(SnapshotCollection.Gen0GC);
    }

    /// <summary>
    /// Does nothing unless the session is running; the main form's two commands differ only in
    /// passing FullGC or Gen0GC.
    /// </summary>
    private void CollectSnapshot(SnapshotCollection collection)
    {
      ActiveSession session = this.sessionManager.ActiveSession;
      if (session != null)
      {
        if (session.State == ActiveSessionState.Running)
        {
          using (ProfilerAsyncTask task = this.sessionManager.TaskContext.BeginTask())
          {
            AsyncOp<int> collectOperation = session.CollectSnapshotAsync(collection);
            task.WaitForFinished(collectOperation, ErrorAction.ShowMessage);
          }
        }
      }
    }

    public int ProcessId
    {
      get
      {
        return this.sessionManager.ProcessId;
      }
    }

    public int ProcessPort
    {
      get
      {
        return this.sessionManager.ProcessPort;
      }
    }

    /// <summary>
    /// Adapts SessionManager requests to this host: log messages go to the host's logger, and the
    /// session start and the application exit go through the host and Application.
    /// </summary>
    private class HostCallbacks : IProfilerSession
    {
      private ProfilerSessionHost host;

      internal HostCallbacks(ProfilerSessionHost owner)
      {
        this.host = owner;
      }

      public void SaveLog(string message)
      {
        this.host.logger.Info(message);
      }

      /// <summary>
      /// Writes the message at error level, whereas SaveLog uses info level.
      /// </summary>
      public void SaveLogAs(string message)
      {
        this.host.logger.Error(message);
      }

      public SnapShotSaveSelection[] ChooseSnapshotsToSave(ActiveSession session, SnapshotHeader[] headers)
      {
        return Array.ConvertAll<SnapshotHeader, SnapShotSaveSelection>(headers, delegate(SnapshotHeader header)
        {
          // Every snapshot is selected for saving under its own name, and instance data is
          // included according to the session settings.
          return new SnapShotSaveSelection(header, header.Name, session.Settings.IncludeInstanceData);
        });
      }

      /// <summary>
      /// Shows a save dialog owned by the main form and returns the chosen path, or null if the
      /// user cancels; the extension defaults to .xmlz.
      /// </summary>
      public string GetStatusText()
      {
        using (System.Windows.Forms.SaveFileDialog saveDialog = new System.Windows.Forms.SaveFileDialog())
        {
          saveDialog.Title = "Export session as XML";
          saveDialog.Filter = "Zipped XML files (*.xmlz)|*.xmlz|XML Files (*.xml)|*.xml";
          saveDialog.AddExtension = true;
          saveDialog.DefaultExt = ".xmlz";
          if (saveDialog.ShowDialog(this.host.mainForm) == System.Windows.Forms.DialogResult.OK)
          {
            return saveDialog.FileName;
          }
          else
          {
            return null;
          }
        }
      }

      /// <summary>
      /// Ends the message loop in Run, so Run goes on to close the session and dispose the manager.
      /// </summary>
      public void Reset()
      {
        Application.Exit();
      }

      public bool TryAttach(string processName)
      {
        return true;
      }

      public SnapshotOptions CollectLeaks(ProfiledProcess process, GaltaVan.Profiler.Memory.MemoryLeak[] leaks)
      {
        // Asks for a full snapshot whatever leaks are passed in.
        return new SnapshotOptions {CollectFullSnapshot = true};
      }

      public void Pause()
      {
      }

      /// <summary>
      /// Starts the active session through StartSession and returns its result, which is true when
      /// the start operation produced a result.
      /// </summary>
      public bool IsRunning()
      {
        ActiveSession session = this.host.sessionManager.ActiveSession;
        return this.host.StartSession(session);
      }

      /// <summary>
      /// Logs the message as an error, followed by a fixed notice that profiling must exit.
      /// </summary>
      public void SetTitle(string message)
      {
        this.host.logger.Error(message);
        this.host.logger.Info("Profiling can't continue and have to exit.");
      }

      public GaltaVan.NetMemProfiler.IAsyncOpWaiter AsyncWaiter
      {
        get
        {
          return new GuiAsyncOpWaiter(this.host);
        }
      }
    }

    /// <summary>
    /// Adds main-form progress display around the console waiter's wait.
    /// </summary>
    private class GuiAsyncOpWaiter : ConsoleAsyncOpWaiter
    {
      private ProfilerSessionHost host;
      internal GuiAsyncOpWaiter(ProfilerSessionHost owner) : base(owner.logger)
      {
        this.host = owner;
      }
      public override void WaitForOperations(System.Collections.Generic.IEnumerable<GaltaVan.Threading.AsyncOp> operations, WaitBehavior cancelBehavior, System.TimeSpan timeOut, System.Threading.ManualResetEvent continueEvent)
      {
        GaltaVan.Threading.AsyncOp[] operationArray = CollectionConverter.ToArray<GaltaVan.Threading.AsyncOp>(operations);
        // Only a single operation is handled; any other count, including zero, throws.
        if (operationArray.Length != 1)
        {
          throw new NotImplementedException();
        }
        // The form's controls are disabled and the progress panel is shown. The progress handler
        // is attached only when a form exists, which is why UpdateProgress can use mainForm
        // without checking it.
        if (this.host.mainForm != null)
        {
          this.host.mainForm.ControlsEnabled = false;
          this.host.mainForm.ProgressWorkText = "";
          this.host.mainForm.ProgressStepText = "";
          this.host.mainForm.ProgressVisible = true;
          operationArray[0].ProgressChanged += new GaltaVan.Threading.OpProgressChangedEventHandler(this.OnProgressChanged);
        }
        // Registered before the base wait, so the controls are re-enabled and the panel hidden
        // when the result arrives.
        operationArray[0].GetResult(delegate(GaltaVan.Threading.AsyncResult result)
        {
          if (this.host.mainForm != null)
          {
            this.host.mainForm.ProgressVisible = false;
            this.host.mainForm.ControlsEnabled = true;
          }
        });
        base.WaitForOperations(operations, cancelBehavior, timeOut, continueEvent);
      }

      private void OnProgressChanged(object sender, OpProgressChangedEventArgs e)
      {
        this.host.UpdateProgress(e.Progress);
      }
    }

    /// <summary>
    /// For example, progress "Loading" with child "Reading heap" gives work text "Current
    /// Operation: Loading" and step text "Reading heap"; without a child, the step text is cleared.
    /// </summary>
    private void UpdateProgress(GaltaVan.Threading.OpProgress progress)
    {
      this.mainForm.ProgressWorkText = string.Format(CultureInfo.CurrentCulture, "Current Operation: {0}", progress.Message);
      this.mainForm.ProgressStepText = (progress.ChildProgress != null) ? progress.ChildProgress.Message : string.Empty;
      ActiveSession session = this.sessionManager.ActiveSession;
      bool showRegistration = false;
      // The registration message shows only while the session is Starting and the host is
      // unregistered, and it is hidden on every other update.
      if (session != null && session.State == ActiveSessionState.Starting)
      {
        showRegistration = !this.isRegistered;
        if (showRegistration && ! this.blockedMessageLogged)
        {
          this.logger.Info("Profiled process is blocked waiting for profiler to start (or attach).");
          this.blockedMessageLogged = true;
        }
      }
      this.mainForm.ShowRegistrationMessage = showRegistration;
    }

    /// <summary>
    /// The file target is always configured; the colored console and plain console targets are
    /// added only when requested.
    /// </summary>
    public static void ConfigureLogging(bool useColoredConsole, bool useConsole, string logDirectory)
    {
      LoggerManager.Init();
      var config = new NLog.Config.LoggingConfiguration();
      var fileTarget = new NLog.Targets.FileTarget();
      config.AddTarget("file", fileTarget);
      var coloredConsoleTarget = (NLog.Targets.ColoredConsoleTarget)null;
      if (useColoredConsole)
      {
        coloredConsoleTarget = new NLog.Targets.ColoredConsoleTarget();
        config.AddTarget("coloredConsole", coloredConsoleTarget);
      }
      var consoleTarget = (NLog.Targets.TargetWithLayout)null;
      if (useConsole)
      {
        consoleTarget = new NLog.Targets.ConsoleTarget();
        config.AddTarget("console", consoleTarget);
      }
      else
      {
        // With console output off, a NullTarget is created but never added to the configuration or
        // given a rule.
        consoleTarget = new NLog.Targets.NullTarget();
      }
      // A null or empty directory gives a per-run file in the temp directory's logs folder with a
      // UTC timestamp in its name; otherwise the file is a fixed nmpcore.log in the given
      // directory.
      if (logDirectory == null || logDirectory.Length == 0)
      {
        fileTarget.FileName = "${tempdir}/logs/nmpcore-${date:cached=true:universalTime=true:format=yyyy-MM-dd_HH_mm_ss_fff}.log";
      }
      else
      {
        fileTarget.FileName = Path.Combine(logDirectory, "nmpcore.log");
      }
      // Combined with the fixed name, this means each run replaces the previous log when a
      // directory is given.
      fileTarget.DeleteOldFileOnStartup = true;
      fileTarget.Layout = "${longdate:universalTime=true} [${level}] [${logger}]: ${message:exceptionSeparator=<br/>:withException=true}";
      if (useColoredConsole)
      {
        coloredConsoleTarget.Layout = "${message:exceptionSeparator=<br/>:withException=true}";
      }
      if (useConsole)
      {
        consoleTarget.Layout = "${message:exceptionSeparator=<br/>:withException=true}";
      }

      if (useColoredConsole)
      {
        // Every rule sends all loggers at Info level and above to its target.
        var coloredConsoleRule = new NLog.Config.LoggingRule("*", NLog.LogLevel.Info, coloredConsoleTarget);
        config.LoggingRules.Add(coloredConsoleRule);
      }
      if (useConsole)
      {
        var consoleRule = new NLog.Config.LoggingRule("*", NLog.LogLevel.Info, consoleTarget);
        config.LoggingRules.Add(consoleRule);
      }
      var fileRule = new NLog.Config.LoggingRule("*", NLog.LogLevel.Info, fileTarget);
      config.LoggingRules.Add(fileRule);
      // The configuration takes effect only when it is assigned here, after all targets and rules
      // are set up.
      NLog.LogManager.Configuration = config;
    }

    internal bool StartSession(ActiveSession session)
    {
      // The handler is attached on each call, so calling this twice for one session subscribes it
      // twice.
      session.StateChanged += new SessionStateEventHandler(this.OnSessionStateChanged);
      if (this.showGui)
      {
        this.ShowMainForm();
        this.mainForm.Text = session.DisplayName + " - Memory Profiler";
        this.UpdateSnapshotNames();
      }
      AsyncOp startOperation;
      using (ProfilerAsyncTask task = this.sessionManager.TaskContext.BeginTask())
      {
        // A timeout of -1 milliseconds is passed, meaning the start has no time limit.
        startOperation = session.StartAsync(System.TimeSpan.FromMilliseconds(-1));
        // Stored before waiting so that a stop request during startup cancels the start; the
        // result callback clears it again.
        pendingOperation = startOperation;
        startOperation.GetResult(delegate(GaltaVan.Threading.AsyncResult result)
        {
          pendingOperation = null;
        });
        task.WaitForFinished(startOperation, ErrorAction.ShowMessage);
      }
      // Without a result the start did not complete, and false is returned.
      if (startOperation.HasResult)
      {
        if (session.State == ActiveSessionState.Running)
        {
          // A memory dump import is handled in one pass: a single full snapshot is collected, then
          // the session is stopped.
          if (session.StartInfo.ProfilingType == ProfilingType.MemoryDumpImport)
          {
            using (ProfilerAsyncTask task = this.sessionManager.TaskContext.BeginTask())
            {
              AsyncOp<int> collectOperation = session.CollectSnapshotAsync(SnapshotCollection.FullGC);
              pendingOperation = collectOperation;
              collectOperation.GetResult(delegate(GaltaVan.Threading.AsyncResult result)
              {
                pendingOperation = null;
              });
              task.WaitForFinished(collectOperation, ErrorAction.ShowMessage);
            }
            // The stop is not stored in pendingOperation, so a stop request during it is not
            // turned into a cancel.
            using (ProfilerAsyncTask stopTask = this.sessionManager.TaskContext.BeginTask())
            {
              AsyncOp stopOperation = session.StopAsync();
              stopTask.WaitForFinished(stopOperation, ErrorAction.ShowMessage);
            }
          }
        }
        return true;
      }
      return false;
    }
  }
}
