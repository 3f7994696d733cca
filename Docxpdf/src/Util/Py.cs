/*
 * Static helpers that give Python-like behaviour: invariant-culture number parsing and formatting,
 * floor division and a modulo whose sign follows the divisor, code-point iteration, string
 * repetition, and byte-array slicing and searching that clamp indexes instead of throwing. The
 * members share no state beyond the culture Inv, which parsing and formatting use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Docxpdf.Util;

/// <summary>
/// Small helpers that reproduce the Python semantics the code depends on
/// (float formatting, division, bytes/str slicing).
/// </summary>
internal static class Py
{
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static double Clamp(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);
    public static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);

    /// <summary>
    /// A null key returns dflt at once and never reaches TryGetValue.
    /// </summary>
    public static TV Get<TK, TV>(this IDictionary<TK, TV> d, TK key, TV dflt = default!)
        => key != null && d.TryGetValue(key, out var v) ? v : dflt;

    public static bool TryFloat(string? s, out double v)
    {
        v = 0;
        if (s == null) return false;
        s = s.Trim();
        if (s.Length == 0) return false;
        // NumberStyles.Float accepts the invariant NaN and Infinity symbols, so those values are
        // rejected after parsing.
        return double.TryParse(s, NumberStyles.Float, Inv, out v) && !double.IsNaN(v) && !double.IsInfinity(v);
    }

    public static bool TryInt(string? s, out int v)
    {
        v = 0;
        if (s == null) return false;
        s = s.Trim();
        if (s.Length == 0) return false;
        // Parses as a long and then saturates, so "3000000000" gives int.MaxValue; decimals,
        // separators and values beyond the long range fail.
        if (long.TryParse(s, NumberStyles.AllowLeadingSign, Inv, out var l))
        {
            v = l > int.MaxValue ? int.MaxValue : (l < int.MinValue ? int.MinValue : (int)l);
            return true;
        }
        return false;
    }

    /// <summary>Round-trip string form of a double.</summary>
    public static string F(double v) => v.ToString("R", Inv);

    /// <summary>Bankers-style rounding matching Python round() to nearest int.</summary>
    public static int Round(double v) => (int)Math.Round(v, MidpointRounding.ToEven);

    /// <summary>Python floor division for ints (// with step != 0).</summary>
    public static int FloorDiv(int a, int b) => (int)Math.Floor((double)a / b);

    /// <summary>Python modulo for ints: result has the sign of the divisor.</summary>
    public static int Mod(int a, int b)
    {
        var r = a % b;
        // Moves a nonzero remainder to the divisor's sign: Mod(-7,3) gives -1+3=2, and Mod(7,-3)
        // gives 1-3=-2.
        return (r == 0 || (r > 0) == (b > 0)) ? r : r + b;
    }

    public static double Mod(double a, double b)
    {
        // Same rule for doubles: Mod(-1.5,1) gives -0.5+1=0.5.
        var r = a % b;
        return (r == 0 || (r > 0) == (b > 0)) ? r : r + b;
    }

    /// <summary>str.isdigit() on ASCII input.</summary>
    public static bool IsDigits(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        foreach (var ch in s)
            if (ch < '0' || ch > '9') return false;
        return true;
    }

    /// <summary>
    /// Clamps first, so 300 becomes "FF" and -5 becomes "00", always as two uppercase digits.
    /// </summary>
    public static string Hex2(int v) => Clamp(v, 0, 255).ToString("X2", Inv);

    /// <summary>Iterate string as code points (like Python str iteration).</summary>
    public static IEnumerable<int> CodePoints(string s)
    {
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // Only a well-formed pair is combined; an unpaired surrogate is yielded as its own
            // code unit value.
            if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            {
                yield return char.ConvertToUtf32(c, s[i + 1]);
                // Skips the low surrogate that was just consumed.
                i++;
            }
            else
                yield return c;
        }
    }

    /// <summary>str * n.</summary>
    public static string Repeat(string s, int n) => n <= 0 || s.Length == 0 ? "" : new StringBuilder(s.Length * n).Insert(0, s, n).ToString();

    /// <summary>Safe byte[] slice (Python bytes slicing never throws).</summary>
    public static byte[] Slice(byte[] data, int start, int length)
    {
        // Clamps instead of throwing: with 10 bytes, start 8 and length 5 give 2 bytes, and start
        // -3 becomes 0.
        if (start < 0) start = 0;
        if (start > data.Length) start = data.Length;
        if (length < 0) length = 0;
        if (start + length > data.Length) length = data.Length - start;
        var r = new byte[length];
        Buffer.BlockCopy(data, start, r, 0, length);
        return r;
    }

    public static bool StartsWith(byte[] data, int offset, byte[] prefix)
    {
        // An out-of-range offset gives false instead of throwing, and an empty prefix matches at
        // any offset from 0 to Length.
        if (offset < 0 || offset + prefix.Length > data.Length) return false;
        for (int i = 0; i < prefix.Length; i++)
            if (data[offset + i] != prefix[i]) return false;
        return true;
    }

    /// <summary>bytes.find with optional start/end.</summary>
    public static int IndexOf(byte[] data, byte[] needle, int start = 0, int end = -1)
    {
        // The default end of -1, or any end beyond the array, means the whole array; a negative
        // start is raised to 0 in the loop.
        if (end < 0 || end > data.Length) end = data.Length;
        // The last candidate is end minus the needle length, so a match lies wholly before end; an
        // empty needle matches at the first candidate.
        for (int i = Math.Max(0, start); i <= end - needle.Length; i++)
        {
            int j = 0;
            while (j < needle.Length && data[i + j] == needle[j]) j++;
            if (j == needle.Length) return i;
        }
        return -1;
    }

    /// <summary>bytes.rfind</summary>
    public static int LastIndexOf(byte[] data, byte[] needle)
    {
        // Scans backwards from the last possible start; a needle longer than the data never enters
        // the loop, and an empty needle returns data.Length.
        for (int i = data.Length - needle.Length; i >= 0; i--)
        {
            int j = 0;
            while (j < needle.Length && data[i + j] == needle[j]) j++;
            if (j == needle.Length) return i;
        }
        return -1;
    }

    /// <summary>
    /// Encoding.ASCII replaces each non-ASCII character with '?'.
    /// </summary>
    public static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);
}
