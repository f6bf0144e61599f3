/*
 * A xi subtype that may read from its source while it is constructed, and writes s after base
 * output only when s is positive.
 */
using System.IO;

namespace g {
	public
	class giQ
		: xi {
		internal
		giQ( cK source, bool readNow, int index, SN parent )
			: base( source, index, parent ) { if( readNow ) {
				P( source.O() ); } }

		internal
		override void kt( BinaryWriter writer ) {
			base.kt( writer );	if( s > 0 ) {	writer.Write( s ); } }
	}
}
