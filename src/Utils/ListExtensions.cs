using System.Collections.Generic;

namespace Firebase.Cloud.Messaging.Utils
{
    public static class ListExtensions
    {
        /// <summary>
        /// Returns a new list without the first <paramref name="start"/> items.
        /// </summary>
        public static List<T> Slice<T>(this List<T> list, int start)
        {
            return list.GetRange(start, list.Count - start);
        }
    }
}
