namespace GaltaVan.Profiler.Memory.ResourceTracker {
	using System;


	/// <summary>
	/// Controls how native sections should be injected in managed modules.
	/// </summary>
	public enum CodeInjection {
		/// <summary>
		/// Code instrumentation should always be done, resulting in some methods throwing an
		/// exception due to non-verifiable code.
		/// </summary>
		Always,

		/// <summary>
		/// Code instrumentation should only be done for safe methods (some methods might not 
		/// be instrumented because of native sections with unsafe jumps) ensuring that all methods remain 
		/// verifiable.
		/// </summary>
		OnlySafe, 

		/// <summary>
		/// Code instrumentation should never be done. Resource tracking can only be done by
		/// objects that uses specific code in an objects allocation, suspension (e.g. dispose)
		/// and reallocation methods.
		/// </summary>
		Never
	};
}
