using System.Collections.Generic;

namespace DorlaTor.Core.Extensions
{
    public static class ListExtensions
    {
        /// <summary>A new list: the items of the list followed by the given ones.</summary>
        public static IList<T> AppendRange<T>(this IList<T> list, IEnumerable<T> items)
        {
            var result = new List<T>(list);
            result.AddRange(items);
            return result;
        }
    }
}
