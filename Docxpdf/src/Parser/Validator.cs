/*
 * Rejects inputs that are not usable Word packages before parsing, throwing
 * InvalidDocumentException with a message meant for the user. Cheap byte checks on the first 4096
 * bytes come first. Then the zip is opened and checked for OpenDocument content, encryption, size
 * and a main document part. ValidateImpl returns the opened package, while Validate only runs the
 * checks.
 */
using System;
using System.Collections.Generic;
using Docxpdf.Model;
using Docxpdf.Util;
using static Docxpdf.Util.Py;

namespace Docxpdf.Parser
{
    public sealed class InvalidDocumentException : Exception
    {
        public InvalidDocumentException(string message) : base(message) { }
    }

    public static class Validator
    {
        /// <summary>
        /// 500 MiB, compared against the package's total uncompressed size.
        /// </summary>
        internal const long MaxUncompressedBytes = 500L * 1024 * 1024;
        private static readonly byte[] OleMagic = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

        public static void Validate(byte[] data, string displayName)
        {
            ValidateImpl(data, displayName);
        }

        internal static ZipPackage ValidateImpl(byte[] data, string displayName)
        {
            byte[] head = Py.Slice(data, 0, 4096);
            // The OLE compound-file signature marks both legacy .doc files and encrypted packages,
            // hence the combined message.
            if (Py.StartsWith(head, 0, OleMagic))
                throw new InvalidDocumentException("This is a legacy .doc file or a password-protected document. Save it as an unprotected .docx first.");

            // Leading ASCII whitespace is skipped before testing for an RTF header.
            int k = 0;
            while (k < head.Length && IsAsciiSpace(head[k])) k++;
            if (Py.StartsWith(head, k, Py.Ascii("{\\rtf")))
                throw new InvalidDocumentException("This is an RTF file, not a .docx; save it as .docx first.");
            // Passes if a local-file-header signature appears anywhere in the head or PK appears
            // in the first four bytes.
            if (Py.IndexOf(head, ZipPackage.LocalSig) < 0 && Py.IndexOf(Py.Slice(head, 0, 4), Py.Ascii("PK")) < 0)
                throw new InvalidDocumentException("Not a .docx file (not a ZIP package): " + displayName);

            ZipPackage zf = ZipPackage.Open(data);
            var names = new HashSet<string>(zf.NameList);

            if (names.Contains("mimetype"))
            {
                var mt = zf.Read("mimetype") ?? new byte[0];
                if (Py.IndexOf(mt, Py.Ascii("opendocument")) >= 0)
                    throw new InvalidDocumentException("This is an OpenDocument (.odt) file with a .docx name; save it as .docx first.");
            }
            if (names.Contains("EncryptedPackage"))
                throw new InvalidDocumentException("The document is password-protected.");
            if (zf.TotalUncompressedSize > MaxUncompressedBytes)
                throw new InvalidDocumentException("The document is too large to process.");

            var pkg = new Package(zf);
            string main = pkg.MainPart();
            // MainPart can return its fallback name without checking it, so existence is tested
            // here.
            if (!names.Contains(main))
                throw new InvalidDocumentException("No main document part found; not a Word document.");

            return zf;
        }

        private static bool IsAsciiSpace(byte b)
        {
            // Space plus tab, line feed, vertical tab, form feed and carriage return.
            return b == 0x20 || (b >= 0x09 && b <= 0x0D);
        }
    }
}
