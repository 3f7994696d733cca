/// <summary>
/// EMF and WMF pictures: the record stream is checked when the file is loaded, and Draw plays the
/// GDI drawing records (shapes, paths, clipping, text and DIB bitmaps) onto a PdfCanvas.
/// </summary>
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Docxpdf.Fonts;
using Docxpdf.Pdf;
using Docxpdf.Util;

namespace Docxpdf.Imaging;

/// <summary>
/// Holds the raw file bytes and a record index that LoadMetafile builds once. Each Draw creates a
/// new Player that replays the index from the first record, so the device context, object table and
/// path never carry over between calls. Decoded bitmaps are the one exception: they stay in
/// _bitmaps from one Draw to the next.
/// </summary>
public sealed class Metafile : Vector
{
    /// <summary>
    /// The whole file as loaded. Both the loader and Player read records from it by offset, and
    /// _emf decides which record decoder Player uses.
    /// </summary>
    readonly byte[] _d;
    readonly bool _emf;
    /// <summary>Each record's offset, byte length and type (EMF) or function number (WMF).</summary>
    readonly List<(int Off, int Size, int Type)> _recs = new();
    /// <summary>
    /// The picture frame: for EMF in reference-device pixels (rclFrame turned from 0.01 mm), for
    /// WMF in logical units (the placeable bounding box, else the first window).
    /// </summary>
    double _fl, _ft, _fr, _fb;
    /// <summary>Reference-device pixels per millimetre, used by the fixed EMF map modes.</summary>
    double _pxPerMmX = 96 / 25.4, _pxPerMmY = 96 / 25.4;
    /// <summary>Placeable WMF logical units per inch, 0 when unknown.</summary>
    int _inch;
    /// <summary>
    /// Crop fractions cut from the left, top, right and bottom, each a share of the full picture
    /// size. They stay 0 when no usable crop was given, and in that case Draw adds no clip.
    /// </summary>
    double _cl, _ct, _cr, _cb;
    /// <summary>Bitmaps decoded at the first Draw, keyed by record offset (null when unreadable).</summary>
    readonly Dictionary<int, RasterImage> _bitmaps = new();

    Metafile(byte[] data, bool emf) { _d = data; _emf = emf; }

    /// <summary>
    /// Returns null for null data, for a stream that fails the checks in LoadEmf or LoadWmf, and
    /// for any header read past the array, because the readers throw InvalidDataException, which is
    /// caught here. The EMF loader is used only when the buffer holds at least 88 bytes, the first
    /// record is type 1 and the 32-bit value at offset 40 matches; anything else is tried as WMF.
    /// </summary>
    public static Metafile LoadMetafile(byte[] data, Dictionary<string, double> crop)
    {
        if (data == null) return null;
        Metafile m;
        try
        {
            m = data.Length >= 88 && U32(data, 0) == 1 && U32(data, 40) == 0x464D4520 ? LoadEmf(data) : LoadWmf(data);
        }
        catch (InvalidDataException) { return null; }
        if (m == null) return null;
        if (crop != null)
        {
            // Missing keys count as 0. Example: l 0.6 with r 0.5 leaves 1 - 1.1 = -0.1 of the
            // width, so the whole crop, t and b included, is dropped and the picture draws
            // uncropped.
            double l = crop.Get("l", 0.0), t = crop.Get("t", 0.0), r = crop.Get("r", 0.0), b = crop.Get("b", 0.0);
            // A crop that leaves nothing visible is ignored, as DrawImage does for bitmaps.
            if (1 - l - r > 0 && 1 - t - b > 0) { m._cl = l; m._ct = t; m._cr = r; m._cb = b; }
        }
        return m;
    }

    /// <summary>
    /// Splits the stream into records using each record's own size field. Every record must be at
    /// least 8 bytes, a multiple of 4, and must fit in the remaining data, or the whole file is
    /// rejected. The walk stops at the first type 14 record, and a file without one is rejected.
    /// The first record must be at least 88 bytes, because the frame, bounds and reference-device
    /// sizes are read from it.
    /// </summary>
    static Metafile LoadEmf(byte[] d)
    {
        var m = new Metafile(d, true);
        // nBytes beyond the data means the file was cut short.
        if (U32(d, 48) > (uint)d.Length) return null;
        bool eof = false;
        int off = 0;
        while (off + 8 <= d.Length)
        {
            int type = (int)U32(d, off);
            uint size = U32(d, off + 4);
            if (size < 8 || size % 4 != 0 || size > (uint)(d.Length - off)) return null;
            m._recs.Add((off, (int)size, type));
            off += (int)size;
            if (type == 14) { eof = true; break; }
        }
        if (!eof || m._recs[0].Size < 88) return null;
        int fl = I32(d, 24), ft = I32(d, 28), fr = I32(d, 32), fb = I32(d, 36);
        // Reference-device size in pixels and in millimetres. Example: 1920 by 1080 pixels over
        // 508 by 286 mm gives about 3.78 pixels per mm on both axes. If any of the four values is
        // zero or negative, the 96 dpi default stays.
        int devW = I32(d, 72), devH = I32(d, 76), mmW = I32(d, 80), mmH = I32(d, 84);
        if (devW > 0 && devH > 0 && mmW > 0 && mmH > 0)
        {
            m._pxPerMmX = devW / (double)mmW;
            m._pxPerMmY = devH / (double)mmH;
        }
        // The frame is used only if it has positive width and height. Example: fr 21000, which is
        // 210 mm, at the default 96/25.4 pixels per mm gives a right edge at 793.7 pixels.
        if (fr > fl && fb > ft)
        {
            // rclFrame is in 0.01 mm of the reference device.
            m._fl = fl / 100.0 * m._pxPerMmX; m._fr = fr / 100.0 * m._pxPerMmX;
            m._ft = ft / 100.0 * m._pxPerMmY; m._fb = fb / 100.0 * m._pxPerMmY;
        }
        else
        {
            // Without a frame the bounds, already in device pixels (inclusive), stand in.
            int bl = I32(d, 8), bt = I32(d, 12), br = I32(d, 16), bb = I32(d, 20);
            if (br < bl || bb < bt) return null;
            // The bounds are inclusive, so one is added to the right and bottom edges. Example:
            // bounds 0..99 give a frame 100 pixels wide.
            m._fl = bl; m._ft = bt; m._fr = br + 1; m._fb = bb + 1;
        }
        return m;
    }

    /// <summary>
    /// An optional 22-byte placeable header, recognised by a fixed 32-bit key at offset 0, supplies
    /// a bounding box in logical units and a units-per-inch value. After it comes an 18-byte
    /// standard header: its first word must be 1 or 2 and its second word must be 9. Each record
    /// then starts with a 32-bit size in 16-bit words, followed by a 16-bit function number.
    /// </summary>
    static Metafile LoadWmf(byte[] d)
    {
        var m = new Metafile(d, false);
        int off = 0;
        bool placeable = d.Length >= 22 && U32(d, 0) == 0x9AC6CDD7;
        if (placeable)
        {
            m._fl = I16(d, 6); m._ft = I16(d, 8); m._fr = I16(d, 10); m._fb = I16(d, 12);
            m._inch = U16(d, 14);
            off = 22;
        }
        if (off + 18 > d.Length) return null;
        int kind = U16(d, off), hdr = U16(d, off + 2);
        if ((kind != 1 && kind != 2) || hdr != 9) return null;
        off += 18;
        bool eof = false;
        double? wox = null, woy = null, wex = null, wey = null;
        while (off + 6 <= d.Length)
        {
            uint words = U32(d, off);
            int func = U16(d, off + 4);
            // A record needs at least three words, for its size and function number. The length
            // check is done in words against half the remaining bytes, so a huge count is rejected
            // before it is doubled into a byte size.
            if (words < 3 || words > (uint)(d.Length - off) / 2) return null;
            int size = (int)words * 2;
            m._recs.Add((off, size, func));
            // The first window is remembered for files without a placeable header.
            if (func == 0x020B && size >= 10 && wox == null) { woy = I16(d, off + 6); wox = I16(d, off + 8); }
            if (func == 0x020C && size >= 10 && wex == null) { wey = I16(d, off + 6); wex = I16(d, off + 8); }
            off += size;
            // Function 0 ends the list. Bytes after it are ignored, and a file that never reaches
            // it is rejected.
            if (func == 0) { eof = true; break; }
        }
        if (!eof) return null;
        // When there is no placeable header, or its box is empty, the frame comes from the first
        // window origin and extent. A missing or zero extent on either axis rejects the file.
        // _inch is cleared because it only describes the placeable box, so Player then uses its
        // 0.5 pt pixel width.
        if (!placeable || m._fr == m._fl || m._fb == m._ft)
        {
            if (wex == null || wex == 0 || wey == 0) return null;
            m._fl = wox ?? 0; m._ft = woy ?? 0;
            m._fr = m._fl + wex.Value; m._fb = m._ft + wey.Value;
            m._inch = 0;
        }
        return m;
    }

    /// <summary>
    /// Everything the player writes is bracketed by SaveState and RestoreState, so the clip,
    /// colours and line settings do not leak into the caller's page. Vertical example: h 100 with
    /// _ct and _cb both 0.1 gives fh 125 and oy = y - 12.5. Because PDF y runs upward, it is the
    /// bottom crop _cb that moves the origin below y.
    /// </summary>
    public override void Draw(PdfCanvas canvas, double x, double y, double w, double h)
    {
        // The whole picture is laid out so that its uncropped part fills the box; e.g. w 100 with
        // 0.1 cut from each side gives a full width of 125 starting 12.5 left of x.
        double fw = w / (1 - _cl - _cr), fh = h / (1 - _ct - _cb);
        double ox = x - _cl * fw, oy = y - _cb * fh;
        canvas.SaveState();
        // A clip is added only when there is a crop. The clip is the visible box itself, which
        // hides the parts of the enlarged full picture that lie outside it.
        if (_cl != 0 || _ct != 0 || _cr != 0 || _cb != 0)
        {
            var clip = canvas.BeginPath();
            clip.Rect(x, y, w, h);
            canvas.ClipPath(clip, false);
        }
        new Player(this, canvas, ox, oy, fw, fh).Run();
        canvas.RestoreState();
    }

    // ---------------------------------------------------------------- little-endian readers

    static uint U32(byte[] d, int o)
    {
        // Throwing instead of returning a value lets LoadMetafile and the Dib decoders treat any
        // read past the buffer as unreadable data through a single catch.
        if (o < 0 || o + 4 > d.Length) throw new InvalidDataException();
        return (uint)(d[o] | d[o + 1] << 8 | d[o + 2] << 16 | d[o + 3] << 24);
    }
    static int I32(byte[] d, int o) => (int)U32(d, o);
    static int U16(byte[] d, int o)
    {
        if (o < 0 || o + 2 > d.Length) throw new InvalidDataException();
        return d[o] | d[o + 1] << 8;
    }
    /// <summary>
    /// The cast to short sign-extends the value: the bytes FF FF read as -1, so WMF coordinates and
    /// extents can be negative.
    /// </summary>
    static int I16(byte[] d, int o) => (short)U16(d, o);

    /// <summary>COLORREF (red, green, blue, flags) as a hex RGB string.</summary>
    static string Color(uint c) => ((c & 0xFF) << 16 | (c & 0xFF00) | (c >> 16 & 0xFF)).ToString("X6");

    // ---------------------------------------------------------------- GDI objects and state

    sealed class Pen
    {
        public int Style;              // low nibble: 0 solid, 1 dash, 2 dot, 3 dash-dot, 4 dash-dot-dot, 5 null, 7 user
        public double Width;           // logical units; 0 is one device pixel
        public bool Cosmetic;          // always one device pixel wide
        public string Color = "000000";
        /// <summary>
        /// Dash lengths from an EXTCREATEPEN user style. SetupPen scales them by one device pixel
        /// for cosmetic pens and by Scale otherwise. The field is null for all other pens.
        /// </summary>
        public double[] User;
    }

    sealed class Brush
    {
        /// <summary>
        /// A null brush makes SetupBrush refuse to fill. Hatched and pattern brushes are reduced to
        /// a single solid Color by the records that create them.
        /// </summary>
        public bool Null;
        public string Color = "FFFFFF";
    }

    sealed class Font
    {
        /// <summary>
        /// Height is in logical units: a negative value is the em size, a positive value is the
        /// cell height, and 0 makes Text use 12 device pixels. Escapement is in tenths of a degree.
        /// A Weight of 600 or more counts as bold in FontName.
        /// </summary>
        public double Height;
        public int Escapement, Weight = 400, Charset;
        public bool Italic, Underline, Strike;
        public string Face = "";
    }

    /// <summary>2-D affine map: x' = x*A + y*C + E, y' = x*B + y*D + F (the GDI XFORM layout).</summary>
    readonly record struct Mx(double A, double B, double C, double D, double E, double F)
    {
        public static readonly Mx Identity = new(1, 0, 0, 1, 0, 0);
        /// <summary>p applied first, then q.</summary>
        public static Mx Mul(Mx p, Mx q) => new(
            p.A * q.A + p.B * q.C, p.A * q.B + p.B * q.D,
            p.C * q.A + p.D * q.C, p.C * q.B + p.D * q.D,
            p.E * q.A + p.F * q.C + q.E, p.E * q.B + p.F * q.D + q.F);
        /// <summary>
        /// The sign of Det tells whether the map keeps or flips orientation, and its size is the
        /// area scale. Example: sx 2 with sy -0.5 gives Det -1, so Scale is 1 and ArcSign is -1.
        /// </summary>
        public double Det => A * D - B * C;
    }

    /// <summary>One clip step in PDF space; a clip list is never changed once made.</summary>
    sealed record Clip(Shape Path, bool EvenOdd);

    /// <summary>The device context: everything SaveDC keeps and RestoreDC brings back.</summary>
    sealed class DC
    {
        /// <summary>
        /// Map mode 1 is the MM_TEXT default, with one logical unit per reference-device pixel. All
        /// extents start at 1, so window and viewport map 1:1 until a record sets them.
        /// </summary>
        public int MapMode = 1;
        public double WinOrgX, WinOrgY, WinExtX = 1, WinExtY = 1, VpOrgX, VpOrgY, VpExtX = 1, VpExtY = 1;
        public Mx World = Mx.Identity;
        public Pen Pen; public Brush Brush; public Font Font;
        public string TextColor = "000000", BkColor = "FFFFFF";
        /// <summary>
        /// BkMode starts at 2, so text gets a filled background cell until a record selects another
        /// mode. FillMode 1 means even-odd, because only the value 2 selects nonzero winding in
        /// Paint and SELECTCLIPPATH.
        /// </summary>
        public int BkMode = 2, TextAlign, FillMode = 1;
        public bool Clockwise;
        /// <summary>
        /// A null Clip means no clip at all. A list is never edited once assigned; ClipWith always
        /// builds a new one.
        /// </summary>
        public List<Clip> Clip;
        public double CurX, CurY;
        /// <summary>
        /// This is a shallow copy: the saved DC shares the clip list and the selected pen, brush
        /// and font. Because clip lists are replaced rather than edited, a later clip change does
        /// not reach a saved copy.
        /// </summary>
        public DC Clone() => (DC)MemberwiseClone();
    }

    /// <summary>A path recorded in PDF coordinates, so it can be painted, clipped or combined.</summary>
    sealed class Shape
    {
        /// <summary>
        /// Each op is 'm', 'l', 'c' or 'h', with its points already in PDF coordinates. A shape
        /// therefore keeps its place even if the mapping changes later, and it can be replayed as a
        /// clip any number of times.
        /// </summary>
        public readonly List<(char Op, double[] P)> Ops = new();
        public void MoveTo((double X, double Y) p) => Ops.Add(('m', new[] { p.X, p.Y }));
        public void LineTo((double X, double Y) p) => Ops.Add(('l', new[] { p.X, p.Y }));
        public void CurveTo((double X, double Y) a, (double X, double Y) b, (double X, double Y) c)
            => Ops.Add(('c', new[] { a.X, a.Y, b.X, b.Y, c.X, c.Y }));
        public void Close() => Ops.Add(('h', null));
        public bool Empty => Ops.Count == 0;
        /// <summary>
        /// Builds a new PdfPath on every call. Any op other than 'm', 'l' or 'c' is written as a
        /// close.
        /// </summary>
        public PdfPath ToPdf()
        {
            var p = new PdfPath();
            foreach (var (op, v) in Ops)
            {
                if (op == 'm') p.MoveTo(v[0], v[1]);
                else if (op == 'l') p.LineTo(v[0], v[1]);
                else if (op == 'c') p.CurveTo(v[0], v[1], v[2], v[3], v[4], v[5]);
                else p.Close();
            }
            return p;
        }
    }

    // ---------------------------------------------------------------- the player

    sealed class Player
    {
        readonly Metafile _mf;
        readonly byte[] _d;
        readonly PdfCanvas _c;
        /// <summary>
        /// The lower-left corner and size, in points, of the full uncropped picture box from Draw.
        /// The WMF mapping and Outside are built from these values.
        /// </summary>
        readonly double _ox, _oy, _fw, _fh;
        /// <summary>EMF reference-device pixels to PDF points (frame onto the full box).</summary>
        readonly Mx _dev;
        /// <summary>One device pixel in points: the width of cosmetic pens.</summary>
        readonly double _px;
        /// <summary>
        /// The current device context and the SaveDC stack. RestoreDC replaces _dc with a popped
        /// copy rather than copying fields back.
        /// </summary>
        DC _dc = new DC();
        readonly Stack<DC> _saved = new();
        /// <summary>
        /// The current logical-to-PDF map. Remap rebuilds it, and every T call reads it, so each
        /// record that changes the window, viewport, map mode or world transform calls Remap before
        /// anything is drawn.
        /// </summary>
        Mx _m;
        /// <summary>
        /// The handle table. EMF records store an object under the handle number they carry; WMF
        /// records go through AddObject. Values are a Pen, a Brush, a Font, or a placeholder string
        /// that Select ignores.
        /// </summary>
        readonly Dictionary<int, object> _objs = new();
        // Path bracket: _path holds the figures from BeginPath until a paint or clip uses them.
        Shape _path;
        /// <summary>
        /// _bracket is true between BEGINPATH and ENDPATH. _figOpen says whether the current figure
        /// in the bracket is still open, so that line and curve records continue it without a new
        /// move.
        /// </summary>
        bool _bracket, _figOpen;
        // What the canvas currently has, so unchanged state is not written again.
        List<Clip> _emittedClip;
        bool _groupOpen;
        /// <summary>
        /// The last colour, dash, width, cap and join written to the canvas. Null or -1 means
        /// unknown, which forces the next setter to write its value.
        /// </summary>
        string _fillC, _strokeC, _dashKey;
        double _lw = -1;
        int _cap = -1, _join = -1;
        /// <summary>
        /// Set by Run before each record. The bounded readers below throw when a read would cross
        /// it.
        /// </summary>
        int _end;   // end of the current record, for bounds checks
        readonly Dictionary<string, string> _fontNames = new();

        /// <summary>
        /// Stock objects are shared across records and are never modified, because the create
        /// records always build new Pen and Brush instances.
        /// </summary>
        static readonly Pen BlackPen = new Pen();
        static readonly Pen WhitePen = new Pen { Color = "FFFFFF" };
        static readonly Pen NullPen = new Pen { Style = 5 };
        static readonly Brush NullBrush = new Brush { Null = true };
        static readonly Font SystemFont = new Font();

        /// <summary>
        /// The DC starts with a black pen, a white solid brush and the system font. For EMF the DC
        /// keeps MM_TEXT and _dev carries the frame onto the box; for WMF the window is set to the
        /// frame so that Remap stretches it onto the box.
        /// </summary>
        public Player(Metafile mf, PdfCanvas c, double ox, double oy, double fw, double fh)
        {
            _mf = mf; _d = mf._d; _c = c; _ox = ox; _oy = oy; _fw = fw; _fh = fh;
            _dc.Pen = BlackPen; _dc.Brush = new Brush(); _dc.Font = SystemFont;
            // Points per frame unit on each axis. EMF example: a frame 800 pixels wide drawn with
            // fw 400 gives kx 0.5. The frame's left edge lands on ox, and its top lands on oy +
            // fh.
            double kx = fw / (mf._fr - mf._fl), ky = fh / (mf._fb - mf._ft);
            if (mf._emf)
            {
                // Device y runs down and PDF y up: frame top goes to the box top.
                _dev = new Mx(kx, 0, 0, -ky, ox - mf._fl * kx, oy + fh + mf._ft * ky);
                _px = Math.Abs(kx);
            }
            else
            {
                // Map mode 8 with the window set to the frame. Pixel example: _inch 1440 with kx
                // 0.05 gives 1440 / 96 * 0.05 = 0.75 pt per pixel.
                _dc.MapMode = 8;
                _dc.WinOrgX = mf._fl; _dc.WinOrgY = mf._ft;
                _dc.WinExtX = mf._fr - mf._fl; _dc.WinExtY = mf._fb - mf._ft;
                // A screen pixel at 96 dpi in the picture's natural size; 0.5 pt when that is unknown.
                _px = mf._inch > 0 ? Math.Abs(mf._inch / 96.0 * kx) : 0.5;
            }
            Remap();
        }

        /// <summary>
        /// Plays the records in file order. An EMF stops at type 14, while a WMF plays every stored
        /// record, since the list already ends at function 0. Any state a record changed before
        /// throwing stays in effect for the records after it.
        /// </summary>
        public void Run()
        {
            foreach (var (off, size, type) in _mf._recs)
            {
                _end = off + size;
                try
                {
                    if (_mf._emf) { if (!Emf(off, type)) break; }
                    else Wmf(off + 6, type, off);
                }
                catch (InvalidDataException) { }   // a damaged record is skipped
            }
            // Closes the q group left open by the last SyncClip, which balances its SaveState.
            if (_groupOpen) _c.RestoreState();
        }

        // ---- bounded readers of the current record

        uint U32(int o) { if (o < 0 || o + 4 > _end) throw new InvalidDataException(); return Metafile.U32(_d, o); }
        int I32(int o) => (int)U32(o);
        int U16(int o) { if (o < 0 || o + 2 > _end) throw new InvalidDataException(); return Metafile.U16(_d, o); }
        int I16(int o) => (short)U16(o);
        /// <summary>
        /// Reinterprets the 32 bits as an IEEE single, which is how XFORM entries and AngleArc
        /// angles are stored.
        /// </summary>
        float F32(int o) => BitConverter.Int32BitsToSingle(I32(o));

        // ---- coordinate mapping

        /// <summary>Recomputes the logical-to-PDF map after any change to the mapping state.</summary>
        void Remap()
        {
            var dc = _dc;
            double sx, sy;
            if (!_mf._emf)
            {
                // A WMF window is mapped onto the picture box whatever the map mode says.
                sx = _fw / NonZero(dc.WinExtX); sy = -_fh / NonZero(dc.WinExtY);
                if (dc.MapMode == 7) Iso(ref sx, ref sy);
                // Example: window origin (0,0) and extent (1000,500) drawn into fw 200 and fh 100
                // give sx 0.2 and sy -0.2. Logical (0,0) then lands at (_ox, _oy + 100), the
                // top-left, and (1000,500) lands at (_ox + 200, _oy). With extent (1000,250) and
                // map mode 7, sy would be -0.4, and Iso reduces it to -0.2.
                _m = new Mx(sx, 0, 0, sy, _ox - dc.WinOrgX * sx, _oy + _fh - dc.WinOrgY * sy);
                return;
            }
            // Fixed map modes: logical units in millimetres, y up.
            double mm;
            switch (dc.MapMode)
            {
                case 2: mm = 0.1; break;            // MM_LOMETRIC
                case 3: mm = 0.01; break;           // MM_HIMETRIC
                case 4: mm = 0.254; break;          // MM_LOENGLISH
                case 5: mm = 0.0254; break;         // MM_HIENGLISH
                case 6: mm = 25.4 / 1440; break;    // MM_TWIPS
                default: mm = 0; break;
            }
            // Converts millimetres per unit into reference pixels per unit. Example: MM_LOMETRIC
            // at 3.78 pixels per mm gives 0.378 pixels per unit. The negative sy makes logical y
            // grow upward on the device.
            if (mm > 0) { sx = mm * _mf._pxPerMmX; sy = -mm * _mf._pxPerMmY; }
            else if (dc.MapMode == 7 || dc.MapMode == 8)
            {
                sx = dc.VpExtX / NonZero(dc.WinExtX); sy = dc.VpExtY / NonZero(dc.WinExtY);
                if (dc.MapMode == 7) Iso(ref sx, ref sy);
            }
            else { sx = 1; sy = 1; }                // MM_TEXT
            var page = new Mx(sx, 0, 0, sy, dc.VpOrgX - dc.WinOrgX * sx, dc.VpOrgY - dc.WinOrgY * sy);
            // The world transform is applied first, then the page map from window to viewport,
            // then _dev from device pixels to points. Mx.Mul applies its left argument first.
            _m = Mx.Mul(Mx.Mul(dc.World, page), _dev);
        }

        /// <summary>
        /// A zero extent counts as 1, so a record that zeroes an extent gives a 1:1 axis instead of
        /// an infinite scale.
        /// </summary>
        static double NonZero(double v) => v == 0 ? 1 : v;

        /// <summary>MM_ISOTROPIC keeps one unit equally long on both axes: the smaller scale wins.</summary>
        static void Iso(ref double sx, ref double sy)
        {
            // Example: sx 2 and sy -0.5 both become magnitude 0.5 and keep their signs, giving 0.5
            // and -0.5.
            double s = Math.Min(Math.Abs(sx), Math.Abs(sy));
            sx = Math.Sign(sx) * s; sy = Math.Sign(sy) * s;
        }

        (double X, double Y) T(double x, double y) => (x * _m.A + y * _m.C + _m.E, x * _m.B + y * _m.D + _m.F);

        /// <summary>Average length of one logical unit in points.</summary>
        double Scale => Math.Sqrt(Math.Abs(_m.Det));

        /// <summary>
        /// The y sign of the ellipse parameter that makes angles run counter-clockwise as seen:
        /// with PDF's y-up, a map that keeps orientation (det &gt; 0) needs +1.
        /// </summary>
        double ArcSign => _m.Det > 0 ? 1 : -1;

        // ---- canvas state

        void ResetCache() { _fillC = _strokeC = _dashKey = null; _lw = -1; _cap = _join = -1; }

        /// <summary>
        /// PDF clips only shrink, so each clip change closes the q group of the previous clip and
        /// opens a new one; paths are in PDF space, so no transform is lost with it.
        /// </summary>
        void SyncClip()
        {
            // Comparing references is enough, because a clip list is always replaced and never
            // edited.
            if (ReferenceEquals(_dc.Clip, _emittedClip)) return;
            // RestoreState drops the old clip together with any colour, width or dash set inside
            // the group, so the cached canvas state has to be forgotten as well.
            if (_groupOpen) { _c.RestoreState(); _groupOpen = false; ResetCache(); }
            if (_dc.Clip != null)
            {
                _c.SaveState();
                _groupOpen = true;
                ResetCache();
                // Each step intersects with the ones before it, so the list as a whole is the
                // intersection of its shapes.
                foreach (var cl in _dc.Clip) _c.ClipPath(cl.Path.ToPdf(), cl.EvenOdd);
            }
            _emittedClip = _dc.Clip;
        }

        void Fill(string color) { if (_fillC != color) { _c.SetFillColor(color); _fillC = color; } }

        /// <summary>
        /// Returns false, setting nothing, when no brush is selected or the brush is null, which
        /// turns a fill into nothing.
        /// </summary>
        bool SetupBrush()
        {
            var b = _dc.Brush;
            if (b == null || b.Null) return false;
            Fill(b.Color);
            return true;
        }

        bool SetupPen()
        {
            var p = _dc.Pen;
            if (p == null || (p.Style & 0xF) == 5) return false;
            // Example: a width of 3 logical units at Scale 0.5 gives 1.5 pt; a width of 1 at Scale
            // 0.2 gives 0.2, which is raised to _px. Cosmetic pens and pens of zero width are
            // always exactly _px.
            double w = p.Cosmetic || p.Width <= 0 ? _px : Math.Max(_px, p.Width * Scale);
            if (_strokeC != p.Color) { _c.SetStrokeColor(p.Color); _strokeC = p.Color; }
            if (_lw != w) { _c.SetLineWidth(w); _lw = w; }
            // Dash lengths follow the line width, as GDI's geometric pens do.
            double[] dash = (p.Style & 0xF) switch
            {
                1 => new[] { 3 * w, w },
                2 => new[] { w, w },
                3 => new[] { 3 * w, w, w, w },
                4 => new[] { 3 * w, w, w, w, w, w },
                7 when p.User != null => Array.ConvertAll(p.User, u => p.Cosmetic ? u * _px : u * Scale),
                _ => null,
            };
            // The dash array is compared as text, with "" for a solid line, so an unchanged
            // pattern is not written again. Example: style 1 at w 2 gives the key "6 2".
            string key = dash == null ? "" : string.Join(" ", dash);
            if (_dashKey != key) { _c.SetDash(dash); _dashKey = key; }
            // Thin pens have flat ends and mitred joins; wider ones take the style's end cap and
            // join, whose zero value is round.
            int cap = 0, join = 0;
            if (w > _px)
            {
                int ec = p.Style & 0xF00, jn = p.Style & 0xF000;
                // PDF cap codes are 0 butt, 1 round and 2 projecting square, and join codes are 0
                // miter, 1 round and 2 bevel. Style bits 0x100 give a square cap and 0x200 a flat
                // one. Join bits 0x1000 give bevel and 0x2000 miter. Anything else is round.
                cap = ec == 0x100 ? 2 : ec == 0x200 ? 0 : 1;
                join = jn == 0x1000 ? 2 : jn == 0x2000 ? 0 : 1;
            }
            if (_cap != cap) { _c.SetLineCap(cap); _cap = cap; }
            if (_join != join) { _c.SetLineJoin(join); _join = join; }
            return true;
        }

        /// <summary>
        /// The clip is synced before colours are set, because opening a new group clears the colour
        /// cache. Nothing is drawn when neither an active brush nor an active pen is available.
        /// Fill mode 2 selects nonzero winding; any other value gives even-odd.
        /// </summary>
        void Paint(Shape s, bool stroke, bool fill)
        {
            if (s == null || s.Empty) return;
            SyncClip();
            fill = fill && SetupBrush();
            stroke = stroke && SetupPen();
            if (!fill && !stroke) return;
            _c.DrawPath(s.ToPdf(), stroke, fill, _dc.FillMode != 2);
        }

        /// <summary>
        /// Fills with a fixed colour whatever brush is selected, always even-odd. It is used for
        /// backgrounds, pixels, region fills and black or white blits.
        /// </summary>
        void FillWith(Shape s, string color)
        {
            SyncClip();
            Fill(color);
            _c.DrawPath(s.ToPdf(), false, true, true);
        }

        // ---- figures (logical coordinates in, PDF path out)

        /// <summary>The open path bracket, or a fresh shape that the caller paints at once.</summary>
        Shape Target() => _bracket ? _path : new Shape();

        /// <summary>
        /// Inside a bracket the figure stays in _path to be painted later. Ending the open figure
        /// here makes the next line record start a new figure.
        /// </summary>
        void Done(Shape s, bool stroke, bool fill)
        {
            if (_bracket) { _figOpen = false; return; }
            Paint(s, stroke, fill);
        }

        /// <summary>
        /// An empty point list adds nothing but still returns the target shape. Passing s lets
        /// polypolygon records gather several figures into one shape, so the fill rule works across
        /// all of them in a single fill.
        /// </summary>
        Shape Poly(List<(double X, double Y)> pts, bool close, Shape s = null)
        {
            s ??= Target();
            if (pts.Count == 0) return s;
            s.MoveTo(T(pts[0].X, pts[0].Y));
            for (int i = 1; i < pts.Count; i++) s.LineTo(T(pts[i].X, pts[i].Y));
            if (close) s.Close();
            return s;
        }

        void RectFigure(Shape s, double l, double t, double r, double b)
            => Poly(new List<(double, double)> { (l, t), (r, t), (r, b), (l, b) }, true, s);

        /// <summary>Starts the figure at the current position when lines continue from it.</summary>
        Shape Continue()
        {
            var s = Target();
            // A new figure starts with a move to the current position, except inside a bracket
            // whose figure is still open, where the lines simply continue it.
            if (!_bracket || !_figOpen) s.MoveTo(T(_dc.CurX, _dc.CurY));
            _figOpen = true;
            return s;
        }

        void LinesTo(List<(double X, double Y)> pts)
        {
            if (pts.Count == 0) return;
            var s = Continue();
            foreach (var p in pts) s.LineTo(T(p.X, p.Y));
            (_dc.CurX, _dc.CurY) = pts[^1];
            if (!_bracket) Paint(s, true, false);
        }

        /// <summary>
        /// Example: PolyBezier with 7 points starts at point 0 and draws curves 1 to 3 and 4 to 6.
        /// PolyBezierTo with 6 points draws two curves starting from the current position. A
        /// trailing group of fewer than three points is ignored.
        /// </summary>
        void Beziers(List<(double X, double Y)> pts, bool fromCurrent)
        {
            Shape s;
            int i;
            if (fromCurrent) { s = Continue(); i = 0; }
            else
            {
                if (pts.Count == 0) return;
                s = Target(); s.MoveTo(T(pts[0].X, pts[0].Y)); i = 1;
            }
            for (; i + 2 < pts.Count; i += 3)
                s.CurveTo(T(pts[i].X, pts[i].Y), T(pts[i + 1].X, pts[i + 1].Y), T(pts[i + 2].X, pts[i + 2].Y));
            if (fromCurrent && pts.Count > 0) (_dc.CurX, _dc.CurY) = pts[^1];
            if (!_bracket) Paint(s, true, false);
            else if (!fromCurrent) _figOpen = false;
        }

        /// <summary>
        /// Bezier segments of an elliptical arc from parameter a0 sweeping da radians; sgn is the
        /// y sign of the parameter (see ArcSign). join draws a line to the start instead of moving.
        /// Geom.BezierArc puts angle u at (cx + rx cos u, cy + ry sin u), so the parameter t is
        /// the angle sgn * t.
        /// </summary>
        void ArcSegs(Shape s, double cx, double cy, double rx, double ry, double a0, double da, double sgn, bool join)
        {
            // Angles are converted to degrees and multiplied by sgn to suit BezierArc. From each
            // returned curve only entries 2 to 7 are used, as the two control points and the end
            // point, because each segment starts where the previous one ended.
            var curves = Geom.BezierArc(cx - rx, cy - ry, cx + rx, cy + ry, sgn * a0 * 180 / Math.PI, sgn * da * 180 / Math.PI);
            // The start point is computed here and passed through T separately, because the curves
            // are mapped point by point rather than as a path.
            var p0 = T(cx + rx * Math.Cos(a0), cy + sgn * ry * Math.Sin(a0));
            if (join) s.LineTo(p0); else s.MoveTo(p0);
            foreach (var c in curves) s.CurveTo(T(c[2], c[3]), T(c[4], c[5]), T(c[6], c[7]));
        }

        void Ellipse(double l, double t, double r, double b)
        {
            var s = Target();
            // A full 2π sweep from parameter 0 makes one closed outline. The sign only sets the
            // direction in which it is traced.
            ArcSegs(s, (l + r) / 2, (t + b) / 2, Math.Abs(r - l) / 2, Math.Abs(b - t) / 2, 0, 2 * Math.PI, -1, false);
            s.Close();
            Done(s, true, true);
        }

        void RoundRect(double l, double t, double r, double b, double cw, double ch)
        {
            double x1 = Math.Min(l, r), x2 = Math.Max(l, r), y1 = Math.Min(t, b), y2 = Math.Max(t, b);
            // Corner radii are half the given ellipse size, capped at half the box. Example: cw 40
            // on a box 30 wide gives rw = min(20, 15) = 15, so the two corner arcs meet.
            double rw = Math.Min(Math.Abs(cw) / 2, (x2 - x1) / 2), rh = Math.Min(Math.Abs(ch) / 2, (y2 - y1) / 2);
            var s = Target();
            const double Q = Math.PI / 2;
            // Top edge, then the corners clockwise as seen; with y down, parameter y sign -1.
            s.MoveTo(T(x1 + rw, y1));
            ArcSegs(s, x2 - rw, y1 + rh, rw, rh, Q, -Q, -1, true);
            ArcSegs(s, x2 - rw, y2 - rh, rw, rh, 0, -Q, -1, true);
            ArcSegs(s, x1 + rw, y2 - rh, rw, rh, -Q, -Q, -1, true);
            ArcSegs(s, x1 + rw, y1 + rh, rw, rh, Math.PI, -Q, -1, true);
            s.Close();
            Done(s, true, true);
        }

        /// <summary>Arc (kind 0), chord (1), pie (2) or ArcTo (3) in the box from the start to the end radial.</summary>
        void Arc(double l, double t, double r, double b, double xs, double ys, double xe, double ye, int kind)
        {
            // A box with zero width or height draws nothing and, for ArcTo, leaves the current
            // position unmoved.
            double cx = (l + r) / 2, cy = (t + b) / 2, rx = Math.Abs(r - l) / 2, ry = Math.Abs(b - t) / 2;
            if (rx == 0 || ry == 0) return;
            double sgn = ArcSign;
            // Both radials are measured in the ellipse's unit circle, and sgn makes the angle
            // count counter-clockwise as seen on the page.
            double a0 = Math.Atan2(sgn * (ys - cy) / ry, (xs - cx) / rx);
            double a1 = Math.Atan2(sgn * (ye - cy) / ry, (xe - cx) / rx);
            double da = a1 - a0;
            // Example: a0 = 0 and a1 = -π/2 counter-clockwise give da = -π/2 + 2π = 3π/2.
            // Clockwise, the same pair keeps -π/2. Equal radials give a full turn in either
            // direction.
            if (_dc.Clockwise) { while (da >= 0) da -= 2 * Math.PI; }
            else { while (da <= 0) da += 2 * Math.PI; }
            Shape s;
            if (kind == 3) s = Continue();
            else s = Target();
            // A pie starts at the centre, and ArcTo continues from the current position. For both,
            // the arc joins with a line to its start point.
            if (kind == 2) s.MoveTo(T(cx, cy));
            ArcSegs(s, cx, cy, rx, ry, a0, da, sgn, kind >= 2);
            if (kind == 1 || kind == 2) s.Close();
            if (kind == 3)
            {
                // The new current position is the arc's end point on the ellipse, not the radial
                // point (xe, ye).
                _dc.CurX = cx + rx * Math.Cos(a0 + da); _dc.CurY = cy + sgn * ry * Math.Sin(a0 + da);
                if (!_bracket) Paint(s, true, false);
                return;
            }
            Done(s, true, kind != 0);
        }

        /// <summary>
        /// Draws a circle arc of radius rad. A line always runs from the current position to the
        /// arc's start. A zero sweep draws only that line and leaves the current position at the
        /// start point.
        /// </summary>
        void AngleArc(double cx, double cy, double rad, double startDeg, double sweepDeg)
        {
            double sgn = ArcSign, a0 = startDeg * Math.PI / 180, da = sweepDeg * Math.PI / 180;
            var s = Continue();
            if (da != 0) ArcSegs(s, cx, cy, rad, rad, a0, da, sgn, true);
            _dc.CurX = cx + rad * Math.Cos(a0 + da); _dc.CurY = cy + sgn * rad * Math.Sin(a0 + da);
            if (!_bracket) Paint(s, true, false);
        }

        // ---- clipping

        /// <summary>A rectangle well around the picture, to clip to the outside of a shape.</summary>
        Shape Outside(Shape inner)
        {
            // The rectangle reaches one box size beyond the picture on every side, so a 100 by 100
            // box at (0,0) gives (-100,-100) to (200,200). Used as an even-odd clip, the inner
            // shape inside it becomes a hole.
            var s = new Shape();
            s.MoveTo((_ox - _fw, _oy - _fh)); s.LineTo((_ox + 2 * _fw, _oy - _fh));
            s.LineTo((_ox + 2 * _fw, _oy + 2 * _fh)); s.LineTo((_ox - _fw, _oy + 2 * _fh)); s.Close();
            s.Ops.AddRange(inner.Ops);
            return s;
        }

        /// <summary>Combines a shape into the clip with a GDI region mode (1 and, 4 diff, 5 copy).</summary>
        void ClipWith(Shape s, int mode, bool evenOdd)
        {
            // Mode 5 replaces the whole clip. Mode 1 appends the shape, and mode 4 appends its
            // outside. Any other mode leaves the clip untouched. Each change builds a new list,
            // which SyncClip then detects by reference.
            if (mode == 5) { _dc.Clip = new List<Clip> { new Clip(s, evenOdd) }; return; }
            var next = _dc.Clip == null ? new List<Clip>() : new List<Clip>(_dc.Clip);
            if (mode == 1) next.Add(new Clip(s, evenOdd));
            else if (mode == 4) next.Add(new Clip(Outside(s), true));
            else return;   // OR and XOR could only grow the clip: it is left as it is
            _dc.Clip = next;
        }

        /// <summary>
        /// The rectangle goes through the current map, so it is given in logical units, and it is
        /// clipped with the nonzero rule.
        /// </summary>
        void ClipRect(double l, double t, double r, double b, bool exclude)
        {
            var s = new Shape();
            RectFigure(s, l, t, r, b);
            ClipWith(s, exclude ? 4 : 1, false);
        }

        // ---- objects

        void Select(object o)
        {
            // Objects of any other type, such as placeholder strings or null from an unknown stock
            // index, leave the DC unchanged.
            if (o is Pen p) _dc.Pen = p;
            else if (o is Brush b) _dc.Brush = b;
            else if (o is Font f) _dc.Font = f;
        }

        /// <summary>
        /// Indices come from SELECTOBJECT with the high bit cleared. Stock brushes are created
        /// fresh on each call, while the stock pens and the system font are the shared statics.
        /// Unknown indices give null, which Select ignores.
        /// </summary>
        static object Stock(int n) => n switch
        {
            0 => new Brush { Color = "FFFFFF" },
            1 => new Brush { Color = "C0C0C0" },
            2 => new Brush { Color = "808080" },
            3 => new Brush { Color = "404040" },
            4 => new Brush { Color = "000000" },
            5 => NullBrush,
            6 => WhitePen,
            7 => BlackPen,
            8 => NullPen,
            10 or 11 or 16 => new Font { Face = "Courier New" },
            12 or 13 or 14 or 17 => SystemFont,
            18 => new Brush { Color = "FFFFFF" },
            19 => BlackPen,
            _ => null,
        };

        /// <summary>
        /// Pushes a copy, and the live _dc carries on being changed.
        /// </summary>
        void SaveDC() => _saved.Push(_dc.Clone());

        /// <summary>
        /// Example with three saves: n = -1 gives target 2, which restores the newest save; n = 1
        /// gives target 0, which discards the two newer saves and restores the first one, leaving
        /// the stack empty. Indices out of range are ignored.
        /// </summary>
        void RestoreDC(int n)
        {
            // Negative counts back from the newest save; positive names a save by its number.
            int target = n < 0 ? _saved.Count + n : n - 1;
            if (target < 0 || target >= _saved.Count) return;
            while (_saved.Count > target + 1) _saved.Pop();
            _dc = _saved.Pop();
            // The restored DC may carry a different window, viewport, map mode or world transform.
            Remap();
        }

        // ---- text

        string FontName(Font f)
        {
            // The cache key is face, bold and italic, so each combination is looked up once. A
            // missing face or a FontLoadException falls back to the built-in font of the same
            // style, and that fallback is cached too.
            bool bold = f.Weight >= 600;
            string key = f.Face + "|" + bold + "|" + f.Italic;
            if (_fontNames.TryGetValue(key, out var n)) return n;
            try { n = FontRegistry.Library.Find(f.Face, bold, f.Italic)?.Register(); }
            catch (FontLoadException) { n = null; }
            n ??= FontRegistry.Builtin(bold, f.Italic);
            _fontNames[key] = n;
            return n;
        }

        /// <summary>
        /// Draws a string at a logical reference point with the text alignment, background mode and
        /// font of the DC. dx (logical advances) fits the string to its recorded width.
        /// </summary>
        void Text(double lx, double ly, string text, double[] dx, int options, double[] rcl)
        {
            var f = _dc.Font ?? SystemFont;
            if ((options & 2) != 0 && rcl != null)   // ETO_OPAQUE
            {
                var bg = new Shape();
                RectFigure(bg, rcl[0], rcl[1], rcl[2], rcl[3]);
                FillWith(bg, _dc.BkColor);
            }
            if (string.IsNullOrEmpty(text)) return;
            // Remaps characters of symbol faces before any width or glyph lookup.
            text = NumFmt.MapSymbolChar(text, f.Face).Text;
            string fn = FontName(f);
            var fm = FontRegistry.MetricsFor(fn);
            // Length in points of one logical unit along x and along y after the map, used for the
            // font size and to measure dx advances.
            double exl = Math.Sqrt(_m.A * _m.A + _m.B * _m.B), eyl = Math.Sqrt(_m.C * _m.C + _m.D * _m.D);
            if (exl == 0 || eyl == 0) return;
            // A negative height is the em size; a positive one the cell height (ascent + descent).
            double em = f.Height < 0 ? -f.Height : f.Height > 0 ? f.Height / (fm.Ascent + fm.Descent) : 0;
            // Example: height -12 gives em 12; height 14 with ascent plus descent of 1.2 gives em
            // 11.67. Size is em times eyl, so the text follows the vertical scale of the map.
            double size = em > 0 ? em * eyl : 12 * _px;
            // Unit vector along the baseline in PDF space, taken from the map's x axis. Escapement
            // then turns it.
            double bx = _m.A / exl, by = _m.B / exl;
            if (f.Escapement != 0)
            {
                // Escapement is in tenths of a degree, counter-clockwise as seen.
                double e = f.Escapement / 10.0 * Math.PI / 180, c = Math.Cos(e), sn = Math.Sin(e);
                (bx, by) = (bx * c - by * sn, bx * sn + by * c);
            }
            // Rotating the baseline a quarter turn counter-clockwise gives the glyphs' up
            // direction. Example: baseline (1,0) gives up (0,1).
            double ux = -by, uy = bx;
            var runs = Runs(text, fn, f);
            double natural = 0;
            foreach (var r in runs) natural += _c.StringWidth(r.Text, r.Font, size);
            double width = natural, hs = 1;
            if (dx != null && dx.Length > 0)
            {
                double sum = 0;
                foreach (double v in dx) sum += v;
                width = Math.Abs(sum) * exl;
                // Example: dx summing to 100 logical units at exl 0.5 gives a width of 50 pt, and
                // a natural width of 40 then gives hs 1.25. A single character keeps hs 1, but its
                // dx width still drives alignment and the current-position advance.
                if (text.Length > 1 && natural > 0 && width > 0) hs = width / natural;
            }
            bool updateCp = (_dc.TextAlign & 1) != 0;
            if (updateCp) { lx = _dc.CurX; ly = _dc.CurY; }
            var (ox, oy) = T(lx, ly);
            int ha = _dc.TextAlign & 6, va = _dc.TextAlign & 24;
            // Horizontal bits 6 centre the text and 2 right-align it. Vertical bits 24 put the
            // reference point on the baseline, 8 at the bottom (shifting up by the descent), and
            // anything else at the top (shifting down by the ascent).
            double sh = ha == 6 ? -width / 2 : ha == 2 ? -width : 0;
            double sv = va == 24 ? 0 : va == 8 ? fm.Descent * size : -fm.Ascent * size;
            ox += bx * sh + ux * sv; oy += by * sh + uy * sv;
            // The width is turned back into logical units, and only x advances.
            if (updateCp) _dc.CurX += width / exl;
            // The background cell is skipped when ETO_OPAQUE has already filled its rectangle.
            if (_dc.BkMode == 2 && (options & 2) == 0)
            {
                // OPAQUE background mode fills the text cell with the background colour.
                double a = fm.Ascent * size, d = fm.Descent * size;
                var bg = new Shape();
                bg.MoveTo((ox - ux * d, oy - uy * d));
                bg.LineTo((ox - ux * d + bx * width, oy - uy * d + by * width));
                bg.LineTo((ox + ux * a + bx * width, oy + uy * a + by * width));
                bg.LineTo((ox + ux * a, oy + uy * a));
                bg.Close();
                FillWith(bg, _dc.BkColor);
            }
            SyncClip();
            _c.SaveState();
            if ((options & 4) != 0 && rcl != null)   // ETO_CLIPPED
            {
                var cs = new Shape();
                RectFigure(cs, rcl[0], rcl[1], rcl[2], rcl[3]);
                _c.ClipPath(cs.ToPdf(), false);
            }
            // The matrix scales the baseline by hs but leaves the up vector alone, so glyphs get
            // wider to match dx while their height stays at size.
            _c.Transform(bx * hs, by * hs, ux, uy, ox, oy);
            _c.SetFillColor(_dc.TextColor);
            double at = 0;
            // Runs are placed end to end at their unscaled widths, and the matrix then stretches
            // them all by hs.
            foreach (var r in runs)
            {
                _c.SetFont(r.Font, size);
                _c.DrawString(at, 0, r.Text);
                at += _c.StringWidth(r.Text, r.Font, size);
            }
            if (f.Underline || f.Strike)
            {
                _c.SetStrokeColor(_dc.TextColor);
                _c.SetLineWidth(size * 0.05);
                _c.SetDash();
                // The lines are drawn in text space at natural width, so hs stretches them along
                // with the glyphs. The underline sits 0.1 size below the baseline and the strike
                // 0.3 size above, each 0.05 size thick.
                if (f.Underline) _c.Line(0, -size * 0.1, natural, -size * 0.1);
                if (f.Strike) _c.Line(0, size * 0.3, natural, size * 0.3);
            }
            _c.RestoreState();
        }

        /// <summary>
        /// Splits text into runs by font: characters the face lacks go to the library's fallback
        /// face for them. Standard fonts are left whole, as DrawString splits those itself.
        /// </summary>
        List<(string Font, string Text)> Runs(string text, string fn, Font f)
        {
            var runs = new List<(string Font, string Text)>();
            // A name with no FontFace is left as one run.
            FontFace face = FontRegistry.FaceOf(fn);
            if (face == null) { runs.Add((fn, text)); return runs; }
            var sb = new StringBuilder();
            string cur = fn;
            foreach (int cp in Py.CodePoints(text))
            {
                // An unpaired surrogate half is kept as a single char, since ConvertFromUtf32
                // rejects those values.
                string ch = cp >= 0xD800 && cp <= 0xDFFF ? ((char)cp).ToString() : char.ConvertFromUtf32(cp), use = fn;
                // Code points of 32 and below never trigger a fallback, so spaces and control
                // characters stay in the current run.
                if (cp > 32 && !FontRegistry.HasGlyph(fn, cp))
                {
                    try { use = FontRegistry.Library.FallbackFor(ch, face.Bold, face.Italic, face)?.Register() ?? fn; }
                    catch (FontLoadException) { use = fn; }
                }
                // A new run starts only when the font changes, so consecutive characters using the
                // same fallback stay together.
                if (use != cur && sb.Length > 0) { runs.Add((cur, sb.ToString())); sb.Clear(); }
                cur = use;
                sb.Append(ch);
            }
            if (sb.Length > 0) runs.Add((cur, sb.ToString()));
            return runs;
        }

        /// <summary>ANSI text bytes decoded with the font's character set; symbol fonts keep byte values.</summary>
        static string Ansi(byte[] d, int off, int n, Font f)
        {
            // Charset 2, or a face in the symbol list, keeps one character per byte value.
            if (f.Charset == 2 || NumFmt.SymbolFonts.Contains((f.Face ?? "").ToLowerInvariant()))
                return Encoding.Latin1.GetString(d, off, n);
            // Other charset values map to Windows code pages; any value not listed, including 0,
            // uses 1252.
            int cp = f.Charset switch
            {
                128 => 932, 129 => 949, 134 => 936, 136 => 950, 161 => 1253, 162 => 1254, 163 => 1258,
                177 => 1255, 178 => 1256, 186 => 1257, 204 => 1251, 222 => 874, 238 => 1250, _ => 1252,
            };
            try
            {
                // Code-page encodings have to be made available before GetEncoding. If one still
                // cannot be supplied, Latin-1 keeps the text one character per byte.
                FontScan.EnsureCodePages();
                return Encoding.GetEncoding(cp).GetString(d, off, n);
            }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException)
            {
                return Encoding.Latin1.GetString(d, off, n);
            }
        }

        // ---- bitmaps

        /// <summary>
        /// Draws a DIB into the logical rectangle (x, y, cx, cy), its top-left row at (x, y);
        /// negative extents mirror it. src is the source rectangle in pixels from the top-left.
        /// </summary>
        void Bitmap(int key, int bmi, int bmiEnd, int bits, int bitsEnd, int usage,
            double x, double y, double cx, double cy, (int X, int Y, int W, int H)? src, bool alpha)
        {
            // The cache is keyed by record offset and stores null results too, so a bitmap that
            // fails to decode is not tried again on the next Draw.
            if (!_mf._bitmaps.TryGetValue(key, out var img))
            {
                img = Dib.ToImage(_d, bmi, bmiEnd, bits, bitsEnd, usage, src, alpha);
                _mf._bitmaps[key] = img;
            }
            if (img == null) return;
            SyncClip();
            // The image's unit square: (0,0) is its bottom-left, (0,1) its top-left.
            var bl = T(x, y + cy);
            var br = T(x + cx, y + cy);
            var tl = T(x, y);
            _c.SaveState();
            // The matrix columns are the image's bottom edge and left edge in PDF space, so
            // DrawImage's unit square lands exactly on the mapped rectangle.
            _c.Transform(br.X - bl.X, br.Y - bl.Y, tl.X - bl.X, tl.Y - bl.Y, bl.X, bl.Y);
            _c.DrawImage(img, 0, 0, 1, 1);
            _c.RestoreState();
        }

        /// <summary>A raster operation without a source: brush, black or white fills of a rectangle.</summary>
        void PatBlt(uint rop, double x, double y, double cx, double cy)
        {
            var s = new Shape();
            RectFigure(s, x, y, x + cx, y + cy);
            // Only the three raster operations tested here draw anything; any other value leaves
            // the rectangle untouched. The brush case draws nothing when the selected brush is
            // null.
            if (rop == 0x00F00021) { SyncClip(); if (SetupBrush()) _c.DrawPath(s.ToPdf(), false, true, true); }
            else if (rop == 0x00000042) FillWith(s, "000000");
            else if (rop == 0x00FF0062) FillWith(s, "FFFFFF");
        }

        // ---- EMF records

        List<(double X, double Y)> Points(int at, int n, bool small)
        {
            // Small variants read 16-bit point pairs and the others 32-bit pairs. The product is
            // computed in long, so a huge count cannot wrap around past the bounds check.
            int each = small ? 4 : 8;
            if (n < 0 || (long)n * each > _end - at) throw new InvalidDataException();
            var pts = new List<(double, double)>(n);
            for (int i = 0; i < n; i++)
                pts.Add(small ? (I16(at + i * 4), I16(at + i * 4 + 2)) : (I32(at + i * 8), I32(at + i * 8 + 4)));
            return pts;
        }

        /// <summary>
        /// The low 16 bits keep the line style together with the cap and join nibbles. Pen type
        /// bits are dropped here, and EXTCREATEPEN reads them separately.
        /// </summary>
        Pen EmfPen(uint style, double width, uint color) => new Pen
        {
            Style = (int)(style & 0xFFFF),
            Width = width,
            Color = Color(color),
        };

        /// <summary>Plays one EMF record; false at EMR_EOF.</summary>
        bool Emf(int o, int type)
        {
            switch (type)
            {
            case 14: return false;                                             // EOF
            // For these records the count is at offset 24 and the points start at 28, after the
            // bounds rectangle.
            case 2: case 85: Beziers(Points(o + 28, I32(o + 24), type == 85), false); break;   // POLYBEZIER
            case 3: case 86: Done(Poly(Points(o + 28, I32(o + 24), type == 86), true), true, true); break;   // POLYGON
            case 4: case 87: Done(Poly(Points(o + 28, I32(o + 24), type == 87), false), true, false); break; // POLYLINE
            case 5: case 88: Beziers(Points(o + 28, I32(o + 24), type == 88), true); break;    // POLYBEZIERTO
            case 6: case 89: LinesTo(Points(o + 28, I32(o + 24), type == 89)); break;          // POLYLINETO
            case 7: case 8: case 90: case 91:                                  // POLYPOLYLINE / POLYPOLYGON
            {
                bool small = type >= 90, closed = type == 8 || type == 91;
                // The figure count comes first, then the total point count. Per-figure counts
                // start at 32, and the point array follows them.
                int polys = I32(o + 24), total = I32(o + 28);
                if (polys < 0 || (long)polys * 4 > _end - o - 32) throw new InvalidDataException();
                var pts = Points(o + 32 + polys * 4, total, small);
                var s = Target();
                int at = 0;
                for (int i = 0; i < polys; i++)
                {
                    int n = I32(o + 32 + i * 4);
                    // Each figure must fit within the points read, so negative counts or counts
                    // running past the total reject the record.
                    if (n < 0 || at + n > pts.Count) throw new InvalidDataException();
                    Poly(pts.GetRange(at, n), closed, s);
                    at += n;
                }
                // Polypolylines are stroked only. Polypolygons stroke and fill all their figures
                // as one shape.
                Done(s, true, closed);
                break;
            }
            case 56: case 92:                                                  // POLYDRAW
            {
                bool small = type == 92;
                int n = I32(o + 24);
                var pts = Points(o + 28, n, small);
                int types = o + 28 + n * (small ? 4 : 8);
                if (types + n > _end) throw new InvalidDataException();
                var s = Continue();
                for (int i = 0; i < n; i++)
                {
                    int t = _d[types + i];
                    // Point-type bytes follow the points. Bits 6 mean move, 4 mean the first of
                    // three Bezier points, and anything else is a line; bit 1 closes the figure
                    // after the point.
                    if ((t & 6) == 6) s.MoveTo(T(pts[i].X, pts[i].Y));
                    else if ((t & 6) == 4 && i + 2 < n)
                    {
                        s.CurveTo(T(pts[i].X, pts[i].Y), T(pts[i + 1].X, pts[i + 1].Y), T(pts[i + 2].X, pts[i + 2].Y));
                        i += 2;
                        // After a curve the type byte is read again at its last point, so a close
                        // flag on the end point takes effect.
                        t = _d[types + i];
                    }
                    else s.LineTo(T(pts[i].X, pts[i].Y));
                    if ((t & 1) != 0) s.Close();
                }
                if (n > 0) (_dc.CurX, _dc.CurY) = pts[^1];
                if (!_bracket) Paint(s, true, false);
                break;
            }
            // Window and viewport values are stored as given. Remap handles zero extents and folds
            // the values into _m.
            case 9: _dc.WinExtX = I32(o + 8); _dc.WinExtY = I32(o + 12); Remap(); break;
            case 10: _dc.WinOrgX = I32(o + 8); _dc.WinOrgY = I32(o + 12); Remap(); break;
            case 11: _dc.VpExtX = I32(o + 8); _dc.VpExtY = I32(o + 12); Remap(); break;
            case 12: _dc.VpOrgX = I32(o + 8); _dc.VpOrgY = I32(o + 12); Remap(); break;
            case 31: case 32:                                                  // SCALEVIEWPORTEXTEX / SCALEWINDOWEXTEX
            {
                int xn = I32(o + 8), xd = I32(o + 12), yn = I32(o + 16), yd = I32(o + 20);
                if (xd == 0 || yd == 0) break;
                // Example: a viewport extent of 1000 scaled by 2/3 becomes 666.67. Because the
                // extents are doubles, nothing is rounded.
                if (type == 31) { _dc.VpExtX = _dc.VpExtX * xn / xd; _dc.VpExtY = _dc.VpExtY * yn / yd; }
                else { _dc.WinExtX = _dc.WinExtX * xn / xd; _dc.WinExtY = _dc.WinExtY * yn / yd; }
                Remap();
                break;
            }
            case 15:                                                           // SETPIXELV
            {
                // Fills one logical unit square at the point with the given colour.
                double x = I32(o + 8), y = I32(o + 12);
                var s = new Shape();
                RectFigure(s, x, y, x + 1, y + 1);
                FillWith(s, Color(U32(o + 16)));
                break;
            }
            case 17: _dc.MapMode = I32(o + 8); Remap(); break;
            case 18: _dc.BkMode = I32(o + 8); break;
            case 19: _dc.FillMode = I32(o + 8); break;
            case 22: _dc.TextAlign = I32(o + 8); break;
            case 24: _dc.TextColor = Color(U32(o + 8)); break;
            case 25: _dc.BkColor = Color(U32(o + 8)); break;
            // Moving ends the open figure, so the next line record starts a new one in the
            // bracket.
            case 27: _dc.CurX = I32(o + 8); _dc.CurY = I32(o + 12); _figOpen = false; break;   // MOVETOEX
            case 54: LinesTo(new List<(double, double)> { (I32(o + 8), I32(o + 12)) }); break;  // LINETO
            case 29: case 30: ClipRect(I32(o + 8), I32(o + 12), I32(o + 16), I32(o + 20), type == 29); break;
            case 33: SaveDC(); break;
            case 34: RestoreDC(I32(o + 8)); break;
            // The XFORM is six floats at offset 8; MODIFYWORLDTRANSFORM's mode follows at offset
            // 32.
            case 35: _dc.World = Xform(o + 8); Remap(); break;                // SETWORLDTRANSFORM
            case 36:                                                           // MODIFYWORLDTRANSFORM
            {
                var x = Xform(o + 8);
                switch (I32(o + 32))
                {
                case 1: _dc.World = Mx.Identity; break;
                // Mode 2 puts the given transform before the current one, and mode 3 puts it
                // after. Unknown modes keep the current transform but still run Remap.
                case 2: _dc.World = Mx.Mul(x, _dc.World); break;
                case 3: _dc.World = Mx.Mul(_dc.World, x); break;
                case 4: _dc.World = x; break;
                }
                Remap();
                break;
            }
            case 37:                                                           // SELECTOBJECT
            {
                uint ih = U32(o + 8);
                // A set high bit selects a stock object. Otherwise the handle is looked up in the
                // table, and unknown handles are ignored.
                if ((ih & 0x80000000) != 0) Select(Stock((int)(ih & 0x7FFFFFFF)));
                else if (_objs.TryGetValue((int)ih, out var obj)) Select(obj);
                break;
            }
            case 40: _objs.Remove(I32(o + 8)); break;                         // DELETEOBJECT
            // The pen style is at offset 12, the width's x value at 16 and the colour at 24.
            case 38: _objs[I32(o + 8)] = EmfPen(U32(o + 12), I32(o + 16), U32(o + 24)); break;   // CREATEPEN
            case 95:                                                           // EXTCREATEPEN
            {
                uint style = U32(o + 28);
                var p = EmfPen(style, I32(o + 32), U32(o + 40));
                // Zero pen-type bits mean a cosmetic pen, which is always one device pixel wide.
                p.Cosmetic = (style & 0x000F0000) == 0;
                if (U32(o + 36) == 1) p.Style = 5;   // a BS_NULL brush draws nothing
                int n = I32(o + 48);
                if ((p.Style & 0xF) == 7 && n > 0 && n <= 16)
                {
                    p.User = new double[n];
                    // Up to 16 user dash entries follow the entry count at offset 48. A count
                    // outside 1..16 leaves User null, so the pen draws solid.
                    for (int i = 0; i < n; i++) p.User[i] = U32(o + 52 + i * 4);
                }
                _objs[I32(o + 8)] = p;
                break;
            }
            case 39:                                                           // CREATEBRUSHINDIRECT
            {
                uint style = U32(o + 12);
                // Hatched brushes are drawn solid in their colour.
                _objs[I32(o + 8)] = style == 1 ? NullBrush : new Brush { Color = Color(U32(o + 16)) };
                break;
            }
            case 93: case 94:                                                  // CREATEMONOBRUSH / CREATEDIBPATTERNBRUSHPT
            {
                // The bitmap header and bits offsets are relative to the record start.
                int bmi = o + I32(o + 16), bits = o + I32(o + 24);
                string avg = Dib.Average(_d, bmi, bmi + I32(o + 20), bits, bits + I32(o + 28), I32(o + 12));
                // Mid grey stands in when the pattern cannot be decoded.
                _objs[I32(o + 8)] = new Brush { Color = avg ?? "808080" };
                break;
            }
            case 82:                                                           // EXTCREATEFONTINDIRECTW
            {
                var f = new Font
                {
                    Height = I32(o + 12), Escapement = I32(o + 20), Weight = I32(o + 28),
                    Italic = _d[o + 32] != 0, Underline = _d[o + 33] != 0, Strike = _d[o + 34] != 0, Charset = _d[o + 35],
                };
                // The face name is 32 UTF-16 characters, 64 bytes, starting at offset 40, and is
                // cut at the first NUL.
                if (o + 40 + 64 > _end) throw new InvalidDataException();
                var face = Encoding.Unicode.GetString(_d, o + 40, 64);
                int z = face.IndexOf('\0');
                f.Face = z >= 0 ? face.Substring(0, z) : face;
                _objs[I32(o + 8)] = f;
                break;
            }
            // A placeholder fills the handle, and Select ignores it.
            case 49: _objs[I32(o + 8)] = "palette"; break;                    // CREATEPALETTE
            // Any value other than 2 means counter-clockwise.
            case 57: _dc.Clockwise = I32(o + 8) == 2; break;                  // SETARCDIRECTION
            case 42: Ellipse(I32(o + 8), I32(o + 12), I32(o + 16), I32(o + 20)); break;
            case 43:                                                           // RECTANGLE
            {
                var s = Target();
                RectFigure(s, I32(o + 8), I32(o + 12), I32(o + 16), I32(o + 20));
                Done(s, true, true);
                break;
            }
            case 44: RoundRect(I32(o + 8), I32(o + 12), I32(o + 16), I32(o + 20), I32(o + 24), I32(o + 28)); break;
            case 45: case 46: case 47: case 55:                                // ARC / CHORD / PIE / ARCTO
                Arc(I32(o + 8), I32(o + 12), I32(o + 16), I32(o + 20), I32(o + 24), I32(o + 28), I32(o + 32), I32(o + 36),
                    type == 45 ? 0 : type == 46 ? 1 : type == 47 ? 2 : 3);
                break;
            case 41: AngleArc(I32(o + 8), I32(o + 12), U32(o + 16), F32(o + 20), F32(o + 24)); break;
            // BEGINPATH discards any path that was not yet used.
            case 59: _path = new Shape(); _bracket = true; _figOpen = false; break;   // BEGINPATH
            case 60: _bracket = false; break;                                  // ENDPATH
            case 68: _path = null; _bracket = false; break;                    // ABORTPATH
            case 61: if (_bracket) { _path.Close(); _figOpen = false; } break;  // CLOSEFIGURE
            // Paint records act only after ENDPATH. Inside an open bracket they are ignored, and
            // after painting the path is dropped, so a second paint draws nothing.
            case 62: if (!_bracket) { Paint(_path, false, true); _path = null; } break;
            case 63: if (!_bracket) { Paint(_path, true, true); _path = null; } break;
            case 64: if (!_bracket) { Paint(_path, true, false); _path = null; } break;
            case 67:                                                           // SELECTCLIPPATH
                // The clip uses the current fill mode, even-odd unless mode 2.
                if (!_bracket && _path != null) { ClipWith(_path, I32(o + 8), _dc.FillMode != 2); _path = null; }
                break;
            case 75:                                                           // EXTSELECTCLIPRGN
            {
                int cb = I32(o + 8), mode = I32(o + 12);
                // An empty region with mode 5 removes the clip. With any other mode an empty
                // region changes nothing.
                if (cb == 0) { if (mode == 5) _dc.Clip = null; break; }
                var s = Region(o + 16, true);
                if (s != null) ClipWith(s, mode, false);
                break;
            }
            case 71: case 74:                                                  // FILLRGN / PAINTRGN
            {
                // For FILLRGN the RGNDATA starts at 32, after the brush handle at 28; for PAINTRGN
                // it starts at 28 and the selected brush is used.
                var s = Region(o + (type == 71 ? 32 : 28), false);
                if (s == null) break;
                Brush b = _dc.Brush;
                // FILLRGN uses its own brush when the handle names one; otherwise it falls back to
                // the selected brush.
                if (type == 71 && _objs.TryGetValue(I32(o + 28), out var bo) && bo is Brush bb) b = bb;
                if (b != null && !b.Null) FillWith(s, b.Color);
                break;
            }
            case 76: case 77: case 114:                                        // BITBLT / STRETCHBLT / ALPHABLEND
            {
                double x = I32(o + 24), y = I32(o + 28), cx = I32(o + 32), cy = I32(o + 36);
                uint rop = U32(o + 40);
                // These offsets and sizes of the source bitmap header and bits are relative to the
                // record start.
                int offBmi = I32(o + 84), cbBmi = I32(o + 88), offBits = I32(o + 92), cbBits = I32(o + 96);
                // Without a source bitmap, BITBLT becomes a pattern operation. Stretch and alpha
                // records without a bitmap draw nothing.
                if (cbBmi == 0) { if (type == 76) PatBlt(rop, x, y, cx, cy); break; }
                (int, int, int, int)? src = null;
                // The source position is at 44 and 48. Its width and height sit further on, at 100
                // and 104.
                if (type != 76) src = (I32(o + 44), I32(o + 48), I32(o + 100), I32(o + 104));
                // AlphaBlend with AC_SRC_ALPHA uses the bitmap's own alpha.
                bool alpha = type == 114 && (rop >> 24 & 1) != 0;
                Bitmap(o, o + offBmi, o + offBmi + cbBmi, o + offBits, o + offBits + cbBits, I32(o + 80), x, y, cx, cy, src, alpha);
                break;
            }
            case 81:                                                           // STRETCHDIBITS
            {
                // The destination size is at 72 and 76. The source rectangle at 32..44 counts y
                // from the bottom row, so FromBottom turns it around.
                double x = I32(o + 24), y = I32(o + 28), cx = I32(o + 72), cy = I32(o + 76);
                int offBmi = I32(o + 48), cbBmi = I32(o + 52), offBits = I32(o + 56), cbBits = I32(o + 60);
                if (cbBmi == 0) break;
                var src = (I32(o + 32), I32(o + 36), I32(o + 40), I32(o + 44));
                Bitmap(o, o + offBmi, o + offBmi + cbBmi, o + offBits, o + offBits + cbBits, I32(o + 64), x, y, cx, cy,
                    Dib.FromBottom(_d, o + offBmi, o + offBmi + cbBmi, src), false);
                break;
            }
            case 80:                                                           // SETDIBITSTODEVICE
            {
                double x = I32(o + 24), y = I32(o + 28);
                // SetDIBitsToDevice has no scaling, so the destination size is the source size in
                // logical units.
                int cx = I32(o + 40), cy = I32(o + 44);
                int offBmi = I32(o + 48), cbBmi = I32(o + 52), offBits = I32(o + 56), cbBits = I32(o + 60);
                if (cbBmi == 0) break;
                var src = (I32(o + 32), I32(o + 36), cx, cy);
                Bitmap(o, o + offBmi, o + offBmi + cbBmi, o + offBits, o + offBits + cbBits, I32(o + 64), x, y, cx, cy,
                    Dib.FromBottom(_d, o + offBmi, o + offBmi + cbBmi, src), false);
                break;
            }
            case 83: case 84:                                                  // EXTTEXTOUTA / EXTTEXTOUTW
            {
                // The EMRTEXT block starts at offset 36, after the bounds, graphics mode and the
                // two scale floats.
                int e = o + 36;
                double x = I32(e), y = I32(e + 4);
                int n = I32(e + 8), offStr = I32(e + 12), opts = I32(e + 16), offDx = I32(e + 36);
                // Glyph indices belong to the original font, so such text cannot be mapped back.
                if ((opts & 0x10) != 0 || n <= 0) break;
                var rcl = new double[] { I32(e + 20), I32(e + 24), I32(e + 28), I32(e + 32) };
                // Wide text takes two bytes per character. The string must lie wholly inside the
                // record.
                int bytes = type == 84 ? n * 2 : n;
                if (offStr < 0 || o + offStr + bytes > _end) throw new InvalidDataException();
                string text = type == 84 ? Encoding.Unicode.GetString(_d, o + offStr, bytes)
                    : Ansi(_d, o + offStr, n, _dc.Font ?? SystemFont);
                double[] dx = null;
                if (offDx > 0)
                {
                    // ETO_PDY stores x and y advances in pairs; only the x ones count.
                    int step = (opts & 0x2000) != 0 ? 8 : 4;
                    // Advances are used only when every one of them fits in the record; otherwise
                    // the text keeps its natural width.
                    if (o + offDx + (long)n * step <= _end)
                    {
                        dx = new double[n];
                        for (int i = 0; i < n; i++) dx[i] = I32(o + offDx + i * step);
                    }
                }
                Text(x, y, text, dx, opts, rcl);
                break;
            }
            }
            return true;
        }

        /// <summary>
        /// The order M11, M12, M21, M22, Dx, Dy matches Mx's A to F.
        /// </summary>
        Mx Xform(int at) => new(F32(at), F32(at + 4), F32(at + 8), F32(at + 12), F32(at + 16), F32(at + 20));

        /// <summary>
        /// The rectangles of an RGNDATA as one shape; device = true for device-pixel regions
        /// (clipping), otherwise logical units.
        /// </summary>
        Shape Region(int at, bool device)
        {
            // The RGNDATA header is 32 bytes with the rectangle count at +8, followed by 16-byte
            // rectangles. A zero, negative or oversized count gives null.
            int count = I32(at + 8);
            if (count <= 0 || (long)count * 16 > _end - at - 32) return null;
            var s = new Shape();
            for (int i = 0; i < count; i++)
            {
                int r = at + 32 + i * 16;
                double l = I32(r), t = I32(r + 4), rr = I32(r + 8), b = I32(r + 12);
                if (device)
                {
                    (double, double) D(double x, double y) => (x * _dev.A + y * _dev.C + _dev.E, x * _dev.B + y * _dev.D + _dev.F);
                    // Device regions go through _dev only, skipping the world and page maps, so
                    // they stay in reference-device pixels.
                    s.MoveTo(D(l, t)); s.LineTo(D(rr, t)); s.LineTo(D(rr, b)); s.LineTo(D(l, b)); s.Close();
                }
                else RectFigure(s, l, t, rr, b);
            }
            return s;
        }

        // ---- WMF records (parameters at p, mostly in reverse order)

        List<(double X, double Y)> WPoints(int at, int n)
        {
            // WMF points are always 16-bit x, y pairs, four bytes each.
            if (n < 0 || (long)n * 4 > _end - at) throw new InvalidDataException();
            var pts = new List<(double, double)>(n);
            for (int i = 0; i < n; i++) pts.Add((I16(at + i * 4), I16(at + i * 4 + 2)));
            return pts;
        }

        void AddObject(object o)
        {
            // A new object takes the lowest free slot of the table.
            int i = 0;
            while (_objs.ContainsKey(i)) i++;
            _objs[i] = o;
        }

        /// <summary>
        /// p points at the first parameter, six bytes into the record. rec is the record offset,
        /// used as the bitmap cache key and to compute the record length.
        /// </summary>
        void Wmf(int p, int func, int rec)
        {
            switch (func)
            {
            case 0x0201: _dc.BkColor = Color(U32(p)); break;
            case 0x0102: _dc.BkMode = U16(p); break;
            case 0x0103: _dc.MapMode = U16(p); Remap(); break;
            case 0x0106: _dc.FillMode = U16(p); break;
            case 0x012E: _dc.TextAlign = U16(p); break;
            case 0x0209: _dc.TextColor = Color(U32(p)); break;
            // Parameters are stored in reverse, so y comes before x.
            case 0x020B: _dc.WinOrgY = I16(p); _dc.WinOrgX = I16(p + 2); Remap(); break;
            case 0x020C: _dc.WinExtY = I16(p); _dc.WinExtX = I16(p + 2); Remap(); break;
            // Example: an origin of (100, 50) offset by (10, -5) becomes (110, 45).
            case 0x020F: _dc.WinOrgY += I16(p); _dc.WinOrgX += I16(p + 2); Remap(); break;   // OFFSETWINDOWORG
            case 0x0410:                                                       // SCALEWINDOWEXT
            {
                int yd = I16(p), yn = I16(p + 2), xd = I16(p + 4), xn = I16(p + 6);
                if (xd == 0 || yd == 0) break;
                // Example: an extent of 1000 scaled by 1/4 becomes 250.
                _dc.WinExtX = _dc.WinExtX * xn / xd; _dc.WinExtY = _dc.WinExtY * yn / yd;
                Remap();
                break;
            }
            case 0x0214: _dc.CurY = I16(p); _dc.CurX = I16(p + 2); break;     // MOVETO
            case 0x0213: LinesTo(new List<(double, double)> { (I16(p + 2), I16(p)) }); break;   // LINETO
            case 0x0415: case 0x0416:                                          // EXCLUDECLIPRECT / INTERSECTCLIPRECT
                // Right, bottom, top and left are read from the back of the parameter list.
                ClipRect(I16(p + 6), I16(p + 4), I16(p + 2), I16(p), func == 0x0415);
                break;
            // Only a zero region handle clears the clip. Selecting any other region changes
            // nothing.
            case 0x012C: if (U16(p) == 0) _dc.Clip = null; break;             // SELECTCLIPREGION with no region
            case 0x001E: SaveDC(); break;
            case 0x0127: RestoreDC(I16(p)); break;
            case 0x0418: Ellipse(I16(p + 6), I16(p + 4), I16(p + 2), I16(p)); break;
            case 0x041B:                                                       // RECTANGLE
            {
                var s = Target();
                RectFigure(s, I16(p + 6), I16(p + 4), I16(p + 2), I16(p));
                Done(s, true, true);
                break;
            }
            case 0x061C: RoundRect(I16(p + 10), I16(p + 8), I16(p + 6), I16(p + 4), I16(p + 2), I16(p)); break;
            case 0x0817: case 0x0830: case 0x081A:                             // ARC / CHORD / PIE
                Arc(I16(p + 14), I16(p + 12), I16(p + 10), I16(p + 8), I16(p + 6), I16(p + 4), I16(p + 2), I16(p),
                    func == 0x0817 ? 0 : func == 0x0830 ? 1 : 2);
                break;
            case 0x0324: Done(Poly(WPoints(p + 2, I16(p)), true), true, true); break;    // POLYGON
            case 0x0325: Done(Poly(WPoints(p + 2, I16(p)), false), true, false); break;  // POLYLINE
            case 0x0538:                                                       // POLYPOLYGON
            {
                // The polygon counts are unsigned words. Each polygon's points follow the count
                // list in turn, four bytes per point.
                int polys = U16(p);
                int at = p + 2 + polys * 2;
                var s = Target();
                for (int i = 0; i < polys; i++)
                {
                    int n = U16(p + 2 + i * 2);
                    Poly(WPoints(at, n), true, s);
                    at += n * 4;
                }
                Done(s, true, true);
                break;
            }
            // The raster operation is a 32-bit value at p, followed by height, width, y and x.
            case 0x061D: PatBlt(U32(p), I16(p + 10), I16(p + 8), I16(p + 6), I16(p + 4)); break;   // PATBLT
            case 0x041F:                                                       // SETPIXEL
            {
                double y = I16(p + 4), x = I16(p + 6);
                var s = new Shape();
                RectFigure(s, x, y, x + 1, y + 1);
                FillWith(s, Color(U32(p)));
                break;
            }
            case 0x012D:                                                       // SELECTOBJECT
                // Handles name table slots. Unknown handles are ignored.
                if (_objs.TryGetValue(U16(p), out var obj)) Select(obj);
                break;
            case 0x01F0: _objs.Remove(U16(p)); break;                         // DELETEOBJECT
            case 0x02FA:                                                       // CREATEPENINDIRECT
                // The width comes from the x value of the pen's point.
                AddObject(new Pen { Style = U16(p), Width = I16(p + 2), Color = Color(U32(p + 6)) });
                break;
            case 0x02FC:                                                       // CREATEBRUSHINDIRECT
                AddObject(U16(p) == 1 ? NullBrush : new Brush { Color = Color(U32(p + 2)) });
                break;
            case 0x0142:                                                       // DIBCREATEPATTERNBRUSH
                // The packed DIB follows the usage word. A bits value of -1 makes Decode look for
                // the bits right after the colour table.
                AddObject(new Brush { Color = Dib.Average(_d, p + 4, _end, -1, _end, U16(p + 2)) ?? "808080" });
                break;
            case 0x01F9: AddObject(new Brush { Color = "808080" }); break;     // CREATEPATTERNBRUSH (device bitmap)
            case 0x02FB:                                                       // CREATEFONTINDIRECT
            {
                var f = new Font
                {
                    Height = I16(p), Escapement = I16(p + 4), Weight = I16(p + 8),
                    Italic = U16(p + 10) % 256 != 0, Underline = U16(p + 10) >> 8 != 0,
                    Strike = U16(p + 12) % 256 != 0, Charset = U16(p + 12) >> 8,
                };
                int s = p + 18, e = s;
                while (e < _end && e < s + 32 && _d[e] != 0) e++;
                f.Face = Encoding.Latin1.GetString(_d, s, e - s);
                AddObject(f);
                break;
            }
            // Placeholders take a slot so that later handle numbers stay aligned with the file.
            case 0x00F7: case 0x06FF: AddObject("other"); break;               // CREATEPALETTE / CREATEREGION
            case 0x0521:                                                       // TEXTOUT
            {
                int n = I16(p);
                // The string is padded to an even length. Example: n 5 takes 6 bytes, so y is at p
                // + 8 and x at p + 10.
                int after = p + 2 + (n + 1) / 2 * 2;
                if (n <= 0 || after > _end) break;
                string text = Ansi(_d, p + 2, n, _dc.Font ?? SystemFont);
                Text(I16(after + 2), I16(after), text, null, 0, null);
                break;
            }
            case 0x0A32:                                                       // EXTTEXTOUT
            {
                double y = I16(p), x = I16(p + 2);
                int n = I16(p + 4), opts = U16(p + 6);
                int at = p + 8;
                double[] rcl = null;
                // A rectangle is present when the opaque or clipped option is set.
                if ((opts & 6) != 0) { rcl = new double[] { I16(at), I16(at + 2), I16(at + 4), I16(at + 6) }; at += 8; }
                // With no usable text, a present rectangle is still passed on, so the opaque
                // background gets filled.
                if (n <= 0 || at + n > _end) { if (rcl != null) Text(x, y, "", null, opts, rcl); break; }
                string text = Ansi(_d, at, n, _dc.Font ?? SystemFont);
                // The padded string is followed by one 16-bit advance per character, used only
                // when all of them fit.
                at += (n + 1) / 2 * 2;
                double[] dx = null;
                if (at + n * 2 <= _end)
                {
                    dx = new double[n];
                    for (int i = 0; i < n; i++) dx[i] = I16(at + i * 2);
                }
                Text(x, y, text, dx, opts, rcl);
                break;
            }
            case 0x0940: case 0x0B41:                                          // DIBBITBLT / DIBSTRETCHBLT
            {
                bool stretch = func == 0x0B41;
                uint rop = U32(p);
                // Without a bitmap the record is three words shorter than its function's size byte says.
                bool noBitmap = (_end - rec) / 2 == (func >> 8) + 3;
                int q = p + 4;
                (int, int, int, int)? src = null;
                if (stretch) { src = (I16(q + 6), I16(q + 4), I16(q + 2), I16(q)); q += 8; }
                else q += 4;
                // A record without a bitmap carries one extra word before the destination values.
                if (noBitmap) q += 2;
                double ch = I16(q), cw = I16(q + 2), yd = I16(q + 4), xd = I16(q + 6);
                if (!stretch)
                {
                    // DIBBITBLT copies width by height pixels from (xSrc, ySrc).
                    src = (I16(p + 6), I16(p + 4), (int)cw, (int)ch);
                }
                if (noBitmap) { PatBlt(rop, xd, yd, cw, ch); break; }
                // The packed DIB follows the eight bytes of destination parameters and runs to the
                // record end.
                Bitmap(rec, q + 8, _end, -1, _end, 0, xd, yd, cw, ch, src, false);
                break;
            }
            case 0x0F43:                                                       // STRETCHDIB
            {
                int usage = U16(p + 4);
                // The source rectangle is stored as height, width, y and x, reading backwards from
                // p + 12.
                var src = (I16(p + 12), I16(p + 10), I16(p + 8), I16(p + 6));
                double ch = I16(p + 14), cw = I16(p + 16), yd = I16(p + 18), xd = I16(p + 20);
                int bmi = p + 22;
                Bitmap(rec, bmi, _end, -1, _end, usage, xd, yd, cw, ch, Dib.FromBottom(_d, bmi, _end, src), false);
                break;
            }
            case 0x0D33:                                                       // SETDIBTODEV
            {
                int usage = U16(p);
                int ys = I16(p + 6), xs = I16(p + 8), h = I16(p + 10), w = I16(p + 12);
                double yd = I16(p + 14), xd = I16(p + 16);
                int bmi = p + 18;
                // The destination is drawn at the source size, in logical units.
                Bitmap(rec, bmi, _end, -1, _end, usage, xd, yd, w, h, Dib.FromBottom(_d, bmi, _end, (xs, ys, w, h)), false);
                break;
            }
            }
        }
    }

    // ---------------------------------------------------------------- DIB decoding

    /// <summary>Device-independent bitmaps (BITMAPINFO + bits) turned into RasterImages.</summary>
    static class Dib
    {
        /// <summary>
        /// Either Rgb, with an optional A, is filled, or only Raw is.
        /// </summary>
        sealed class Pixels
        {
            public int W, H;
            public byte[] Rgb;      // top row first
            public byte[] A;        // null when opaque
            public byte[] Raw;      // a JPEG or PNG carried inside the DIB
        }

        /// <summary>
        /// Source rectangles of StretchDIBits count y from the bottom row of a bottom-up DIB; this
        /// turns one into top-left form.
        /// </summary>
        public static (int X, int Y, int W, int H)? FromBottom(byte[] d, int bmi, int bmiEnd, (int X, int Y, int W, int H) src)
        {
            // Example: a bottom-up DIB 100 rows high with Y 10 and H 20 gives a top-left Y of 70.
            // A top-down DIB, with negative height, returns src unchanged. A failed read gives
            // null, which draws the whole image.
            try
            {
                int hs = I32(d, bmi);
                int h = hs == 12 ? I16(d, bmi + 6) : I32(d, bmi + 8);
                if (h <= 0) return src;
                return (src.X, h - src.Y - src.H, src.W, src.H);
            }
            catch (InvalidDataException) { return null; }
        }

        /// <summary>
        /// Embedded JPEG or PNG data is passed whole to RasterImage.Load, ignoring src. Decode
        /// failures of either kind give null.
        /// </summary>
        public static RasterImage ToImage(byte[] d, int bmi, int bmiEnd, int bits, int bitsEnd, int usage,
            (int X, int Y, int W, int H)? src, bool alpha)
        {
            Pixels px;
            try { px = Decode(d, bmi, bmiEnd, bits, bitsEnd, usage, alpha); }
            catch (InvalidDataException) { return null; }
            catch (IndexOutOfRangeException) { return null; }
            if (px == null) return null;
            if (px.Raw != null) return RasterImage.Load(px.Raw);
            if (src is { } s && !(s.X == 0 && s.Y == 0 && s.W == px.W && s.H == px.H))
            {
                // Negative extents are normalised and the result is clamped to the image. Example:
                // X 10 with W -20 covers -10..10, which gives x0 0 and x1 10.
                int x0 = Math.Max(0, Math.Min(s.X, s.X + s.W)), y0 = Math.Max(0, Math.Min(s.Y, s.Y + s.H));
                int x1 = Math.Min(px.W, Math.Max(s.X, s.X + s.W)), y1 = Math.Min(px.H, Math.Max(s.Y, s.Y + s.H));
                if (x1 > x0 && y1 > y0) px = Sub(px, x0, y0, x1 - x0, y1 - y0);
            }
            return RasterImage.FromPixels(new Decoded { Width = px.W, Height = px.H, Kind = ColorKind.Rgb, Pixels = px.Rgb, Alpha = px.A });
        }

        /// <summary>The average colour of a pattern bitmap, standing in for the pattern.</summary>
        public static string Average(byte[] d, int bmi, int bmiEnd, int bits, int bitsEnd, int usage)
        {
            Pixels px;
            try { px = Decode(d, bmi, bmiEnd, bits, bitsEnd, usage, false); }
            catch (InvalidDataException) { return null; }
            catch (IndexOutOfRangeException) { return null; }
            if (px == null || px.Rgb == null || px.W * px.H == 0) return null;
            long r = 0, g = 0, b = 0;
            for (int i = 0; i < px.Rgb.Length; i += 3) { r += px.Rgb[i]; g += px.Rgb[i + 1]; b += px.Rgb[i + 2]; }
            long n = px.W * (long)px.H;
            // An integer mean per channel. Example: two pixels with red 255 and 0 give a red of
            // 127.
            return (r / n << 16 | g / n << 8 | b / n).ToString("X6");
        }

        static Pixels Sub(Pixels p, int x0, int y0, int w, int h)
        {
            // Copies row by row. Alpha is kept only when the source has it.
            var q = new Pixels { W = w, H = h, Rgb = new byte[w * h * 3], A = p.A == null ? null : new byte[w * h] };
            for (int y = 0; y < h; y++)
            {
                Buffer.BlockCopy(p.Rgb, ((y0 + y) * p.W + x0) * 3, q.Rgb, y * w * 3, w * 3);
                if (p.A != null) Buffer.BlockCopy(p.A, (y0 + y) * p.W + x0, q.A, y * w, w);
            }
            return q;
        }

        /// <summary>
        /// Counts trailing zero bits. A mask of 0 gives 0.
        /// </summary>
        static int Shift(uint mask) { int s = 0; while (mask != 0 && (mask & 1) == 0) { mask >>= 1; s++; } return s; }

        /// <summary>A masked channel scaled to 0..255.</summary>
        static byte Chan(uint v, uint mask)
        {
            if (mask == 0) return 0;
            int s = Shift(mask);
            uint m = mask >> s;
            // Example: mask 0x7C00 gives shift 10 and m 31, so a field value of 16 becomes 16 *
            // 255 / 31 = 131, and 31 becomes 255.
            return (byte)(((v & mask) >> s) * 255 / m);
        }

        /// <summary>bits &lt; 0 means the bits follow the colour table.</summary>
        static Pixels Decode(byte[] d, int bmi, int bmiEnd, int bits, int bitsEnd, int usage, bool alpha)
        {
            // A 12-byte core header has 16-bit fields; headers of 40 bytes or more have 32-bit
            // fields. Any other size gives null.
            if (bmiEnd > d.Length || bitsEnd > d.Length) throw new InvalidDataException();
            int hs = I32(d, bmi);
            int w, h, bpp, comp = 0, used = 0;
            bool core = hs == 12;
            if (core) { w = U16(d, bmi + 4); h = I16(d, bmi + 6); bpp = U16(d, bmi + 10); }
            else if (hs >= 40)
            {
                w = I32(d, bmi + 4); h = I32(d, bmi + 8); bpp = U16(d, bmi + 14);
                comp = I32(d, bmi + 16); used = I32(d, bmi + 32);
            }
            else return null;
            bool topDown = h < 0;
            h = Math.Abs(h);
            // Zero width or height, or more than 50 million pixels, gives null instead of a huge
            // allocation.
            if (w <= 0 || h == 0 || (long)w * h > 50_000_000) return null;
            // Masks follow a 40-byte header for BI_BITFIELDS; larger headers hold them inside.
            uint rm = 0, gm = 0, bm = 0, am = 0;
            int table = bmi + hs;
            if (comp == 3 || comp == 6)
            {
                rm = U32(d, bmi + 40); gm = U32(d, bmi + 44); bm = U32(d, bmi + 48);
                if (hs >= 56 || comp == 6) am = U32(d, bmi + 52);
                // Only a bare 40-byte header is followed by the masks, 12 bytes for three masks or
                // 16 with alpha, so the colour table moves past them.
                if (hs == 40) table += comp == 6 ? 16 : 12;
            }
            // Palettes of 8 bits or fewer default to 1 << bpp entries. Deeper images have a table
            // only when biClrUsed gives one.
            int colors = bpp <= 8 ? (used > 0 && used <= 256 ? used : 1 << bpp) : (used > 0 && used <= 256 ? used : 0);
            // Entries are 2-byte palette indices when usage is 1, 3-byte triples for core headers,
            // and 4 bytes otherwise.
            int entry = usage == 1 ? 2 : core ? 3 : 4;
            var pal = new byte[256 * 3];
            for (int i = 0; i < Math.Min(colors, 256) && bpp <= 8; i++)
            {
                if (usage == 1)
                {
                    // Palette indices into a palette we do not have: a grey ramp stands in.
                    byte v = (byte)(i * 255 / Math.Max(1, colors - 1));
                    pal[i * 3] = pal[i * 3 + 1] = pal[i * 3 + 2] = v;
                    continue;
                }
                int e = table + i * entry;
                if (e + 3 > d.Length) throw new InvalidDataException();
                // Table entries are stored blue first, so they are reversed into RGB.
                pal[i * 3] = d[e + 2]; pal[i * 3 + 1] = d[e + 1]; pal[i * 3 + 2] = d[e];
            }
            // When the bits have no offset of their own, they follow the colour table.
            if (bits < 0) bits = table + colors * entry;
            // Compression 4 and 5 carry a JPEG or PNG stream, kept as raw bytes.
            if (comp == 4 || comp == 5)
            {
                if (bits >= bitsEnd) return null;
                var raw = new byte[bitsEnd - bits];
                Buffer.BlockCopy(d, bits, raw, 0, raw.Length);
                return new Pixels { W = w, H = h, Raw = raw };
            }
            var px = new Pixels { W = w, H = h, Rgb = new byte[w * h * 3] };
            // Alpha is kept only for 32-bit pixels, and only when the caller asked for it.
            byte[] a = alpha && bpp == 32 ? new byte[w * h] : null;
            if (comp == 1 || comp == 2)
            {
                var idx = Rle(d, bits, bitsEnd, w, h, comp == 2);
                for (int y = 0; y < h; y++)
                {
                    // Rle returns the bottom row first, so a bottom-up image flips its rows and a
                    // top-down one reads them straight.
                    int row = topDown ? y : h - 1 - y;
                    for (int x = 0; x < w; x++)
                    {
                        int c = idx[row * w + x];
                        Buffer.BlockCopy(pal, c * 3, px.Rgb, (y * w + x) * 3, 3);
                    }
                }
                return px;
            }
            if (comp != 0 && comp != 3 && comp != 6) return null;
            // Uncompressed 16-bit pixels use 5 bits per channel, and the top bit is ignored.
            if (bpp == 16 && comp == 0) { rm = 0x7C00; gm = 0x03E0; bm = 0x001F; }
            bool masks = comp == 3 || comp == 6;
            // Rows are padded to four bytes. Example: 3 pixels at 24 bits make 72 bits, giving (72
            // + 31) / 32 * 4 = 12 bytes per row.
            int stride = (w * bpp + 31) / 32 * 4;
            if (bits < 0 || bits + (long)stride * h > bitsEnd) throw new InvalidDataException();
            for (int y = 0; y < h; y++)
            {
                int s = bits + (topDown ? y : h - 1 - y) * stride;
                int o = y * w * 3;
                for (int x = 0; x < w; x++, o += 3)
                {
                    switch (bpp)
                    {
                    case 1: case 2: case 4: case 8:
                    {
                        int bit = x * bpp;
                        // Packed pixels start at the high bit. Example: at 4 bits, x 3 is bit 12,
                        // which is the low nibble of byte 1.
                        int c = d[s + bit / 8] >> (8 - bpp - bit % 8) & ((1 << bpp) - 1);
                        Buffer.BlockCopy(pal, c * 3, px.Rgb, o, 3);
                        break;
                    }
                    case 16:
                    {
                        uint v = (uint)(d[s + x * 2] | d[s + x * 2 + 1] << 8);
                        px.Rgb[o] = Chan(v, rm); px.Rgb[o + 1] = Chan(v, gm); px.Rgb[o + 2] = Chan(v, bm);
                        break;
                    }
                    case 24:
                        px.Rgb[o] = d[s + x * 3 + 2]; px.Rgb[o + 1] = d[s + x * 3 + 1]; px.Rgb[o + 2] = d[s + x * 3];
                        break;
                    case 32:
                    {
                        int q = s + x * 4;
                        if (masks)
                        {
                            uint v = (uint)(d[q] | d[q + 1] << 8 | d[q + 2] << 16 | d[q + 3] << 24);
                            px.Rgb[o] = Chan(v, rm); px.Rgb[o + 1] = Chan(v, gm); px.Rgb[o + 2] = Chan(v, bm);
                            // Masked pixels without an alpha mask count as fully opaque.
                            if (a != null) a[y * w + x] = am != 0 ? Chan(v, am) : (byte)255;
                        }
                        else
                        {
                            px.Rgb[o] = d[q + 2]; px.Rgb[o + 1] = d[q + 1]; px.Rgb[o + 2] = d[q];
                            if (a != null) a[y * w + x] = d[q + 3];
                        }
                        break;
                    }
                    default: return null;
                    }
                }
            }
            px.A = a;
            return px;
        }

        /// <summary>BI_RLE8 / BI_RLE4 into one palette index per pixel, bottom row first.</summary>
        static byte[] Rle(byte[] d, int at, int end, int w, int h, bool four)
        {
            // Writes outside the image are dropped, so deltas and long runs cannot overrun the
            // buffer.
            var idx = new byte[w * h];
            int x = 0, y = 0;
            void Put(int c) { if (x < w && y < h) idx[y * w + x] = (byte)c; x++; }
            while (at + 1 < end && y < h)
            {
                int n = d[at], v = d[at + 1];
                at += 2;
                if (n > 0)
                {
                    // In 4-bit runs the high and low nibbles alternate, starting with the high
                    // one.
                    for (int i = 0; i < n; i++) Put(four ? (i % 2 == 0 ? v >> 4 : v & 15) : v);
                }
                else if (v == 0) { x = 0; y++; }
                else if (v == 1) break;
                else if (v == 2) { if (at + 1 >= end) break; x += d[at]; y += d[at + 1]; at += 2; }
                else
                {
                    // Example: a 4-bit absolute run of 5 pixels takes 3 bytes and moves on 4, to
                    // keep word alignment.
                    int bytes = four ? (v + 1) / 2 : v;
                    if (at + bytes > end) break;
                    for (int i = 0; i < v; i++) Put(four ? (i % 2 == 0 ? d[at + i / 2] >> 4 : d[at + i / 2] & 15) : d[at + i]);
                    at += (bytes + 1) / 2 * 2;   // runs are padded to a word
                }
            }
            return idx;
        }
    }
}
