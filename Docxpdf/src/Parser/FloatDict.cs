using System.Collections;
using System.Collections.Generic;

namespace Docxpdf.Parser
{
    /// <summary>
    /// A float-keyed map that uses <b>exact float equality</b> (<c>==</c>) on its keys, mirroring
    /// Python's <c>dict</c> float-key semantics. Entries are kept in a plain
    /// <c>List&lt;KeyValuePair&lt;double, T&gt;&gt;</c> in insertion order; lookups are a linear search.
    /// </summary>
    internal sealed class FloatDict<TV>
    {
        private readonly List<KeyValuePair<double, TV>> _items = new();

        public FloatDict() { }
        /// <summary>
        /// Copies the entries; values of reference type are shared with the source, not cloned.
        /// </summary>
        public FloatDict(FloatDict<TV> other) => _items.AddRange(other._items);

        /// <summary>
        /// Exact == means 0.0 and -0.0 share one entry. A NaN key never matches, so each NaN store
        /// appends a new entry and Remove(NaN) does nothing.
        /// </summary>
        private int IndexOf(double k)
        {
            for (int i = 0; i < _items.Count; i++)
                if (_items[i].Key == k) return i;
            return -1;
        }

        public TV this[double k]
        {
            set
            {
                int i = IndexOf(k);
                // An update keeps the stored key, so after setting 0.0 and then -0.0 the key is
                // still 0.0.
                if (i >= 0) _items[i] = new KeyValuePair<double, TV>(_items[i].Key, value);
                else _items.Add(new KeyValuePair<double, TV>(k, value));
            }
        }

        public void Remove(double k)
        {
            int i = IndexOf(k);
            if (i >= 0) _items.RemoveAt(i);
        }

        public IEnumerable<KeyValuePair<double, TV>> Items => _items;
        public IEnumerable<TV> Values
        {
            get
            {
                foreach (var kv in _items)
                    yield return kv.Value;
            }
        }
    }
}
