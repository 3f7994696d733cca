/*
 * Matches keys by object identity using ReferenceEquals and the runtime identity hash, ignoring
 * any Equals or GetHashCode overrides.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Docxpdf.Util;

/// <summary>Reference-equality comparer (Python `is` semantics for dict keys).</summary>
internal sealed class RefComparer : IEqualityComparer<object>
{
    public static readonly RefComparer Instance = new RefComparer();
    public bool Equals(object? x, object? y) => ReferenceEquals(x, y);
    public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
}
