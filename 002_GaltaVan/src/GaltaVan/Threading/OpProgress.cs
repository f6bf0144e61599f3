using System;

namespace GaltaVan.Threading
{
	/// <summary>
	/// The progress of an operation as reported at one moment: the current step's message and the
	/// progress of the sub-operation running inside it, if any.
	/// </summary>
	[Serializable]
	public sealed class OpProgress
	{
		private string message;
		private OpProgress childProgress;

		internal OpProgress(string message, OpProgress childProgress)
		{
			this.message = message;
			this.childProgress = childProgress;
		}

		public string Message
		{
			get { return this.message; }
		}

		/// <summary>
		/// Null when no sub-operation is running.
		/// </summary>
		public OpProgress ChildProgress
		{
			get { return this.childProgress; }
		}
	}
}
