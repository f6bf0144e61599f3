using System;
using Graph;

namespace Metadata
{
	/// <summary>
	/// A resource together with its index.
	/// </summary>
	public struct ResourceSlot
	{
		/// <summary>
		/// The resource identifier paired with its index in this slot.
		/// </summary>
		private InstanceId resource;
		private int index;

		internal ResourceSlot(InstanceId resource, int index)
		{
			this.resource = resource;
			this.index = index;
		}

		/// <summary>
		/// Gets the resource.
		/// </summary>
		public InstanceId Resource
		{
			get { return resource; }
		}

		/// <summary>
		/// Gets the index.
		/// </summary>
		public int Index
		{
			get { return index; }
		}
	}
}
