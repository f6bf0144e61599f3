using System;
using System.Collections.Generic;

namespace GaltaVan.Threading
{
	/// <summary>
	/// The registered step weights of the process, by step name. A step registered again keeps
	/// the weight registered last.
	/// </summary>
	public static class ProgressWeights
	{
		private static readonly Dictionary<string, double> weights = new Dictionary<string, double>(StringComparer.Ordinal);

		public static void Register(ProgressStepWeight[] stepWeights)
		{
			lock (weights)
			{
				foreach (ProgressStepWeight stepWeight in stepWeights)
				{
					if (stepWeight.Key.Name != null)
					{
						weights[stepWeight.Key.Name] = stepWeight.Weight;
					}
				}
			}
		}

		/// <summary>
		/// The weight registered for the step, or 0 for a step nobody registered.
		/// </summary>
		public static double GetWeight(ProgressStepKey key)
		{
			double weight;
			lock (weights)
			{
				if (key.Name == null || !weights.TryGetValue(key.Name, out weight))
				{
					weight = 0;
				}
			}
			return weight;
		}
	}
}
