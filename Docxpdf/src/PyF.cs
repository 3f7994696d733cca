using System;
using System.Collections.Generic;
using System.Globalization;
using Docxpdf.Parser;

namespace Docxpdf
{
    /// <summary>Python float semantics: formatting, parsing and summing as the charts expect.</summary>
    internal static class PyF
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Python's '{:.Nf}', or '{:,.Nf}' with grouping.</summary>
        public static string Fixed(double v, int places, bool grouping)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return Special(v);
            return v.ToString((grouping ? "N" : "F") + places.ToString(Inv), Inv);
        }

        /// <summary>Python's '%.Ng': N significant digits, exponent form below 1e-4 or at 10**N and above.</summary>
        public static string G(double v, int prec)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return Special(v);
            if (prec == 0) prec = 1;
            string e = v.ToString("E" + (prec - 1).ToString(Inv), Inv);
            int exp = int.Parse(e.Substring(e.IndexOf('E') + 1), Inv);
            if (exp >= -4 && exp < prec)
                return StripZeros(v.ToString("F" + (prec - 1 - exp).ToString(Inv), Inv));
            string mant = StripZeros(e.Substring(0, e.IndexOf('E')));
            return mant + "e" + (exp < 0 ? "-" : "+") + Math.Abs(exp).ToString("00", Inv);
        }

        /// <summary>Python's float(s) without raising.</summary>
        public static bool TryParse(string s, out double v) => PyX.TryFloat(s, out v);

        /// <summary>Python's float(s); a string it rejects is a FormatException (ValueError).</summary>
        public static double Parse(string s)
            => PyX.TryFloat(s, out double v) ? v : throw new FormatException("could not convert string to float: '" + s + "'");

        /// <summary>Python's sum() of floats.</summary>
        public static double Sum(IEnumerable<double> items) => PyX.Sum(items);

        static string Special(double v) => double.IsNaN(v) ? "nan" : v > 0 ? "inf" : "-inf";

        static string StripZeros(string s)
            => s.IndexOf('.') < 0 ? s : s.TrimEnd('0').TrimEnd('.');
    }
}
