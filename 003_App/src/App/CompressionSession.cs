/*
 * Sets up one compression run: it allocates an input array and a larger output array, creates an
 * encoder, initializes it from the data source, and passes both arrays to it.
 */
namespace App {
	internal class CompressionSession {
		public byte[] InputBuffer;
		public byte[] OutputBuffer;
		public int PendingCount;
		public int DictionarySize;
		public int ChunkCount;
		public int OutputLength;
		public int InputLength;

		public LzmaEncoder Encoder;

		public CompressionSession(int bufferSize, DataSource source, Mode mode, int dictionarySize) {
			InputBuffer = new byte[bufferSize];
			// The output array gets 10 extra bytes for every started 32768-byte block, plus 10
			// more. For example, with 65536 bytes: 65536/32768+1 = 3, times 10 gives 30, so the
			// total is 65566.
			int outputSize = bufferSize + (bufferSize / 32768 + 1) * 5 * 2;
			OutputBuffer = new byte[outputSize];

			Encoder = new LzmaEncoder();

			int initResult = Encoder.Initialize(source, false);

			Encoder.OutputBuffer = OutputBuffer;
			Encoder.InputBuffer = InputBuffer;

			DictionarySize = dictionarySize;
		}
	}
}
