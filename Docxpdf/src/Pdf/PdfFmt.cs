/*
 * Turns numbers, names, strings and colours into PDF syntax text. The output does not depend on
 * the current culture. N writes numbers without exponents and with at most six decimals. Name
 * escapes name bytes as #XX. Text picks either a literal string or a UTF-16BE hex string, and
 * Literal escapes the bytes of a literal string. Color turns a hex RGB string into three
 * components from 0 to 1.
 */
using System;
using System.Globalization;
using System.Text;

namespace Docxpdf.Pdf;

/// <summary>Number/name/string formatting for PDF output. Numbers are
/// trimmed to ≤6 decimals, locale-independent, no exponents.</summary>
internal static class PdfFmt
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string N(double v)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) return "0";
        // Values this small round to zero at six decimals. Returning "0" here avoids printing "-0"
        // for tiny negatives.
        if (Math.Abs(v) < 5e-7) return "0";
        // Whole numbers go through long, so 12.0 prints as "12" rather than via the format string.
        // The 1e15 bound keeps the cast well inside the long range.
        if (v == Math.Floor(v) && Math.Abs(v) < 1e15) return ((long)v).ToString(Inv);
        // Rounds to six decimals and drops trailing zeros: 1.23456789 gives "1.234568" and 2.5
        // gives "2.5".
        string s = v.ToString("0.######", Inv);
        // A negative value that still rounds to zero can format as "-0", so it is normalised to
        // "0".
        if (s == "-0") return "0";
        return s;
    }

    public static void N(StringBuilder sb, double v) { sb.Append(N(v)); }

    public static string Name(string name)
    {
        var sb = new StringBuilder("/");
        foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
        {
            // Name characters are escaped as UTF-8 bytes. Bytes outside the printable range, and
            // PDF delimiters, become #XX. For example "My Font" gives "/My#20Font", and a null
            // name gives just "/".
            if (b < 33 || b > 126 || "#()<>[]{}/%".IndexOf((char)b) >= 0) sb.Append('#').Append(b.ToString("X2", Inv));
            else sb.Append((char)b);
        }
        return sb.ToString();
    }

    /// <summary>Literal string when ASCII-printable, else a UTF-16BE hex
    /// string (good enough for /Info metadata which modern readers take).</summary>
    public static string Text(string s)
    {
        bool ascii = true;
        if (s == null) s = "";
        // Tab, LF and CR count as ASCII here because Literal escapes them. Any other control
        // character, or anything above 126, forces hex.
        foreach (char c in s) if ((c < 32 && c != '\t' && c != '\n' && c != '\r') || c > 126) { ascii = false; break; }
        if (ascii) return Literal(Encoding.ASCII.GetBytes(s));
        var sb = new StringBuilder("<FEFF");
        // Each UTF-16 code unit becomes four hex digits after the FEFF byte-order mark, so "é"
        // gives "<FEFF00E9>". Surrogate pairs pass through as two units.
        foreach (char c in s) sb.Append(((int)c).ToString("X4", Inv));
        return sb.Append('>').ToString();
    }

    public static string Literal(System.Collections.Generic.IEnumerable<byte> bytes)
    {
        var sb = new StringBuilder("(");
        foreach (byte b in bytes)
        {
            if (b == '(') sb.Append("\\(");
            else if (b == ')') sb.Append("\\)");
            else if (b == '\\') sb.Append("\\\\");
            else if (b == '\r') sb.Append("\\r");
            else if (b == '\n') sb.Append("\\n");
            else if (b < 32 || b > 126) sb.Append('\\').Append(Convert.ToString(b, 8).PadLeft(3, '0'));
            else sb.Append((char)b);
        }
        return sb.Append(')').ToString();
    }

    public static (double, double, double) Color(string hex)
    {
        string h = string.IsNullOrEmpty(hex) ? "000000" : hex;
        // Only the last six digits are kept, so "FF336699" reads as "336699".
        if (h.Length > 6) h = h.Substring(h.Length - 6);
        h = h.Trim();
        int n = 0;
        if (h.Length == 0) return (0, 0, 0);
        foreach (char c in h)
        {
            int v = c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
            // A single non-hex character makes the whole colour black rather than being partly
            // parsed.
            if (v < 0) return (0, 0, 0);
            n = n * 16 + v;
        }
        // For "FF8000", n is 0xFF8000, giving (1.0, 128/255 ≈ 0.502, 0.0). Shorter strings fill
        // the low bytes first, so "F" gives (0, 0, 15/255).
        return (((n >> 16) & 0xff) / 255.0, ((n >> 8) & 0xff) / 255.0, (n & 0xff) / 255.0);
    }
}
