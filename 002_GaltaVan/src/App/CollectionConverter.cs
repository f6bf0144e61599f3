namespace App
{
    using System.Collections.Generic;

    static class CollectionConverter
    {
        /// <summary>
        /// The items of the sequence in a new array, in the order enumerated.
        /// </summary>
        public static T[] ToArray<T>(IEnumerable<T> items)
        {
            return new List<T>(items).ToArray();
        }
    }
}
