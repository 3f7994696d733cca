using System.IO.Compression;
using System.Text;
using UglyToad.PdfPig;

// Tests share the process-wide font library and console, which some of them swap.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Docxpdf.Tests;

/// <summary>Builds small .docx packages in memory and reads PDFs back.</summary>
internal static class TestDocx
{
    public const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    const string NsDecl = "xmlns:w=\"" + W + "\" " +
        "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" " +
        "xmlns:m=\"http://schemas.openxmlformats.org/officeDocument/2006/math\" " +
        "xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\" " +
        "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" " +
        "xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\" " +
        "xmlns:c=\"http://schemas.openxmlformats.org/drawingml/2006/chart\"";

    /// <summary>A paragraph per text, each a single run.</summary>
    public static string Paras(params string[] texts)
        => string.Concat(texts.Select(t => $"<w:p><w:r><w:t xml:space=\"preserve\">{System.Security.SecurityElement.Escape(t)}</w:t></w:r></w:p>"));

    /// <summary>A package whose body is <paramref name="body"/>; extra parts are added as given,
    /// and <paramref name="rels"/> are Relationship elements of the main document part.</summary>
    public static byte[] Docx(string body, Dictionary<string, object> parts = null, string rels = "")
    {
        var all = new Dictionary<string, object>
        {
            ["[Content_Types].xml"] =
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>",
            ["_rels/.rels"] =
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>",
            ["word/document.xml"] =
                $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><w:document {NsDecl}><w:body>{body}</w:body></w:document>",
            ["word/_rels/document.xml.rels"] =
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" + rels + "</Relationships>",
        };
        if (parts != null) foreach (var kv in parts) all[kv.Key] = kv.Value;
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var kv in all)
            {
                using var s = zip.CreateEntry(kv.Key).Open();
                byte[] b = kv.Value as byte[] ?? Encoding.UTF8.GetBytes((string)kv.Value);
                s.Write(b, 0, b.Length);
            }
        return ms.ToArray();
    }

    /// <summary>A relationship of the main document part; type is the last segment of the officeDocument relationship type.</summary>
    public static string Rel(string id, string type, string target, bool external = false)
        => $"<Relationship Id=\"{id}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/{type}\" Target=\"{target}\"" +
           (external ? " TargetMode=\"External\"" : "") + "/>";

    /// <summary>Wraps XML in a part with the usual namespace declarations (root element given).</summary>
    public static string Part(string root, string inner) => $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><w:{root} {NsDecl}>{inner}</w:{root}>";

    /// <summary>A PDF of what <paramref name="draw"/> puts on a PdfCanvas.</summary>
    public static byte[] Pdf(Action<Docxpdf.Pdf.PdfCanvas> draw)
    {
        var ms = new MemoryStream();
        var c = new Docxpdf.Pdf.PdfCanvas(ms);
        draw(c);
        c.Save();
        return ms.ToArray();
    }

    /// <summary>The text of each page of a PDF.</summary>
    public static List<string> PageTexts(byte[] pdf)
    {
        using var doc = PdfDocument.Open(pdf);
        return doc.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))).ToList();
    }
}
