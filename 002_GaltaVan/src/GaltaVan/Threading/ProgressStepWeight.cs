using System;

namespace GaltaVan.Threading
{
	/// <summary>
	/// The relative cost of one named step of an operation.
	/// </summary>
	public sealed class ProgressStepWeight
	{
		private readonly ProgressStepKey key;
		private readonly double weight;

		public ProgressStepWeight(ProgressStepKey key, double weight)
		{
			this.key = key;
			this.weight = weight;
		}

		public ProgressStepKey Key
		{
			get { return this.key; }
		}

		public double Weight
		{
			get { return this.weight; }
		}
	}
}
