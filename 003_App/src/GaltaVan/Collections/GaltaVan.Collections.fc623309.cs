/*
 * Holds one shared empty array per element type T and a read-only collection that wraps that same
 * array.
 */
namespace GaltaVan.Collections {
    using System.Collections.ObjectModel;

    internal static class ArrayUtilities<T> {
        public static readonly T[] Empty = new T[0];
        public static readonly ReadOnlyCollection<T> EmptyCollection
            = new ReadOnlyCollection<T>(Empty);
    }
}
