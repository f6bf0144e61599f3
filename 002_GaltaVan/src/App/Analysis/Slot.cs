/*
 * Holds an immutable pair of an unsigned id and an integer index, both set once by the
 * constructor.
 */
using System;
using System.Diagnostics.Contracts;
using System.Runtime.CompilerServices;
using Runtime = System.Runtime.CompilerServices;


namespace App.Analysis {
    internal struct Slot
    {
        internal readonly uint Id;
        internal readonly int Index;
        internal Slot (uint id, int index)
        {
            Id = id;
            this.Index = index;
        }
    }
}
