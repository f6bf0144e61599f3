/*
 * Profiler exception pairing its message with a CollectionState, exposed read-only through State.
 */
namespace GaltaVan.Profiler
{
    public class SnapshotCollectionError : ProfilerException
    {
        private readonly CollectionState _state;

        /// <summary>
        /// Internal: only this assembly can construct it.
        /// </summary>
        internal SnapshotCollectionError(CollectionState state, string message) : base(message)
        {
            _state = state;
        }

        public CollectionState State { get { return _state; } }

    } //class

} //namespace
