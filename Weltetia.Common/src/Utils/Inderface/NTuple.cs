using System.Collections.Generic;
using System.Linq;

namespace Weltetia.Common.Utils.Inderface
{
    /// <summary>
    /// A key of several values that equals another key with equal values in the same order
    /// (used to group rows by several columns).
    /// </summary>
    public class NTuple<T>
    {
        public T[] Values { get; private set; }

        public NTuple(IEnumerable<T> values)
        {
            Values = values.ToArray();
        }

        public override bool Equals(object obj)
        {
            NTuple<T> other = obj as NTuple<T>;
            return other != null && Values.SequenceEqual(other.Values);
        }

        public override int GetHashCode()
        {
            int hash = 17;
            foreach (T value in Values)
            {
                hash = hash * 31 + (value == null ? 0 : value.GetHashCode());
            }
            return hash;
        }
    }
}
