using System.IO;

namespace Caching.Storage
{
    public class LongBlock : SizedBlock
    {
        internal LongBlock(MetadataReader input, bool identifier, int baseId, MetadataResolver assemblies) : base(input, baseId, assemblies)
        {
            if(identifier) this.SetValue(input.ReadInt64());
        }

        internal override void Write(System.IO.BinaryWriter output)
        {
            base.Write(output);
            // Only positive values are written, so a reader has to know whether a value follows,
            // as the identifier flag does when reading.
            if(this.Value > 0L) output.Write(this.Value);
        }
    }
}
