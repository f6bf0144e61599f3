namespace GaltaVan.Profiler.RealTime.Presenters
{
    /// <summary>
    /// How a series value is turned into a plotted value. The interval variants work over the
    /// accumulation interval, and AveragingWindow uses the averaging window from the providers in
    /// the Series namespace.
    /// </summary>
    public enum SeriesPresentationType
    {
        /// <summary>
        /// No presentation has been chosen.
        /// </summary>
        None = 0,
        Value,
        AveragingWindow,
        AccumulatedOverInterval,
        MinOverInterval,
        MaxOverInterval,
        MinMaxOverInterval,
        Accumulated,
        TotalAccumulated,
        /// <summary>
        /// The series carries text, not numbers.
        /// </summary>
        Text
    }

    /// <summary>
    /// Specifies how several series should be combined if they are 
    /// present in the same panel.
    /// </summary>
    public enum SeriesCombination
    {
        /// <summary>
        /// The series are stacked.
        /// </summary>
        Separate,

        /// <summary>
        /// The series should be summerized.
        /// </summary>
        Sum,

        /// <summary>
        /// The first step series in the combination should represent the sum of the series, 
        /// while the rest of the series represent the total amount an the series minus the series
        /// to the left.
        /// </summary>
        Delta
    }

    /// <summary>
    /// Visual style used to draw a value series.
    /// </summary>
    public enum ValueSeriesPresentationStyle
    {
        /// <summary>
        /// No style has been chosen.
        /// </summary>
        None = 0,
        Continuous,
        Discrete,
        ContinuousAndDiscrete,
        Bar,
        Mountain,
        /// <summary>
        /// Draws each point as an event marker, not as a value curve.
        /// </summary>
        EventLine
    }

	/// <summary>
	/// How the value axis range is determined as data arrives.
	/// </summary>
	public enum AxisAutoscale {
		/// <summary>
		/// No scaling has been set.
		/// </summary>
		Undefined,

		/// <summary>
		/// Autoscaling is done based on the minimum and maximum value,
		/// possibly including use of a fixed scale. 
		/// </summary>
		MinMax,

		/// <summary>
		/// Autoscaling looks at all the values in all files opened before autoscaling 
		/// was set to resolve the range of the axis.
		/// </summary>
		MinMaxAll,

		/// <summary>
		/// Autoscaling is done based on the maximum value, with a fixed range.
		/// </summary>
		MaxLockedRange,

		/// <summary>
		/// Autoscaling is done based on the last point, with a fixed range
		/// </summary>
		LastPointLockedRange,

		/// <summary>
		/// Autoscaling is done based on the maximum value.
		/// </summary>
		Max,

		/// <summary>
		/// No autoscaling should be done.
		/// </summary>
		None	
	};
}
