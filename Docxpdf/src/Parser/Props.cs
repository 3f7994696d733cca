using System.Collections.Generic;

namespace Docxpdf.Parser
{
    /// <summary>
    /// Heterogeneous property bag for run- and paragraph-level properties, after Python's
    /// <c>dict</c> with mixed values (number, bool, string, XElement, list or null).
    /// </summary>
    internal sealed class Props : Dictionary<string, object?>
    {
        public Props() { }
        public Props(Props other) : base(other) { }

        public bool Has(string key) => ContainsKey(key);

        /// <summary>
        /// Returns null both for a missing key and a stored null; Has tells the two apart.
        /// </summary>
        public object? Val(string key) => TryGetValue(key, out var v) ? v : null;

        /// <summary>
        /// Keys from other overwrite existing ones with the same name.
        /// </summary>
        public void Update(Props other)
        {
            foreach (var kv in other) this[kv.Key] = kv.Value;
        }
    }

    /// <summary>
    /// Lvl is nullable, so a reference without a level stays distinct from level 0.
    /// </summary>
    internal sealed class NumRef
    {
        public readonly string Id;
        public readonly int? Lvl;
        public NumRef(string id, int? lvl) { Id = id; Lvl = lvl; }
    }
}
