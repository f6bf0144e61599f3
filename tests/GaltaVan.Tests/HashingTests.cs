using System.Text;
using App;
using GaltaVan.IO;
using Xunit;

namespace GaltaVan.Tests
{
	public class HashingTests
	{
		/// <summary>
		/// Seed 0 is the default so that tests without a seed all hash alike.
		/// </summary>
		private static Hash128 HashOf(string text, int seed = 0)
		{
			byte[] data = Encoding.UTF8.GetBytes(text);
			using (var stream = new HashingStream(seed))
			{
				stream.Write(data, 0, data.Length);
				return stream.GetHash();
			}
		}

		[Fact]
		public void SameBytesGiveSameHashAndOtherBytesAnother()
		{
			Assert.Equal(HashOf("snapshot content"), HashOf("snapshot content"));
			Assert.NotEqual(HashOf("snapshot content"), HashOf("snapshot contenT"));
			// The same bytes under another seed must give another hash.
			Assert.NotEqual(HashOf("snapshot content", 0), HashOf("snapshot content", 1));
		}

		[Fact]
		public void WritesSplitAnyWayGiveTheSameHash()
		{
			byte[] data = Encoding.UTF8.GetBytes("a longer text that is split in pieces of odd sizes across several writes");
			using (var stream = new HashingStream(7))
			{
				stream.Write(data, 0, 5);
				stream.WriteByte(data[5]);
				stream.Write(data, 6, data.Length - 6);
				// The hash must depend only on the bytes and the seed, not on how they were split
				// (5, then 1, then the rest).
				Assert.Equal(HashOf(Encoding.UTF8.GetString(data), 7), stream.GetHash());
			}
		}
	}
}
