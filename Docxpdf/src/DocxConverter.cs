using System;
using System.Collections.Generic;
using System.IO;
using Docxpdf.Fonts;
using Docxpdf.Layout;
using Docxpdf.Parser;

namespace Docxpdf
{
    /// <summary>Outcome of a conversion: the output byte stream plus diagnostics for the UI.</summary>
    public sealed class ConversionResult
    {
        /// <summary>Where the PDF was written (set by the file-to-file overloads; null when writing to a stream).</summary>
        public string OutputPath { get; internal set; }
        /// <summary>
        /// Number of laid-out pages that were rendered.
        /// </summary>
        public int Pages { get; internal set; }
        /// <summary>
        /// Defaults to an empty list, so callers never see null here.
        /// </summary>
        public IReadOnlyList<string> Warnings { get; internal set; } = Array.Empty<string>();
        /// <summary>Requested font → the real font whose glyph metrics were used.</summary>
        public IReadOnlyDictionary<string, string> FontSubstitutions { get; internal set; } =
            new Dictionary<string, string>();
    }

    /// <summary>
    /// Converts .docx documents to PDF from a file, a stream or a byte buffer.
    /// </summary>
    public static class DocxConverter
    {
        /// <summary>
        /// Install extra font-search directories for this process; the system font directories
        /// are searched as well.
        /// </summary>
        public static void SetFontDirectories(IEnumerable<string> directories)
            => FontRegistry.SetLibrary(new FontLibrary(FontLibraryDefaults.WithSystemDirs(
                new List<string>(directories))));

        /// <summary>Convert a .docx file and write a .pdf (default: same name with .pdf extension).</summary>
        public static ConversionResult Convert(string sourcePath, string outputPath = null)
        {
            // A null path is a caller error and throws ArgumentNullException, not
            // ConversionException. Only a missing file or a directory becomes a user-facing
            // message.
            if (sourcePath == null) throw new ArgumentNullException(nameof(sourcePath));
            if (!File.Exists(sourcePath))
                throw new ConversionException(Directory.Exists(sourcePath)
                    ? "Not a file: " + sourcePath : "File not found: " + sourcePath);
            byte[] data;
            try { data = File.ReadAllBytes(sourcePath); }
            catch (Exception ex) { throw new ConversionException("Cannot read " + sourcePath + ": " + ex.Message, ex); }

            // By default the output goes next to the source with a .pdf extension, e.g.
            // "in/a.docx" becomes "in/a.pdf".
            string dest = outputPath ?? Path.ChangeExtension(sourcePath, ".pdf");
            // The path is made absolute first because GetDirectoryName of a bare "a.pdf" is empty.
            // A missing parent directory is created before conversion starts.
            string parent = Path.GetDirectoryName(Path.GetFullPath(dest));
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);

            // Only the file name goes into error messages, not the full path.
            var res = ConvertCore(data, Path.GetFileName(sourcePath), out var pdf);
            // The file is written only after conversion succeeds. A failed conversion writes
            // nothing to dest.
            try { File.WriteAllBytes(dest, pdf); }
            catch (Exception ex) { throw new ConversionException("Cannot write " + dest + ": " + ex.Message, ex); }
            res.OutputPath = dest;
            return res;
        }

        /// <summary>Convert a .docx byte stream to a .pdf byte stream.</summary>
        public static ConversionResult Convert(Stream source, Stream output)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (output == null) throw new ArgumentNullException(nameof(output));
            // The whole source is buffered, read from its current position to its end. Neither
            // stream is closed here; the caller owns both.
            using (var ms = new MemoryStream())
            {
                source.CopyTo(ms);
                var res = ConvertCore(ms.ToArray(), "document", out var pdf);
                // Output is written in one call after conversion, so nothing reaches it when
                // conversion throws.
                output.Write(pdf, 0, pdf.Length);
                return res;
            }
        }

        /// <summary>Convert a .docx byte buffer to a .pdf byte buffer.</summary>
        public static byte[] Convert(byte[] docx, out ConversionResult result)
        {
            if (docx == null) throw new ArgumentNullException(nameof(docx));
            result = ConvertCore(docx, "document", out var pdf);
            return pdf;
        }

        /// <summary>
        /// Same as the overload above, with the diagnostics dropped.
        /// </summary>
        public static byte[] Convert(byte[] docx) => Convert(docx, out _);

        /// <summary>
        /// Copies the shared substitution map while holding its lock, so the result does not change
        /// when the map changes later.
        /// </summary>
        static Dictionary<string, string> SnapshotSubstitutions()
        {
            var subs = FontRegistry.Library.Substitutions;
            lock (subs) return new Dictionary<string, string>(subs);
        }

        static ConversionResult ConvertCore(byte[] data, string name, out byte[] pdf)
        {
            // Validation failures keep their own message, with no "Failed to convert" prefix.
            try { Validator.Validate(data, name); }
            catch (InvalidDocumentException ex) { throw new ConversionException(ex.Message, ex); }
            // ConversionExceptions thrown in here pass through unwrapped. Every other exception
            // becomes a ConversionException below.
            try
            {
                var doc = DocxParser.Parse(data);
                var pages = LayoutEngine.Run(doc);
                using (var ms = new MemoryStream())
                {
                    // Rendering goes to memory, so pdf is set only from a fully rendered document.
                    Renderer.RenderPdf(pages, ms, doc.Title, doc.Author);
                    pdf = ms.ToArray();
                    return new ConversionResult
                    {
                        Pages = pages.Count,
                        Warnings = doc.Warnings.ToArray(),
                        FontSubstitutions = SnapshotSubstitutions(),
                    };
                }
            }
            catch (ConversionException) { throw; }
            catch (Exception ex)
            {
                // The message is prefixed with the source name, e.g. "Failed to convert document:
                // ...".
                throw new ConversionException("Failed to convert " + name + ": " + ex.Message, ex);
            }
        }
    }
}
