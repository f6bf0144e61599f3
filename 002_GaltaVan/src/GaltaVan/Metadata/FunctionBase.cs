using System;

namespace GaltaVan.Metadata
{
	/// <summary>
	/// A method or function of the profiled process, as call stack frames and method roots name it.
	/// </summary>
	public abstract class FunctionBase
	{
		/// <summary>
		/// The function's id in the snapshot; a method root writes it to identify the method.
		/// </summary>
		internal readonly uint instanceId;

		protected FunctionBase(uint instanceId)
		{
			this.instanceId = instanceId;
		}

		public abstract string Name
		{
			get;
		}
	}
}
