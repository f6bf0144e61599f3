namespace GaltaVan.Profiler.RealTime.Presenters {
	using System;

	/// <summary>
	/// How collected real-time data is accumulated and averaged when it is presented.
	/// </summary>
	public sealed class AccumulationSettings : RealTimePresentationItem {
		private double averagingWindow;
		private double accumulationInterval;
		private double recentDataAccumulationInterval;

		public AccumulationSettings() {
		}

		/// <summary>
		/// An instance built from saved data is read-only.
		/// </summary>
		public AccumulationSettings( GaltaVan.NetMemProfiler.Core.Serialization.RealTime.Series.AccumulationSettings data )
			: base( true ) {
			this.averagingWindow = data.AveragingWindow;
			this.accumulationInterval = data.AccumulationInterval;
			this.recentDataAccumulationInterval = data.RecentDataAccumulationInterval;
		}

		private AccumulationSettings( AccumulationSettings other, bool asReadOnly )
			: base( asReadOnly ) {
			this.averagingWindow = other.averagingWindow;
			this.accumulationInterval = other.accumulationInterval;
			this.recentDataAccumulationInterval = other.recentDataAccumulationInterval;
		}

		public double AveragingWindow {
			get { return averagingWindow; }
			set { this.SetValue( ref averagingWindow, value, nameof( AveragingWindow ) ); }
		}

		public double AccumulationInterval {
			get { return accumulationInterval; }
			set { this.SetValue( ref accumulationInterval, value, nameof( AccumulationInterval ) ); }
		}

		public double RecentDataAccumulationInterval {
			get { return recentDataAccumulationInterval; }
			set { this.SetValue( ref recentDataAccumulationInterval, value, nameof( RecentDataAccumulationInterval ) ); }
		}

		/// <summary>
		/// An unchanged value returns early. Assigning the current value to a read-only instance
		/// never reaches CheckReadOnly and raises no event.
		/// </summary>
		private void SetValue( ref double field, double value, string name ) {
			if( field != value ) {
				// The check comes before the assignment, so a refused change leaves the field as
				// it was.
				this.CheckReadOnly();
				field = value;
				this.RaisePropertyChanged( name );
			}
		}

		public AccumulationSettings Clone( bool asReadOnly ) {
			// A read-only instance cannot change, so it is shared rather than copied. A writable
			// clone is always a new instance.
			if( this.IsReadOnly && asReadOnly ) {
				return this;
			}

			return new AccumulationSettings( this, asReadOnly );
		}

		/// <summary>
		/// Only the three values are compared, exactly and not within a tolerance. The read-only
		/// flag is ignored.
		/// </summary>
		public override bool Matches( RealTimePresentationItem other ) {
			var settings = other as AccumulationSettings;
			return settings != null &&
					this.averagingWindow == settings.averagingWindow &&
					this.accumulationInterval == settings.accumulationInterval &&
					this.recentDataAccumulationInterval == settings.recentDataAccumulationInterval;
		}

		/// <summary>
		/// The read-only flag is not stored. The constructor taking serialized data makes every
		/// restored instance read-only.
		/// </summary>
		internal GaltaVan.NetMemProfiler.Core.Serialization.RealTime.Series.AccumulationSettings ToSerialized() {
			return new GaltaVan.NetMemProfiler.Core.Serialization.RealTime.Series.AccumulationSettings {
				AveragingWindow = this.averagingWindow,
				AccumulationInterval = this.accumulationInterval,
				RecentDataAccumulationInterval = this.recentDataAccumulationInterval
			};
		}
	}
}
