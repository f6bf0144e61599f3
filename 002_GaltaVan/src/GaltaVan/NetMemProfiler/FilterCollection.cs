using System;

using GaltaVan.NetMemProfiler.Core.Serialization;

namespace GaltaVan.NetMemProfiler
{
    /// <summary>
    /// The user defined filters of a profiler project. The project file's filter section holds
    /// no filter members yet, so the collection keeps the section as it was read and writes it
    /// back unchanged.
    /// </summary>
    public class FilterCollection
    {
        private readonly FilterDefinitions definitions;

        /// <summary>
        /// Occurs when the filters change.
        /// </summary>
        public event EventHandler OnChanged;

        public FilterCollection()
            : this( null )
        {
        }

        internal FilterCollection( FilterDefinitions definitions )
        {
            this.definitions = definitions ?? new FilterDefinitions();
        }

        internal FilterDefinitions ToSerializable()
        {
            return this.definitions;
        }
    }
}
