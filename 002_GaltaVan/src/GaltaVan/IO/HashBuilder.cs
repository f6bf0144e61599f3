/*
 * Computes a seeded 128-bit hash incrementally: the Append overloads copy bytes into a staging
 * buffer, and each full 16-byte block is mixed by Block into the four state words h1–h4. dataSize
 * counts every appended byte. GetHash128Code folds the buffered tail and that count into copies of
 * the state, so it can be called repeatedly while appending continues. Clear restores the seeded
 * start state for reuse.
 */
using System;


namespace GaltaVan.IO
{
	/// <summary>
	/// MurmurHash3 hashing algorithm, x86 variant producing a 128-bit result.
	/// </summary>
	public unsafe class HashBuilder
	{
		const uint blockSize = 16;

		uint h1, h2, h3, h4;

		uint c1 = 597399067;      
		uint c2 = 2869860233;       
		uint c3 = 951274213;       
		uint c4 = 2716044179;       

		byte[] buffer;
		uint dataSize = 0;
		uint bufferSize;

		int m_seed = 0;

		public HashBuilder(int seed)
		{
			m_seed = seed;
			// Holds one 16-byte block plus up to 8 bytes that a typed Append may write past the
			// block boundary before that overflow is moved to the front.
			buffer = new byte[24];
			Clear();
		}

		const UInt32 m43 = 0x96cd1c35;
		const uint m44 = 0x32ac3b17;
		const uint m41 = 0x561ccd1b;
		const uint m42 = 0x0bcaa747;
		const uint m32 = 0x85ebca6b;
		const uint m33 = 0xc2b2ae35;

		/// <summary>
		/// Rotates k left by r bits; callers pass r between 13 and 19, so neither shift reaches 32.
		/// </summary>
		static uint GetBlock(uint k, int r)
		{
			return (k << r) | (k >> (32 - r));
		}

		static uint Finalize(uint h)
		{
			h ^= h >> 16;
			h *= m32;
			h ^= h >> 13;
			h *= m33;
			h ^= h >> 16;
			return h;
		}

		public void Clear()
		{
			// The int seed is reinterpreted as uint, so a seed of -1 starts every state word at
			// 0xFFFFFFFF.
			h1 = h2 = h3 = h4 = (uint)m_seed;
			c1 = 597399067;
			c2 = 2869860233;
			c3 = 951274213;
			c4 = 2716044179;
			dataSize = 0;
			bufferSize = 0;
		}

		public void Append(byte value)
		{
			buffer[bufferSize] = value;
			++bufferSize;
			++dataSize;
			if (bufferSize >= blockSize)
			{
				fixed (byte* k = buffer)
				{
					Block(k);
				}
				bufferSize = 0;
			}
		}

		public void Append(ushort value)
		{
			fixed (byte* k = buffer)
			{
				*((ushort*)(k + bufferSize)) = value;
				bufferSize += 2;
				dataSize += 2;

				if (bufferSize >= blockSize)
				{
					Block(k);
					bufferSize -= blockSize;
					if (bufferSize > 0)
						*((ushort*)k) = *((ushort*)(k + blockSize));
				}
			}
		}

		public void Append(short value)
		{
			fixed (byte* k = buffer)
			{
				*((short*)(k + bufferSize)) = value;
				bufferSize += 2;
				dataSize += 2;
				if (bufferSize >= blockSize)
				{
					Block(k);
					bufferSize -= blockSize;
					if (bufferSize > 0)
						*((short*)k) = *((short*)(k + blockSize));
				}
			}
		}

		public void Append(int value)
		{
			fixed (byte* k = buffer)
			{
				*((int*)(k + bufferSize)) = value;
				bufferSize += 4;
				dataSize += 4;
				if (bufferSize >= blockSize)
				{
					Block(k);
					bufferSize -= blockSize;
					if (bufferSize > 0)
						*((int*)k) = *((int*)(k + blockSize));
				}
			}
		}
		public void Append(uint value)
		{
			fixed (byte* k = buffer)
			{
				*((uint*)(k + bufferSize)) = value;
				bufferSize += 4;
				dataSize += 4;
				if (bufferSize >= blockSize)
				{
					Block(k);
					bufferSize -= blockSize;
					if (bufferSize > 0)
						*((uint*)k) = *((uint*)(k + blockSize));
				}
			}
		}

		public void Append(long value)
		{
			fixed (byte* k = buffer)
			{
				*((long*)(k + bufferSize)) = value;
				// Example: with 12 bytes buffered, the value fills bytes 12–19 and bufferSize
				// becomes 20; bytes 0–15 are mixed, bufferSize drops to 4, and bytes 16–23 are
				// copied to the front, the first 4 being the carried-over data.
				bufferSize += 8;
				dataSize += 8;
				if (bufferSize >= blockSize)
				{
					Block(k);
					bufferSize -= blockSize;
					if (bufferSize > 0)
						*((long*)k) = *((long*)(k + blockSize));
				}
			}
		}
		public void Append(ulong value)
		{
			fixed (byte* k = buffer)
			{
				*((ulong*)(k + bufferSize)) = value;
				bufferSize += 8;
				dataSize += 8;
				if (bufferSize >= blockSize)
				{
					Block(k);
					bufferSize -= blockSize;
					if (bufferSize > 0)
						*((ulong*)k) = *((ulong*)(k + blockSize));
				}
			}
		}

		public void Append(IntPtr value)
		{
			fixed (byte* k = buffer)
			{
				*((IntPtr*)(k + bufferSize)) = value;
				// IntPtr.Size is 4 or 8 depending on the process, so the same values hash
				// differently in 32-bit and 64-bit runs.
				bufferSize += (uint)IntPtr.Size;
				dataSize += (uint)IntPtr.Size;

				if (bufferSize >= blockSize)
				{
					Block(k);
					bufferSize -= blockSize;
					if (bufferSize > 0)
						*((IntPtr*)k) = *((IntPtr*)(k + blockSize));
				}
			}
		}

		public void Append(byte[] data)
		{
			Append(data, 0, data.Length);
		}

		public void Append(byte[] data, int offset, int size)
		{
			// Room left in the current block; a chunk smaller than this is only buffered.
			uint copy = (blockSize - bufferSize);

			if (size < copy)
			{
				Buffer.BlockCopy(data, offset, buffer, (int)bufferSize, size);
				bufferSize += (uint)size;
			}
			else
			{
				Buffer.BlockCopy(data, offset, buffer, (int)bufferSize, (int)copy);
				uint blocks = (uint)(size - copy);
				
				fixed (byte* k = buffer)
				{
					Block(k);
				}

				// Full blocks are mixed straight from the caller's array without copying. Example:
				// bufferSize 10, size 40: 6 bytes complete the buffer, two 16-byte blocks are read
				// in place, and the last 2 bytes become the new buffer with bufferSize 2.
				fixed (byte* k = &(data[offset]))
				{
					byte* ptr = (k + copy);
					while (blocks >= blockSize)
					{
						Block(ptr);
						blocks -= blockSize;
						ptr += blockSize;
					}
				}
				Buffer.BlockCopy(data, (int)(offset + size - blocks), buffer, 0, (int)blocks);
				bufferSize = blocks;
			}
			// dataSize is a uint and wraps after 4 GiB of input, so only the low 32 bits of the
			// length enter the hash.
			dataSize += (uint)size;
		}

		void Block(byte* k)
		{
			// Reads the block as four 32-bit words in native byte order. Each word is scrambled
			// and folded into its own state word, which then adds its neighbour; h4 adds the
			// already updated h1, so the step order matters.
			UInt32 k1 = ((uint*)k)[0];
			UInt32 k2 = ((uint*)k)[1];
			UInt32 k3 = ((uint*)k)[2];
			UInt32 k4 = ((uint*)k)[3];

			k1 *= c1;
			k1 = GetBlock(k1, 15);
			k1 *= c2;
			h1 ^= k1;

			h1 = GetBlock(h1, 19);
			h1 += h2;
			h1 = (h1 * 5) + m41;

			k2 *= c2;
			k2 = GetBlock(k2, 16);
			k2 *= c3;
			h2 ^= k2;

			h2 = GetBlock(h2, 17);
			h2 += h3;
			h2 = h2 * 5 + m42;


			k3 *= c3;
			k3 = GetBlock(k3, 17);
			k3 *= c4;
			h3 ^= k3;

			h3 = GetBlock(h3, 15);
			h3 += h4;
			h3 = h3 * 5 + m43;


			k4 *= c4;
			k4 = GetBlock(k4, 18);
			k4 *= c1;
			h4 ^= k4;

			h4 = GetBlock(h4, 13);
			h4 += h1;
			h4 = h4 * 5 + m44;
		}

		public unsafe Hash128 GetHash128Code()
		{
			UInt32 k1 = 0;
			UInt32 k2 = 0;
			UInt32 k3 = 0;
			UInt32 k4 = 0;


			// Works on copies, so the running state stays unchanged and more data can be appended
			// after reading a hash.
			UInt32 t_h1 = h1;
			UInt32 t_h2 = h2;
			UInt32 t_h3 = h3;
			UInt32 t_h4 = h4;

			fixed (byte* k = buffer)
			{
				// Mixes the 0–15 leftover bytes: cases fall through from the highest index down,
				// building each partial word little-endian; for example, 5 leftover bytes give k2
				// = k[4], and k1 is built from k[0..3].
				switch (bufferSize)
				{
					case 15:
						k4 ^= (uint)(k[14]) << 16;
						goto case 14;
					case 14:
						k4 ^= (uint)(k[13]) << 8;
						goto case 13;
					case 13:
						k4 ^= (uint)(k[12]) << 0;

						k4 *= c4;
						k4 = GetBlock(k4, 18);
						k4 *= c1;
						t_h4 ^= k4;
						goto case 12;
					case 12:
						k3 ^= (uint)(k[11]) << 24;
						goto case 11;
					case 11:
						k3 ^= (uint)(k[10]) << 16;
						goto case 10;
					case 10:
						k3 ^= (uint)(k[9]) << 8;
						goto case 9;
					case 9:
						k3 ^= (uint)(k[8]) << 0;

						k3 *= c3;
						k3 = GetBlock(k3, 17);
						k3 *= c4;
						t_h3 ^= k3;
						goto case 8;
					case 8:
						k2 ^= (uint)(k[7]) << 24;
						goto case 7;
					case 7:
						k2 ^= (uint)(k[6]) << 16;
						goto case 6;
					case 6:
						k2 ^= (uint)(k[5]) << 8;
						goto case 5;
					case 5:
						k2 ^= (uint)(k[4]) << 0;

						k2 *= c2;
						k2 = GetBlock(k2, 16);
						k2 *= c3;
						t_h2 ^= k2;
						goto case 4;
					case 4:
						k1 ^= (uint)(k[3]) << 24;
						goto case 3;
					case 3:
						k1 ^= (uint)(k[2]) << 16;
						goto case 2;
					case 2:
						k1 ^= (uint)(k[1]) << 8;
						goto case 1;
					case 1:
						k1 ^= (uint)(k[0]) << 0;

						k1 *= c1;
						k1 = GetBlock(k1, 15);
						k1 *= c2;
						t_h1 ^= k1;
						break;
					default:
						break;
				}
			}

			// Folds in the byte count, then cross-adds and finalizes so that every output word
			// depends on all four state words.
			t_h1 ^= dataSize;
			t_h2 ^= dataSize;
			t_h3 ^= dataSize;
			t_h4 ^= dataSize;

			t_h1 = t_h1 + t_h2;
			t_h1 = t_h1 + t_h3;
			t_h1 = t_h1 + t_h4;
			t_h2 = t_h2 + t_h1;
			t_h3 = t_h3 + t_h1;
			t_h4 = t_h4 + t_h1;

			t_h1 = Finalize(t_h1);
			t_h2 = Finalize(t_h2);
			t_h3 = Finalize(t_h3);
			t_h4 = Finalize(t_h4);

			t_h1 = t_h1 + t_h2;
			t_h1 = t_h1 + t_h3;
			t_h1 = t_h1 + t_h4;
			t_h2 = t_h2 + t_h1;
			t_h3 = t_h3 + t_h1;
			t_h4 = t_h4 + t_h1;

			return new Hash128(t_h1, t_h2, t_h3, t_h4);
		}

		public override int GetHashCode()
		{
			// Recomputes the full 128-bit hash on each call and keeps its low 32 bits.
			return (int)GetHash128Code().Value1;
		}
	}

}
