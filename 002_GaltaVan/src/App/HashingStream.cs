/*
 * A write-only Stream that passes every byte written to it into a seeded HashBuilder, so any code
 * that writes to a Stream can produce a 128-bit hash of its output. GetHash reads the result at
 * any point; Length, Position, Read, Seek and SetLength all throw, because no bytes are kept, only
 * hash state.
 */
using System;
using System.Linq;
using System.IO;
using GaltaVan.IO;

namespace App
{
	internal class HashingStream : Stream
	{
		readonly HashBuilder hashBuilder;

		public HashingStream(int seed)
		{
			this.hashBuilder = new HashBuilder(seed);
		}

		/// <summary>
		/// Reads the hash of all bytes written so far without resetting the builder, so later
		/// writes extend the same hash.
		/// </summary>
		public Hash128 GetHash()
		{
			return hashBuilder.GetHash128Code();
		}

		public override bool CanRead
		{
			get { return false; }
		}

		public override bool CanSeek
		{
			get { return false; }
		}

		public override bool CanWrite
		{
			get { return true; }
		}

		public override void Flush()
		{
			// NOP
		}

		public override long Length
		{
			get { throw new InvalidOperationException(); }
		}

		public override long Position
		{
			get
			{
				throw new InvalidOperationException();
			}
			set
			{
				throw new InvalidOperationException();
			}
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			throw new InvalidOperationException();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new InvalidOperationException();
		}

		public override void SetLength(long value)
		{
			throw new InvalidOperationException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			hashBuilder.Append(buffer, offset, count);
		}

		public override void WriteByte(byte value)
		{
			hashBuilder.Append(value);
		}
	}


}
