/*
 * Holds the display options for a real-time graph: whether a recent-data graph is shown, how long
 * its window is, how big it is, how the axis scales and whether a time marker shows. Every setter
 * calls CheckReadOnly from the base class, so a read-only instance can only be filled through a
 * constructor. Each actual change raises PropertyChanged and ItemChanged. Instances convert to and
 * from a serializable twin type, and that conversion repairs non-positive or zero values on load.
 * Matches and Clone let callers compare settings by value and get copies that are writable or
 * read-only.
 */
namespace GaltaVan.Profiler.RealTime.Presenters
{
    public sealed class RealTimeGraphSettings : RealTimePresentationItem
    {
        private bool showRecentDataGraph;
        private double recentDataLength;
        private bool useSeparateRecentDataAxis;
        private bool includeZero;
        private bool timeMarkerVisible;
        private AxisAutoscale autoscale;
        private double recentGraphRelativeSize;

        /// <summary>
        /// Sets the defaults used by the public constructor: a 60.0 recent-data window, a recent
        /// graph at 0.3 relative size, MinMax autoscaling, and zero included on the axis.
        /// </summary>
        internal RealTimeGraphSettings(bool isReadOnly)
            : base(isReadOnly)
        {
            this.showRecentDataGraph = true;
            this.recentDataLength = 60.0;
            this.useSeparateRecentDataAxis = false;
            this.includeZero = true;
            this.recentGraphRelativeSize = 0.3;
            this.autoscale = AxisAutoscale.MinMax;
            this.timeMarkerVisible = true;
        }

        /// <summary>
        /// Produces a writable instance with the defaults above.
        /// </summary>
        public RealTimeGraphSettings()
            : this(false)
        {
        }

        /// <summary>
        /// Copies the field values of another instance into a new one whose read-only state is
        /// given by the caller. Clone uses this when it needs a separate object.
        /// </summary>
        internal RealTimeGraphSettings(RealTimeGraphSettings settings, bool isReadOnly)
            : base(isReadOnly)
        {
            this.showRecentDataGraph = settings.showRecentDataGraph;
            this.recentDataLength = settings.recentDataLength;
            this.includeZero = settings.includeZero;
            this.useSeparateRecentDataAxis = settings.useSeparateRecentDataAxis;
            this.includeZero = settings.includeZero;
            this.recentGraphRelativeSize = settings.recentGraphRelativeSize;
            this.autoscale = settings.autoscale;
            this.timeMarkerVisible = settings.timeMarkerVisible;
        }

        /// <summary>
        /// Builds a read-only instance from the serializable form. It then replaces values that
        /// would be meaningless: a non-positive window or relative size, or an autoscale of numeric
        /// zero. For example, a stored RecentDataLength of 0 or -5 comes back as 60.0.
        /// </summary>
        internal RealTimeGraphSettings(GaltaVan.NetMemProfiler.Core.Serialization.RealTime.RealTimeGraphSettings settings)
            : base(true)
        {
            this.showRecentDataGraph = settings.ShowRecentDataGraph;
            this.includeZero = settings.IncludeZero;
            this.recentDataLength = settings.RecentDataLength;
            this.useSeparateRecentDataAxis = settings.UseSeparateRecentDataAxis;
            // The enums are converted by numeric value, so each stored number maps to the member
            // with the same number here.
            this.autoscale = (AxisAutoscale)settings.Autoscale;
            this.recentGraphRelativeSize = settings.RecentGraphRelativeSize;
            this.timeMarkerVisible = settings.TimeMarkerVisible;

            if (this.recentDataLength <= 0.0)
            {
                this.recentDataLength = 60.0;
            }
            if (this.recentGraphRelativeSize <= 0.0)
            {
                this.recentGraphRelativeSize = 0.3;
            }

            if (this.autoscale == 0)
            {
                this.autoscale = AxisAutoscale.MinMax;
            }
        }

        /// <summary>
        /// The value is compared before CheckReadOnly runs. Assigning the current value to a
        /// read-only instance therefore does not throw and raises no events. Every other setter
        /// follows the same pattern.
        /// </summary>
        public bool ShowRecentDataGraph
        {
            get
            {
                return this.showRecentDataGraph;
            }
            set
            {
                if (this.showRecentDataGraph != value)
                {
                    this.CheckReadOnly();

                    this.showRecentDataGraph = value;
                    this.RaisePropertyChanged("ShowRecentDataGraph");
                }
            }
        }

        public bool TimeMarkerVisible
        {
            get
            {
                return this.timeMarkerVisible;
            }
            set
            {
                if (this.timeMarkerVisible != value)
                {
                    this.CheckReadOnly();

                    this.timeMarkerVisible = value;
                    this.RaisePropertyChanged("TimeMarkerVisible");
                }
            }
        }

        public double RecentGraphRelativeSize
        {
            get
            {
                return this.recentGraphRelativeSize;
            }
            set
            {
                // This is an exact double comparison, so any different value counts as a change,
                // however small.
                if (this.recentGraphRelativeSize != value)
                {
                    this.CheckReadOnly();

                    this.recentGraphRelativeSize = value;
                    this.RaisePropertyChanged("RecentGraphRelativeSize");
                }
            }
        }

        public double RecentDataLength
        {
            get
            {
                return this.recentDataLength;
            }
            set
            {
                if (this.recentDataLength != value)
                {
                    this.CheckReadOnly();

                    this.recentDataLength = value;
                    this.RaisePropertyChanged("RecentDataLength");
                }
            }
        }

        public bool UseSeparateRecentDataAxis
        {
            get
            {
                return this.useSeparateRecentDataAxis;
            }
            set
            {
                if (this.useSeparateRecentDataAxis != value)
                {
                    this.CheckReadOnly();

                    this.useSeparateRecentDataAxis = value;
                    this.RaisePropertyChanged("UseSeparateRecentDataAxis");
                }
            }
        }

        public bool IncludeZero
        {
            get
            {
                return this.includeZero;
            }
            set
            {
                if (this.includeZero != value)
                {
                    this.CheckReadOnly();

                    this.includeZero = value;
                    this.RaisePropertyChanged("IncludeZero");
                }
            }
        }

        public AxisAutoscale Autoscale
        {
            get
            {
                return this.autoscale;
            }
            set
            {
                if (this.autoscale != value)
                {
                    this.CheckReadOnly();

                    this.autoscale = value;
                    this.RaisePropertyChanged("Autoscale");
                }
            }
        }

        /// <summary>
        /// Compares all seven settings by value and returns false for null. Doubles must be exactly
        /// equal, so 0.3 and a value computed to 0.30000000000000004 do not match. The read-only
        /// state is not compared.
        /// </summary>
        public bool Matches(RealTimeGraphSettings other)
        {
            if (other != null)
            {
                return this.showRecentDataGraph == other.showRecentDataGraph &&
                    this.includeZero == other.includeZero &&
                    this.recentDataLength == other.recentDataLength &&
                    this.useSeparateRecentDataAxis == other.useSeparateRecentDataAxis &&
                    this.autoscale == other.autoscale &&
                    this.recentGraphRelativeSize == other.recentGraphRelativeSize &&
                    this.timeMarkerVisible == other.timeMarkerVisible;
            }

            return false;
        }

        /// <summary>
        /// If other is not a RealTimeGraphSettings, the as cast yields null and the result is
        /// false.
        /// </summary>
        public override bool Matches(RealTimePresentationItem other)
        {
            return this.Matches(other as RealTimeGraphSettings);
        }

        /// <summary>
        /// Clones the current object.
        /// </summary>
        /// <remarks>If <paramref name="asReadOnly"/> is true and the current object is already readonly,
        /// the current object is returned instead of a clone.</remarks>
        /// <param name="asReadOnly">Create a read-only object.</param>
        /// <returns>A clone of the current object.</returns>
        public RealTimeGraphSettings Clone(bool asReadOnly)
        {
            // Returning the same instance is possible here because its setters refuse every
            // change. In every other case a new object is made, even when a writable copy of a
            // writable instance is asked for.
            if (asReadOnly && this.IsReadOnly)
            {
                return this;
            }
            else
            {
                return new RealTimeGraphSettings(this, asReadOnly);
            }
        }

        /// <summary>
        /// Writes the fields as they are, without the repairs that the serialization constructor
        /// applies on the way back in.
        /// </summary>
        internal GaltaVan.NetMemProfiler.Core.Serialization.RealTime.RealTimeGraphSettings ToSerializable()
        {
            return new GaltaVan.NetMemProfiler.Core.Serialization.RealTime.RealTimeGraphSettings()
            {
                ShowRecentDataGraph = this.showRecentDataGraph,
                IncludeZero = this.includeZero,
                RecentDataLength = this.recentDataLength,
                UseSeparateRecentDataAxis = this.useSeparateRecentDataAxis,
                Autoscale = (GaltaVan.NetMemProfiler.Core.Serialization.RealTime.AxisAutoscale)this.autoscale,
                RecentGraphRelativeSize = this.recentGraphRelativeSize,
                TimeMarkerVisible = this.timeMarkerVisible
            };
        }
    }
}
