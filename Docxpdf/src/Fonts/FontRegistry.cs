/*
 * Keeps a process-wide map from PDF font names to registered fonts, seeded with the standard
 * Helvetica variants and extended by RegisterTtf with TrueType faces loaded through TtfData.
 * Width, glyph and vertical-metric queries all go through Get, and unknown names fall back to a
 * standard Helvetica. Load results and load failures are cached per (path, index), and faces that
 * report the same PostScript name share one TtfData instance. FontLibraryDefaults separately
 * builds the ordered list of existing font directories: an app-local fonts folder, an environment
 * override, then the platform's usual folders.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace Docxpdf.Fonts;

/// <summary>Process-wide font database (TrueType + the 14 standard fonts).</summary>
public static class FontRegistry
{
    /// <summary>PDF name → font (BaseFont-derived names or registered family names).</summary>
    static readonly ConcurrentDictionary<string, RegFont> _fonts = new();
    /// <summary>
    /// Deduplicates loaded data by PostScript name, so registering the same face under two PDF
    /// names yields one TtfData.
    /// </summary>
    static readonly Dictionary<string, TtfData> _ttfByPsName = new();
    /// <summary>
    /// Each value is either the loaded TtfData or the failure message string, so a file that failed
    /// once is never read again.
    /// </summary>
    static readonly Dictionary<(string path, int index), object> _loaded = new();
    /// <summary>
    /// Sequence numbers handed out by NameFor, one per distinct (path, index); read and written
    /// only under _regLock.
    /// </summary>
    static readonly Dictionary<(string path, int index), int> _ids = new();
    /// <summary>
    /// Keyed by the requested font name, not the resolved font, so a fallback result is cached
    /// under the unknown name.
    /// </summary>
    static readonly ConcurrentDictionary<string, FontMetrics> _metrics = new();
    static readonly object _regLock = new();
    static readonly object _libLock = new();
    static FontLibrary? _library;

    /// <summary>
    /// Registers every standard Helvetica variant under its own name before any lookup, so the
    /// fallbacks in StringWidth and MetricsFor have something to resolve to.
    /// </summary>
    static FontRegistry()
    {
        foreach (var s in StandardFont.Helveticas)
            _fonts[s.Name] = new RegFont { Name = s.Name, Std = s };
    }

    /// <summary>PDF name of a built-in Helvetica variant for the given style.</summary>
    public static string Builtin(bool bold, bool italic) =>
        bold ? (italic ? "Helvetica-BoldOblique" : "Helvetica-Bold")
             : (italic ? "Helvetica-Oblique" : "Helvetica");

    /// <summary>
    /// Process-default font library, created on first use.
    /// </summary>
    public static FontLibrary Library
    {
        // The lock-free read serves the common case; the lock makes sure only one default
        // FontLibrary is created when several threads arrive first together.
        get
        {
            var lib = _library;
            if (lib != null) return lib;
            lock (_libLock)
                return _library ??= new FontLibrary(null);
        }
    }

    /// <summary>
    /// Replaces the process-default library. Already-registered fonts stay registered as-is.
    /// </summary>
    public static void SetLibrary(FontLibrary library)
    {
        lock (_libLock)
            _library = library ?? throw new ArgumentNullException(nameof(library));
    }

    /// <summary>
    /// Builds a PDF name from family, style letters and a per-face number, e.g. the first face
    /// seen, bold and not italic, of family Arial gives "Arial-B-1", and later calls for that same
    /// path and index keep returning 1.
    /// </summary>
    internal static string NameFor(FontFace face)
    {
        int n;
        lock (_regLock)
        {
            if (!_ids.TryGetValue((face.Path, face.Index), out n))
            {
                // Count + 1 yields 1, 2, 3… in first-seen order, since entries are never removed.
                n = _ids.Count + 1;
                _ids[(face.Path, face.Index)] = n;
            }
        }
        return $"{face.Family}-{(face.Bold ? "B" : "")}{(face.Italic ? "I" : "")}-{n}";
    }

    /// <summary>Loads a face's data; failures (also remembered) are a FontLoadException.</summary>
    static TtfData LoadTtf(string path, int index)
    {
        // Holds no lock itself; RegisterTtf calls it inside _regLock, which serialises the cache
        // updates.
        var k = (path, index);
        if (_loaded.TryGetValue(k, out var o))
        {
            if (o is TtfData t) return t;
            throw new FontLoadException((string)o);
        }
        try
        {
            var data = TtfData.Load(path, index);
            _loaded[k] = data;
            return data;
        }
        catch (Exception e)
        {
            // A FontLoadException keeps its own message; any other error is wrapped with the path
            // so the remembered text names the file.
            var msg = e is FontLoadException ? e.Message : $"Cannot load font {path}: {e.Message}";
            _loaded[k] = msg;
            throw new FontLoadException(msg);
        }
    }

    internal static void RegisterTtf(string name, FontFace face)
    {
        lock (_regLock)
        {
            // Loading comes before the duplicate-name check, so a failing file throws even when
            // the name is already registered.
            var ttf = LoadTtf(face.Path, face.Index);
            if (_fonts.ContainsKey(name)) return;
            if (_ttfByPsName.TryGetValue(ttf.PsName, out var existing)) ttf = existing;
            else _ttfByPsName[ttf.PsName] = ttf;
            _fonts[name] = new RegFont { Name = name, Ttf = ttf, Face = face };
        }
    }

    /// <summary>Registered font by PDF name (null if unknown).</summary>
    internal static RegFont? Get(string? fontName) =>
        fontName != null && _fonts.TryGetValue(fontName, out var f) ? f : null;

    internal static TtfData? TtfOf(string fontName) => Get(fontName)?.Ttf;

    /// <summary>Width of <paramref name="text"/> in points for the given font name.</summary>
    public static double StringWidth(string text, string fontName, double size)
    {
        text ??= "";
        var f = Get(fontName);
        if (f?.Ttf != null) return f.Ttf.StringWidth(text, size);
        return (f?.Std ?? StandardFont.Helveticas[0]).StringWidth(text, size);
    }

    /// <summary>
    /// Per-face vertical metrics, cached per font name.
    /// </summary>
    public static FontMetrics MetricsFor(string? fontName)
    {
        if (fontName != null && _metrics.TryGetValue(fontName, out var cached)) return cached;
        // Null or unknown names resolve to the font registered as "Helvetica", which the
        // null-forgiving operator assumes exists.
        var f = Get(fontName ?? "") ?? Get("Helvetica")!;
        FontMetrics m;
        if (f.Ttf != null)
        {
            // If the file scan fails, the face's own Ascent and Descent are read as thousandths of
            // the em, with the descent made positive.
            try { m = FontScan.ReadVerticalMetrics(f.Ttf.FileName, f.Ttf.SubfontIndex); }
            catch { m = new FontMetrics(f.Ttf.Ascent / 1000.0, Math.Abs(f.Ttf.Descent) / 1000.0, 0.15); }
        }
        else m = new FontMetrics(0.718, 207 / 1000.0, 0.15);
        // Null names are never cached, so they are recomputed on each call.
        if (fontName != null) _metrics[fontName] = m;
        return m;
    }

    /// <summary>Whether the font maps the Unicode code point to a glyph.</summary>
    public static bool HasGlyph(string fontName, int codePoint)
    {
        var f = Get(fontName);
        if (f == null) return false;
        // TrueType fonts answer from their cmap; standard fonts ask their built-in encoding.
        if (f.Ttf != null) return f.Ttf.CharToGlyph.ContainsKey(codePoint);
        return f.Std.Encodes(codePoint);
    }

    /// <summary>Face metadata for the font (null for non-system fonts).</summary>
    public static FontFace? FaceOf(string fontName) => Get(fontName)?.Face;
}

/// <summary>Candidate font directories per platform.</summary>
public static class FontLibraryDefaults
{
    static bool IsDir(string p)
    {
        try { return p.Length > 0 && Directory.Exists(p); }
        catch { return false; }
    }

    /// <summary>
    /// HOME takes priority; the user profile folder is used only when HOME is unset or empty.
    /// </summary>
    static string Home()
    {
        var home = Environment.GetEnvironmentVariable("HOME");
        if (string.IsNullOrEmpty(home)) home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return home ?? "";
    }

    /// <summary>
    /// Order matters to callers that search first-to-last: the app-local "fonts" folder, then
    /// DOCXPDF_FONT_DIRS entries, then system and user font folders for the current OS.
    /// </summary>
    public static List<string> SystemDirs()
    {
        var dirs = new List<string>();
        string? asmDir = null;
        try { asmDir = Path.GetDirectoryName(typeof(FontLibrary).Assembly.Location); }
        catch { }
        if (string.IsNullOrEmpty(asmDir)) asmDir = AppContext.BaseDirectory;
        dirs.Add(Path.Combine(asmDir ?? "", "fonts"));
        var configured = Environment.GetEnvironmentVariable("DOCXPDF_FONT_DIRS");
        // Entries are split on the platform path separator and added verbatim; empty or missing
        // entries are removed by the final filter.
        if (!string.IsNullOrEmpty(configured)) foreach (var p in configured.Split(Path.PathSeparator)) dirs.Add(p);
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
        {
            var windir = Environment.GetEnvironmentVariable("WINDIR");
            if (string.IsNullOrEmpty(windir)) windir = @"C:\Windows";
            dirs.Add(Path.Combine(windir, "Fonts"));
            var app = Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? "";
            dirs.Add(Path.Combine(app, "Microsoft", "Windows", "Fonts"));
        }
        else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
        {
            dirs.Add("/System/Library/Fonts");
            dirs.Add("/Library/Fonts");
            dirs.Add(Path.Combine(Home(), "Library", "Fonts"));
        }
        else
        {
            dirs.Add("/usr/share/fonts");
            dirs.Add("/usr/local/share/fonts");
            dirs.Add(Path.Combine(Home(), ".fonts"));
            dirs.Add(Path.Combine(Home(), ".local", "share", "fonts"));
        }
        // Only directories that exist survive, in their original order.
        return dirs.FindAll(IsDir);
    }

    /// <summary>Returns <paramref name="extra"/> followed by <see cref="SystemDirs"/>.</summary>
    public static List<string> WithSystemDirs(IEnumerable<string>? extra)
    {
        // Caller-supplied directories come first and are not checked for existence, unlike the
        // system ones.
        var r = new List<string>();
        if (extra != null) r.AddRange(extra);
        r.AddRange(SystemDirs());
        return r;
    }
}
