namespace App
{
    using System;

    static class ArrayHelper
    {
        /// <summary>
        /// Removes the first element equal to item; the array is left as it is when none is.
        /// </summary>
        public static void RemoveFirst<T>(ref T[] array, T item)
        {
            int index = Array.IndexOf(array, item);
            if (index < 0)
            {
                return;
            }

            var result = new T[array.Length - 1];
            Array.Copy(array, 0, result, 0, index);
            Array.Copy(array, index + 1, result, index, array.Length - index - 1);
            array = result;
        }
    }
}
