/*
 * Writes numbered PDF objects to an output stream while tracking each object's byte offset. Alloc
 * reserves numbers, which lets objects refer to one another before they are written. Obj and
 * Stream then write the bodies and record where each starts. Finish writes the cross-reference
 * table and trailer. Every byte goes through Raw, so the running position and the SHA-256 hash
 * always cover the whole output.
 */
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Docxpdf.Imaging;

namespace Docxpdf.Pdf;

/// <summary>Indirect-object allocator + xref emitter. Alloc() reserves
/// object numbers, Obj()/Stream() write them, Finish() emits the xref and trailer.</summary>
internal sealed class PdfObjWriter
{
    private readonly Stream _out;
    private long _pos;
    /// <summary>
    /// Entry 0 is a placeholder for the free-list head. A value of -1 marks an object number that
    /// has been reserved but not yet written.
    /// </summary>
    private readonly List<long> _offsets = new List<long>() { 0 };
    private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    private static readonly Encoding Latin1 = Encoding.Latin1;

    public PdfObjWriter(Stream output) { _out = output; }

    /// <summary>
    /// Numbers are handed out in order starting at 1. Allocating costs nothing in the output until
    /// the object is written.
    /// </summary>
    public int Alloc() { _offsets.Add(-1); return _offsets.Count - 1; }
    public int Count { get { return _offsets.Count; } }

    public void Raw(byte[] b)
    {
        _out.Write(b, 0, b.Length);
        _hash.AppendData(b);
        _pos += b.Length;
    }

    /// <summary>First 16 bytes of the SHA-256 over everything written so far. No clock,
    /// no pid, no path; identical inputs give identical ids.</summary>
    public byte[] ContentId() { byte[] h = _hash.GetHashAndReset(); var s = new byte[16]; System.Buffer.BlockCopy(h, 0, s, 0, 16); return s; }
    public void Raw(string s) { Raw(Latin1.GetBytes(s)); }

    public void Obj(int n, string body)
    {
        _offsets[n] = _pos;
        Raw(n + " 0 obj\n" + body + "\nendobj\n");
    }

    public void Stream(int n, string dict, byte[] data, bool compress)
    {
        // Compression happens before /Length is written, so the length is the compressed byte
        // count.
        if (compress) { data = Zlib.Compress(data); dict = "/Filter /FlateDecode " + dict; }
        _offsets[n] = _pos;
        Raw(n + " 0 obj\n<< " + dict + " /Length " + data.Length + " >>\nstream\n");
        Raw(data);
        Raw("\nendstream\nendobj\n");
    }

    public void Finish(int root, int info, byte[] id)
    {
        // Reserved numbers that were never written become null objects. This way every xref entry
        // points at a real object.
        for (int i = 1; i < _offsets.Count; i++)
            if (_offsets[i] < 0) Obj(i, "null");

        long xrefPos = _pos;
        var sb = new StringBuilder();
        sb.Append("xref\n0 ").Append(_offsets.Count).Append('\n');
        sb.Append("0000000000 65535 f \n");
        for (int i = 1; i < _offsets.Count; i++)
            sb.Append(_offsets[i].ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
        var idh = new StringBuilder();
        foreach (byte b in id) idh.Append(b.ToString("x2", CultureInfo.InvariantCulture));
        // The same content id fills both ID slots, so identical input gives an identical trailer.
        sb.Append("trailer\n<< /Size ").Append(_offsets.Count).Append(" /Root ").Append(root)
          .Append(" 0 R /Info ").Append(info).Append(" 0 R /ID [<").Append(idh).Append("> <").Append(idh).Append(">] >>\n")
          .Append("startxref\n").Append(xrefPos).Append("\n%%EOF\n");
        Raw(sb.ToString());
        _out.Flush();
    }
}
