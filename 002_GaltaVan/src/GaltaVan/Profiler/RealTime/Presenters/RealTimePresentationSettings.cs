namespace GaltaVan.Profiler.RealTime.Presenters {
    using System;

	/// <summary>
	/// The settings that used to present the collected real-time data.
	/// </summary>
	public sealed class RealTimePresentationSettings : RealTimePresentationItem {
		private readonly AccumulationSettings accumulationSettings;
		private bool useEndTimes;

		/// <summary>
		/// Initializes a new instance of the <see cref="RealTimePresentationSettings"/> class.
		/// </summary>
		public RealTimePresentationSettings() {
			this.accumulationSettings = new AccumulationSettings();

            this.InitEventHandlers();
        }

		/// <summary>
		/// Initializes a new instance of the <see cref="RealTimePresentationSettings"/> class.
		/// </summary>
		/// <param name="data"></param>
		public RealTimePresentationSettings( GaltaVan.NetMemProfiler.Core.Serialization.RealTime.RealTimePresentationSettings data )
			:base(true)
		{
			// An instance built from saved data is always read-only, so no change handlers are
			// attached; missing accumulation settings fall back to defaults.
			this.accumulationSettings = data.AccumulationSettings != null ? new AccumulationSettings( data.AccumulationSettings ) : new AccumulationSettings();
			this.useEndTimes = data.UseEndTimes;
		}

        private RealTimePresentationSettings( RealTimePresentationSettings other, bool asReadOnly )
			:base( asReadOnly )
		{
			// The accumulation settings are cloned with the same read-only flag, so a writable
			// copy never shares a mutable child with its source.
			this.accumulationSettings = other.AccumulationSettings.Clone( asReadOnly );
			this.useEndTimes = other.useEndTimes;

            this.InitEventHandlers();
        }

        private void InitEventHandlers() {
            // Read-only instances cannot change, so only writable ones forward accumulation
            // changes as their own ItemChanged.
            if( !this.IsReadOnly ) {
                this.AccumulationSettings.ItemChanged += this.OnAccumulationSettingsChanged;
            }
        }
        private void OnAccumulationSettingsChanged( object sender, EventArgs e ) {
            this.RaiseItemChanged();
        }

		/// <summary>
		/// Gets the accumulation settings.
		/// </summary>
		public AccumulationSettings AccumulationSettings {
			get { return accumulationSettings; }
		}

		/// <summary>
		/// Gets or sets a boolean that indicates that presentations of real-time data should display end times.
		/// </summary>
		public bool UseEndTimes {
			get { return useEndTimes; }
			set {
				// Assigning the current value is a no-op, even on a read-only instance; only an
				// actual change is checked and notified.
				if( useEndTimes != value ) {
					this.CheckReadOnly();
					useEndTimes = value;
					this.RaisePropertyChanged( nameof( UseEndTimes ) );
				}
			}
		}

		/// <summary>
		/// Clone the current object.
		/// </summary>
		/// <param name="asReadOnly"></param>
		/// <returns></returns>
		public RealTimePresentationSettings Clone( bool asReadOnly ) {
			// A read-only instance never changes, so it can be shared instead of copied when a
			// read-only clone is requested.
			if( this.IsReadOnly && asReadOnly ) {
				return this;
			}

			return new RealTimePresentationSettings( this, asReadOnly );
		}

		/// <summary>
		/// Returns an indication if the two objects has the same settings.
		/// </summary>
		/// <param name="other"></param>
		/// <returns></returns>
		public bool Matches( RealTimePresentationSettings other ) {
			// A null argument never matches; otherwise both the end-time flag and the accumulation
			// settings must agree.
			return other != null &&
					this.useEndTimes == other.useEndTimes &&
					Matches(this.AccumulationSettings, other.AccumulationSettings);
		}

		/// <inheritdoc/>
		public override bool Matches( RealTimePresentationItem other ) {
			// Items of any other type, or null, never match.
			return this.Matches( other as RealTimePresentationSettings );
		}

		internal GaltaVan.NetMemProfiler.Core.Serialization.RealTime.RealTimePresentationSettings ToSerialized() {
			return new GaltaVan.NetMemProfiler.Core.Serialization.RealTime.RealTimePresentationSettings {
				AccumulationSettings = this.AccumulationSettings.ToSerialized(),
				UseEndTimes = this.useEndTimes
			};
		}
	}
}
