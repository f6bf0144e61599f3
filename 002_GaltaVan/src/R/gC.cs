/*
 * Supplies JO-specific factories to gm<JO>, creating labels as lH and entries as lO. W and V fetch
 * a label through hl(kind) before filling it with a value and type.
 */
using System;

namespace R
{
    public class gC : gm<JO>
    {
        public gC(JO item, object state) : base(item, state) { }
        public gC(gC source) : base(source) { }
        public override gm<JO> mx() { return new gC(this); }
        internal override lg<JO> C(HN kind, int index) { return new lH(kind, index); }
        internal lg<JO> W(HN kind, EEt value, IF type) { lH label = (lH)hl(kind); label.v(value, type); return label; }
        internal lg<JO> V(HN kind, EEt value, String name, int? level, IF type) { lH label = (lH)hl(kind); label.b(value, name, level, type); return label; }
        internal override lb<JO> r(lt owner, HN kind, JO item, Int32 first, Int32 second, Int32 third) { return new lO(owner, kind, item, first, second, third); }
    }
}
