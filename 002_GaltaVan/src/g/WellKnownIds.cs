/*
 * Holds five fixed Guid values as static read-only fields. The private constructor blocks
 * instances, so the values are reached only through the type itself and never change after
 * initialization.
 */
using System;

namespace g {
	internal sealed class WellKnownIds {
		WellKnownIds() {
		}

		internal static
		readonly
		Guid First = new Guid( "{622782a1-dee4-41c9-8d11-c2f69e26c08c}" );

		internal static
		readonly
		Guid Second = new Guid( "{43b412af-61c5-4300-89a9-49d1cfb6fd27}" );

		internal static
		readonly
		Guid Third = new Guid( "{6a2d8d9d-b559-4759-8582-07b39d1cacbf}" );

		internal static
		readonly
		Guid Fourth = new Guid( "{beba0dfe-2905-4ef3-a00c-1a7d6804d91f}" );

		internal static
		readonly
		Guid Fifth = new Guid( "{c64c3100-bbea-4258-8aee-2233aeb9d93f}" );
	}
}
