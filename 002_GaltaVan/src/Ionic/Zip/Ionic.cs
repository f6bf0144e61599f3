/*
 * Declares option enums for zip entries and zlib streams.
 */
namespace Ionic.Zip
{
	public enum ZipEntrySource
	{
		None = 0,
		FileSystem = 1,
		Stream = 2,
		ZipFile = 3,
		WriteDelegate = 4,
		JitStream = 5,
		ZipOutputStream = 6
	}

	/// <summary>
	/// Timestamp formats are bits, so 3 means both DOS and Windows.
	/// </summary>
	[System.Flags]
	public enum ZipEntryTimestamp
	{
		None = 0,
		DOS = 1,
		Windows = 2,
		Unix = 4,
		InfoZip1 = 8
	}

	public enum ZipErrorAction
	{
		Throw = 0,
		Skip = 1,
		Retry = 2,
		InvokeErrorEvent = 3
	}

	/// <summary>
	/// Default and Never share 0 and are the same value, so a stored 0 cannot show which one was
	/// meant.
	/// </summary>
	public enum ZipOption
	{
		Default = 0,
		Never = 0,
		AsNecessary = 1,
		Always = 2
	}
}

namespace Ionic.Zlib
{
	public enum CompressionMode
	{
		Compress = 0,
		Decompress = 1
	}

	public enum CompressionStrategy
	{
		Default = 0,
		Filtered = 1,
		HuffmanOnly = 2
	}

	public enum FlushType
	{
		None = 0,
		Partial = 1,
		Sync = 2,
		Full = 3,
		Finish = 4
	}
}
