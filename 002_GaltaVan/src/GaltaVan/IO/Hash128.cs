/*
 * An immutable 128-bit value held as two 64-bit halves, with value equality over both halves;
 * HashBuilder returns its result in this form.
 */
using System;
namespace GaltaVan.IO
{
	public struct Hash128 : IEquatable<Hash128>
	{
		readonly ulong value1 ;
		readonly ulong value2;

		public Hash128(ulong val1, ulong val2)
		{
			value1 = val1;
			value2 = val2;
		}

		public Hash128(uint val1, uint val2, uint val3, uint val4)
		{
			// Packs the words low-first: val1=1, val2=2 gives value1 = 0x0000000200000001, and
			// val3, val4 fill value2 the same way.
			value1 = (ulong)val1 | ((ulong)val2) << 32;
			value2 = (ulong)val3 | ((ulong)val4) << 32;
		}

		public ulong Value1
		{
			get { return value1; }
		}
		public ulong Value2
		{
			get { return value2; }
		}

		public bool IsEmpty()
		{
			return value1 == 0 && value2 == 0;
		}

		public override string ToString()
		{
			return value1.ToString("x", System.Globalization.CultureInfo.InvariantCulture) + value2.ToString("x", System.Globalization.CultureInfo.InvariantCulture);
		}

		public override int GetHashCode()
		{
			// Uses only the low 32 bits of the first half; equal values still get equal codes.
			return (int)value1;
		}

		public bool Equals(Hash128 other)
		{
			return value1 == other.value1 && value2 == other.value2;
		}

		public override bool Equals(object obj)
		{
			return (obj is Hash128) && Equals((Hash128)obj);
		}

		public static bool operator ==(Hash128 x, Hash128 y)
		{
			return (x.value1 == y.value1 && x.value2 == y.value2);
		}
		public static bool operator !=(Hash128 x, Hash128 y)
		{
			return (x.value1 != y.value1 || x.value2 != y.value2);
		}

	}
}
