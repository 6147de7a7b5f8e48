using System.Collections.Generic;
using System.Linq;

namespace DorlaTor.Core.Misc
{
    /// <summary>
    /// Compares two sequences as multisets: the same elements, each as many times, in any order.
    /// Two nulls are equal; a null and a sequence are not.
    /// </summary>
    public class MultiSetComparer<T> : IEqualityComparer<IEnumerable<T>>
    {
        private readonly IEqualityComparer<T> _elementComparer;

        public MultiSetComparer(IEqualityComparer<T> elementComparer = null)
        {
            _elementComparer = elementComparer ?? EqualityComparer<T>.Default;
        }

        public bool Equals(IEnumerable<T> first, IEnumerable<T> second)
        {
            if (first == null || second == null)
            {
                return first == null && second == null;
            }

            var counts = new Dictionary<T, int>(_elementComparer);
            int nulls = 0;
            foreach (var element in first)
            {
                if (element == null)
                    nulls++;
                else
                    counts[element] = counts.TryGetValue(element, out var count) ? count + 1 : 1;
            }

            foreach (var element in second)
            {
                if (element == null)
                {
                    if (--nulls < 0)
                        return false;
                }
                else if (!counts.TryGetValue(element, out var count) || count == 0)
                {
                    return false;
                }
                else
                {
                    counts[element] = count - 1;
                }
            }

            return nulls == 0 && counts.Values.All(count => count == 0);
        }

        public int GetHashCode(IEnumerable<T> sequence)
        {
            // Order-independent: the sum of the elements' hashes.
            return sequence == null ? 0 : sequence.Aggregate(0, (hash, element) => unchecked(hash + (element == null ? 0 : _elementComparer.GetHashCode(element))));
        }
    }
}
