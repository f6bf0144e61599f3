/*
 * Makes the SetSource, kx and SingleEntry objects for the generic vS code. Copy goes through the
 * copy constructor.
 */
namespace Definitions
{
    /// <summary>
    /// 	Represents an identifier of an data element within a Catagraph.
    /// </summary>
	public class SetSource : vS<uu>
	{
        public SetSource(uu instance, object state) : base(instance, state)
		{
		}

        public SetSource(SetSource other) : base(other)
		{
		}

        public override vS<uu> Copy()
        {
            return new SetSource(this);
        }

        internal override kD<uu> CreateNode(Yg element, int index)
        {
            return new kx(element, index);
        }

        internal kD<uu> CreateBound(Yg element, ManagedMethod method, rA kind)
        {
            // D(element) must yield a kx, or the cast throws InvalidCastException. V then sets the
            // method and kind on it.
            kx t = (kx)D(element);
            t.V(method, kind);
            return t;
        }
        internal kD<uu> CreateNamed(Yg element, ManagedMethod method, string name, int? index, rA kind)
        {
            // Works the same way as CreateBound but goes through H, which also takes a name and an
            // optional index.
            kx t = (kx)D(element);
            t.H(method, name, index, kind);
            return t;
        }

        internal override km<uu> CreateEntry(kY key, Yg element, uu instance, int first, int second, int third)
        {
            return new SingleEntry(key, element, instance, first, second, third);
        }
	}
}
