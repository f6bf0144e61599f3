/*
 * Declares an immutable triple of integers whose text form labels its parts as generation, type
 * and threshold. Also declares an abstract real-time entry that tracks a set of instances by
 * integer id.
 */
#pragma warning disable 1591

using System;

namespace App
{
    class TripleValue
    {
        internal readonly int FirstPart;
        internal readonly int SecondPart;
        internal readonly int ThirdPart;

        internal TripleValue(int first, int second, int third)
        {
            this.FirstPart = first;
            this.SecondPart = second;
            this.ThirdPart = third;
        }

        public override string ToString()
        {
            // For example, new TripleValue(2, 1, 5) gives "Generation 2, type 1, threshold 5".
            return "Generation " + this.FirstPart + ", type " + this.SecondPart + ", threshold " +
                this.ThirdPart;
        }
    }
}

namespace GaltaVan.Profiler.RealTime.Memory
{
    public abstract class RealTimeInstanceSetEntry : RealTimeDataEntry
    {
        internal abstract void AddInstance(int id);
        internal abstract void RemoveInstance(int id);
        internal abstract void MarkInstanceDisposed(int id);

        /// <summary>
        /// The constructor is internal, so only code in this assembly can derive from the entry.
        /// </summary>
        internal RealTimeInstanceSetEntry(App.RuntimeContext context) : 
            base(context)
        {
        }
    }
}

#pragma warning restore 1591
