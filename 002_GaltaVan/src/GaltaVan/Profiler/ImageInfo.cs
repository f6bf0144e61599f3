using System;
using System.IO;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// Reads the machine type from the header of a PE image.
	/// </summary>
	internal static class ImageInfo
	{
		private const ushort MachineAmd64 = 0x8664;
		private const ushort MachineIA64 = 0x0200;

		/// <summary>
		/// True for an AMD64 or IA64 image; throws BadImageFormatException for a file that is not
		/// a PE image.
		/// </summary>
		internal static bool Is64Bit(string path)
		{
			using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
			{
				if (reader.BaseStream.Length < 64 || reader.ReadUInt16() != 0x5A4D)
				{
					throw new BadImageFormatException("Not a PE image.", path);
				}
				reader.BaseStream.Position = 0x3C;
				int peOffset = reader.ReadInt32();
				if (peOffset < 0 || peOffset + 6 > reader.BaseStream.Length)
				{
					throw new BadImageFormatException("Not a PE image.", path);
				}
				reader.BaseStream.Position = peOffset;
				if (reader.ReadUInt32() != 0x00004550)
				{
					throw new BadImageFormatException("Not a PE image.", path);
				}
				ushort machine = reader.ReadUInt16();
				return machine == MachineAmd64 || machine == MachineIA64;
			}
		}
	}
}
