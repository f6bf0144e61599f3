/*
 * Defines Ak, a nested mC subclass of FD that captures the arguments of an FD.W call and replays
 * them when its C() runs.
 */
using System;
using System.Security.Principal;

namespace R
{
    public partial class FD : IDisposable
    {
        private sealed class Ak : mC
        {
            private FD owner;
            private EEx from;
            private EEx to;
            private FS settings;
            private Fb options;
            private Fy extra;
            private object payload;

            internal Ak(FD owner, EEx from, EEx to, FS settings, Fb options, Fy extra, object payload, object userState) : base(null, null, userState)
            {
                this.owner = owner;
                this.from = from;
                this.to = to;
                this.settings = settings;
                this.options = options;
                this.extra = extra;
                this.payload = payload;
            }
            /// <summary>
            /// Passes itself as the last argument to owner.W and skips the call when payload is
            /// null; uI.y is returned either way.
            /// </summary>
            protected override uI C()
            {
                if (payload != null)
                {
                    owner.W(from, to, settings, options, extra, payload, this);
                }
                return uI.y;
            }
        }
    }
}
