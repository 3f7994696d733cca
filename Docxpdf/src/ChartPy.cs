using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Docxpdf.Util;
using Docxpdf.Fonts;

namespace Docxpdf {
/// <summary>Python built-ins and string operations behavioural aliases.</summary>
internal static class ChartPy {
    /// <summary>
    /// The first element seeds the result, so a NaN in first place is returned, while later NaNs
    /// lose every comparison. An empty sequence throws.
    /// </summary>
    public static double Max(IEnumerable<double> xs){
        bool first=true;
        double best=0;
        foreach(var x in xs){ if(first){ best=x; first=false;} else if(x>best) best=x; }
        if(first) throw new InvalidOperationException("max() arg is an empty sequence");
        return best;
    }
    public static double Min(IEnumerable<double> xs){
        bool first=true;
        double best=0;
        foreach(var x in xs){ if(first){ best=x; first=false;} else if(x<best) best=x; }
        if(first) throw new InvalidOperationException("min() arg is an empty sequence");
        return best;
    }
    /// <summary>
    /// Returns a unless b is strictly greater, so a NaN in a is kept and a NaN in b is dropped.
    /// </summary>
    public static double Max2(double a,double b){ return b>a?b:a; }
    public static double Min2(double a,double b){ return b<a?b:a; }
    /// <summary>Python s[:n] and s[0:n]: the first at most n code points, by code point.</summary>
    public static string Head(string s,int n){
        StringBuilder sb=new StringBuilder();
        int c=0;
        foreach(var cp in Py.CodePoints(s)){
            // When n is zero or negative, the result is empty. Counting by code point keeps
            // surrogate pairs whole.
            if(c++>=n) break;
            sb.Append(NumFmt.PyChr(cp));
        }
        return sb.ToString();
    }
    /// <summary>Python len(s) for a string: its number of code points.</summary>
    public static int Len(string s){
        int n=0;
        foreach(var cp in Py.CodePoints(s)) n++;
        return n;
    }
    /// <summary>
    /// Python int(c, 16).  int() strips surrounding whitespace, an
    /// optional sign, an optional "0x", and allows "_" between digits; it raises ValueError
    /// when what then remains is empty or not a valid number.
    /// </summary>
    public static string HexColor(string c){
        string s=c.Trim();
        if(s.StartsWith("+")) s=s.Substring(1);
        if(s.StartsWith("0x") || s.StartsWith("0X")) s=s.Substring(2);
        s=s.Replace("_","");
        // Stripping the prefix can leave nothing, as with "0x" or "_". That raises, the way int()
        // does.
        if(s.Length==0) throw new FormatException("invalid literal for int() with base 16");
        long v=0;
        foreach(var ch in s){
            int d;
            if(ch>='0'&&ch<='9') d=ch-'0';
            else if(ch>='a'&&ch<='f') d=ch-'a'+10;
            else if(ch>='A'&&ch<='F') d=ch-'A'+10;
            else throw new FormatException("invalid literal for int() with base 16");
            // Only the low 24 bits become the colour, so extra leading digits drop out. "1FF8040"
            // gives r=FF, g=80, b=40, which is "FF8040".
            v=((v<<4)|d)&0xFFFFFFFFFFFFL;
        }
        long r=(v>>16)&255, g=(v>>8)&255, b=v&255;
        return r.ToString("X2",CultureInfo.InvariantCulture)+
            g.ToString("X2",CultureInfo.InvariantCulture)+
            b.ToString("X2",CultureInfo.InvariantCulture);
    }
    /// <summary>Python {:0.0f}.format(v): fixed, no grouping, ties to even.</summary>
    public static string Pct0f(double v){ return PyF.Fixed(v,0,false); }
    /// <summary>Python {:0.12g}.format(v).</summary>
    public static string Pct12g(double v){ return PyF.G(v,12); }
    /// <summary>
    /// Python math.floor(v) where the result is used as an integer: a non-finite value raises.
    /// </summary>
    public static int PyMathFloor(double v){
        // A NaN or infinite value throws before the integer cast.
        if(double.IsNaN(v) || double.IsInfinity(v)) throw new OverflowException("cannot convert float to integer");
        return (int)Math.Floor(v);
    }
    /// <summary>10 raised to the power k.</summary>
    public static double Pow10(int k){
        if(k<0) return Math.Pow(10.0,k);
        return Math.Pow(10.0,k);
    }
}
}
