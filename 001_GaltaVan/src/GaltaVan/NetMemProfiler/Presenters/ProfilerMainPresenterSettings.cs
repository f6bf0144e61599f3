using System;

using GaltaVan.Profiler.VsIntegration.OutOfProc;

namespace GaltaVan.NetMemProfiler.Presenters
{
	/// <summary>
	/// The view settings of one session window: the field set its lists show.
	/// </summary>
	public class ProfilerMainPresenterSettings
	{
		private readonly ProfilerMainPresenter presenter;
		private FieldSet? fieldSet;

		public ProfilerMainPresenterSettings(ProfilerMainPresenter presenter)
		{
			this.presenter = presenter;
		}

		/// <summary>
		/// The field set shown; null while none has been chosen.
		/// </summary>
		public FieldSet? FieldSet
		{
			get { return fieldSet; }
		}

		/// <summary>
		/// Chooses the field set shown; one the presenter does not offer is ignored.
		/// </summary>
		public void SetFieldSet(FieldSet fieldSet, bool isSingleFieldSet)
		{
			if (Array.IndexOf(presenter.GetAvailableFieldSets(), fieldSet) >= 0)
				this.fieldSet = fieldSet;
		}
	}
}
