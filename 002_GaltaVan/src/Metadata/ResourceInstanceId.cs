using System;

namespace Metadata
{
	/// <summary>
	/// An id representing a resource instance.
	/// </summary>
	public struct ResourceInstanceId : IFormattable, IComparable, IEquatable<ResourceInstanceId>, IComparable<ResourceInstanceId>
	{
		/// <summary>
		/// The empty id.
		/// </summary>
		public static readonly ResourceInstanceId Empty;

		/// <summary>
		/// Zero is reserved for the empty, invalid id.
		/// </summary>
		private uint value;

		internal ResourceInstanceId(uint value)
		{
			this.value = value;
		}

		internal uint GetValue()
		{
			return value;
		}

		/// <summary>
		/// Gets whether the id has a value.
		/// </summary>
		public bool IsValid
		{
			get { return value != 0; }
		}

        /// <returns></returns>
        public override string ToString()
        {
            // "N0" adds group separators, e.g. 1234567 gives "#1,234,567" in an en-US culture.
            return "#" + value.ToString("N0");
        }

		/// <param name="format"></param>
		/// <param name="formatProvider"></param>
		/// <returns></returns>
		public string ToString(string format, IFormatProvider formatProvider)
		{
			// The format argument is ignored; "N0" is always used.
			return "#" + value.ToString("N0", formatProvider);
		}

		/// <param name="reference1"></param>
		/// <param name="reference2"></param>
		/// <returns></returns>
		public static bool operator == (ResourceInstanceId reference1, ResourceInstanceId reference2)
		{
			return reference1.value == reference2.value;
		}

		/// <param name="reference1"></param>
		/// <param name="reference2"></param>
		/// <returns></returns>
		public static bool operator != (ResourceInstanceId reference1, ResourceInstanceId reference2)
		{
			return reference1.value != reference2.value;
		}

		/// <param name="value"></param>
		/// <returns></returns>
		public override bool Equals(object value)
		{
			return value is ResourceInstanceId && ((ResourceInstanceId)value).value == this.value;
		}

		/// <returns></returns>
		public override int GetHashCode()
		{
			// The cast wraps values above int.MaxValue to negative hashes, which is harmless.
			return (int)this.value;
		}

		/// <param name="instanceId"></param>
		/// <returns></returns>
		public bool Equals(ResourceInstanceId instanceId)
		{
			return value == instanceId.value;
		}

		int IComparable.CompareTo(object value)
		{
			if (!(value is ResourceInstanceId))
				throw new ArgumentException("The provided object is not a ResourceInstanceId", "obj");

			ResourceInstanceId other = (ResourceInstanceId)value;
			// Ordering is by the unsigned value.
			return this.value.CompareTo(other.value);
		}

		/// <param name="value"></param>
		/// <returns></returns>
		public int CompareTo(ResourceInstanceId value)
		{
			return this.value.CompareTo(value.value);
		}
	}
}
