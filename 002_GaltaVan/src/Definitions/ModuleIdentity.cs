/*
 * Reads a module identity record (generation, mvid, name, culture, flags) from a binary reader and
 * writes it back in the same order. The load scope is not part of the record: the constructor
 * derives it from the mvid, and Write does not emit it. TokenPair is a pair of uints compared by
 * value, and WellKnownGuids holds the mvids the constructor checks against.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Definitions
{
	public class ModuleIdentity
	{
		private uint generation;
		private Guid mvid;
		private string name;
		private string culture;

		private MemoryCategory flags;
		private LoadStatus scope;

		internal ModuleIdentity(BinaryDataReader reader, int version)
		{
			generation = reader.Q();
			mvid = new Guid(reader.D(16));
			name = reader.O();
			culture = reader.O();
			flags = (MemoryCategory)reader.r();

			// Scope is set only here, so an mvid that matches none of these checks leaves it at
			// the enum's default value. The third and fourth GUIDs count only when version is at
			// least 784, so with version 783 they also leave scope at its default.
			if (mvid == WellKnownGuids.FirstFormatGuid || mvid == WellKnownGuids.SecondFormatGuid) {
				scope = LoadStatus.Faulted;
			} else if (mvid == WellKnownGuids.FifthFormatGuid) {
				scope = LoadStatus.Cancelled;
			} else if (version >= 784 && (mvid == WellKnownGuids.ThirdFormatGuid || mvid == WellKnownGuids.FourthFormatGuid)) {
				scope = LoadStatus.Faulted;
			}
		}

		internal void Write(BinaryWriter writer)
		{
			writer.Write(generation);
			writer.Write(mvid.ToByteArray());
			writer.Write(name);
			writer.Write(culture);
			writer.Write((int)flags);
		}

		[SpecialName]
		internal uint GetGeneration() { return generation; }

		public Guid Mvid { get { return mvid; } }

		public string Name { get { return name; } }

		public string Culture { get { return culture; } }

		public LoadStatus Scope { get { return scope; } }

		public MemoryCategory Flags { get { return flags; } }

		public bool IsSpecial { get { return (scope & LoadStatus.Faulted) != 0; } }

		public override string ToString()
		{
			return Name + "-" + Culture;
		}
	}

	internal struct TokenPair : IEquatable<TokenPair>
	{
		internal uint First;
		internal uint Second;

		internal TokenPair(uint first, uint second)
		{
			First = first;
			Second = second;
		}

		public override int GetHashCode()
		{
			// Equal pairs hash alike, but the sum also collides for swapped values: (1,2) and
			// (2,1) both give 3, and Equals is what tells them apart.
			return First.GetHashCode() + (int)Second;
		}

		public bool Equals(TokenPair other)
		{
			return other.Second == Second && other.First == First;
		}
	}

	internal sealed class WellKnownGuids
	{
		/// <summary>
		/// The private constructor leaves the class as a holder for its static values only.
		/// </summary>
		private WellKnownGuids() { }

		internal readonly static Guid FirstFormatGuid = new Guid("{622782a1-dee4-41c9-8d11-c2f69e26c08c}");
		internal readonly static Guid SecondFormatGuid = new Guid("{43b412af-61c5-4300-89a9-49d1cfb6fd27}");
		internal readonly static Guid ThirdFormatGuid = new Guid("{6a2d8d9d-b559-4759-8582-07b39d1cacbf}");
		internal readonly static Guid FourthFormatGuid = new Guid("{beba0dfe-2905-4ef3-a00c-1a7d6804d91f}");
		internal readonly static Guid FifthFormatGuid = new Guid("{c64c3100-bbea-4258-8aee-2233aeb9d93f}");
	}
}
