/*
 * Event argument types that carry a session plus either a profiling target or a named boolean
 * flag, and an empty generic base over GraphCore whose items must be IEquatable. The target is
 * fixed at construction, while Clock and Flag can be set after the arguments are created.
 */
using System;

namespace Profiler
{
    #region TargetEventArgs

    public partial class TargetEventArgs : SessionEventArgs
    {
        #region Constructors

        internal TargetEventArgs(ProfilingSession session, ProfilingTarget target) : base(session)
        {
            this.target = target;
        }

        #endregion
        #region Properties

        public ProfilingTarget Target
        {
            get
            {
                return target;
            }
        }

        /// <summary>
        /// Unlike Target, the clock is not a constructor argument, so it stays at its default until
        /// someone assigns it.
        /// </summary>
        public ProfilingClock Clock
        {
            get
            {
                return clock;
            }
            set
            {
                clock = value;
            }
        }

        #endregion

    }

    #endregion

    #region NamedFlagEventArgs

    public partial class NamedFlagEventArgs : SessionEventArgs
    {
        #region Constructors

        internal NamedFlagEventArgs(ProfilingSession session, string name) : base(session)
        {
            this.name = name;
            // Flag starts true, so handlers that never touch it leave it set, and a handler must
            // clear it explicitly.
            this.Flag = true;
        }

        #endregion
        #region Properties

        public string Name
        {
            get
            {
                return name;
            }
        }

        public bool Flag
        {
            get
            {
                return flag;
            }
            set
            {
                flag = value;
            }
        }

        #endregion

    }

    #endregion

    #region KeyedSequence

    /// <summary>
    /// Adds no members. It only narrows GraphCore to item types that can be compared for equality.
    /// </summary>
    public abstract class KeyedSequence<TItem> : GraphCore<TItem> where TItem : IEquatable<TItem>
    {
    }

    #endregion

}
