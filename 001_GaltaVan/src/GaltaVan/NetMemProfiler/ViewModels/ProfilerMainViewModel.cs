using System;
using System.Windows.Input;

using DevExpress.Mvvm;

using GaltaVan.Mvvm;
using GaltaVan.NetMemProfiler.Presenters;
using GaltaVan.Profiler;

namespace GaltaVan.NetMemProfiler.ViewModels
{
	/// <summary>
	/// The view model of a session window: its session, its progress, and the window's commands,
	/// which act on its presenter or set how the window shows its data.
	/// </summary>
	public class ProfilerMainViewModel : ViewModelBase
	{
		private readonly ProgressViewModel mainProgress = new ProgressViewModel();
		private GaltaVan.Profiler.ProfilerSession session;
		private bool showPercent;
		private bool showPerSec;
		private bool showConditionalFormatting;
		private bool useTotalsConditionalFormatting;
		private bool ignoreFrameworkIssues;
		private bool onlyNewIssues;

		public ProfilerMainViewModel(ProfilerMainPresenter presenter)
		{
			// A window without a session starts one for the active project, through the application.
			StartProfilerCommandData = new NewCommandData(data => presenter.Application.LaunchFromProject(presenter.Application.ActiveProject, presenter),
				data => presenter.Session == null && presenter.Application.ActiveProject != null
					&& presenter.Application.CanStartProfiling(presenter, presenter.Application.ActiveProject.StartInfo.ProfilingType));
			StopProfilerCommandData = new NewCommandData(data => A.TaskObserver.Observe(presenter.StopProfilerAsync(ProfilerStop.Normal)),
				data => presenter.Session is ActiveSession active && active.State == ActiveSessionState.Running);
			TrackPeakSnapshotCommandData = NewCheckCommand(() => (presenter.Session as ActiveSession)?.Settings.TrackPeakMemory,
				value => ((ActiveSession)presenter.Session).Settings.TrackPeakMemory = value);
			ShowPercentCommandData = NewCheckCommand(() => showPercent, value => showPercent = value);
			ShowPerSecCommandData = NewCheckCommand(() => showPerSec, value => showPerSec = value);
			ShowConditionalFormattingCommandData = NewCheckCommand(() => showConditionalFormatting, value => showConditionalFormatting = value);
			UseTotalsConditionalFormattingCommandData = NewCheckCommand(() => showConditionalFormatting ? useTotalsConditionalFormatting : (bool?)null,
				value => useTotalsConditionalFormatting = value);
			IgnoreFrameworkIssuesCommandData = NewCheckCommand(() => ignoreFrameworkIssues, value => ignoreFrameworkIssues = value);
			OnlyNewIssuesCommandData = NewCheckCommand(() => onlyNewIssues, value => onlyNewIssues = value);

			// Duplicate detection, the memory-leak view, snapshot management and cancelling an
			// analysis need the analysis model, which this program does not build: no presenter has
			// such work, so these commands never execute.
			OnlyDetectTrivialDuplicatesCommandData = new CheckCommandData(data => { }, data => false);
			AutoDetectAllDuplicatesCommandData = new CheckCommandData(data => { }, data => false);
			NoAutoDetectTrivialDuplicatesCommandData = new CheckCommandData(data => { }, data => false);
			DetectDuplicatesCommand = new DelegateCommand(() => { }, () => false);
			ShowMemLeakCommandData = new NewCommandData(data => { }, data => false);
			ManageSnapshotsCommand = new DelegateCommand(() => { }, () => false);
			CancelAnalysisCommandData = new NewCommandData(data => { }, data => false);
		}

		/// <summary>
		/// The session the presenter shows; null while there is none.
		/// </summary>
		public GaltaVan.Profiler.ProfilerSession Session
		{
			get { return session; }
			set { SetProperty(ref session, value); }
		}

		/// <summary>
		/// The progress of the presenter's running operation.
		/// </summary>
		public ProgressViewModel MainProgress
		{
			get { return mainProgress; }
		}

		public NewCommandData StartProfilerCommandData { get; }

		public NewCommandData StopProfilerCommandData { get; }

		/// <summary>
		/// Over the running session's settings (the core's SessionSettings.TrackPeakMemory).
		/// </summary>
		public CheckCommandData TrackPeakSnapshotCommandData { get; }

		public CheckCommandData ShowPercentCommandData { get; }

		public CheckCommandData ShowPerSecCommandData { get; }

		public CheckCommandData ShowConditionalFormattingCommandData { get; }

		/// <summary>
		/// Only while conditional formatting is shown.
		/// </summary>
		public CheckCommandData UseTotalsConditionalFormattingCommandData { get; }

		public CheckCommandData IgnoreFrameworkIssuesCommandData { get; }

		public CheckCommandData OnlyNewIssuesCommandData { get; }

		public CheckCommandData OnlyDetectTrivialDuplicatesCommandData { get; }

		public CheckCommandData AutoDetectAllDuplicatesCommandData { get; }

		public CheckCommandData NoAutoDetectTrivialDuplicatesCommandData { get; }

		public ICommand DetectDuplicatesCommand { get; }

		public NewCommandData ShowMemLeakCommandData { get; }

		public ICommand ManageSnapshotsCommand { get; }

		public NewCommandData CancelAnalysisCommandData { get; }

		/// <summary>
		/// A check command over a setting: checked while the setting is set, and unable to execute
		/// while the setting has no value.
		/// </summary>
		private static CheckCommandData NewCheckCommand(Func<bool?> getSetting, Action<bool> setSetting)
		{
			return new CheckCommandData(data => setSetting(getSetting() != true), data =>
			{
				bool? value = getSetting();
				data.IsChecked = value == true;
				return value.HasValue;
			});
		}
	}
}
