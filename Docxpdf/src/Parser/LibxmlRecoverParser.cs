/*
 * Parses an XML byte array into an XElement tree in recovery mode: an error clears a
 * well-formedness flag through Fatal and parsing goes on, while Halt stops all tree building.
 * ParseDocument detects the encoding and reads the XML declaration, the DOCTYPE and its internal
 * subset, then the root element, whose content loop dispatches to tags, CDATA, comments, PIs,
 * references and character data. All readers share one cursor over a zero-padded byte buffer read
 * as UTF-8, which parameter-entity expansion swaps out and later restores. Open start tags, open
 * XElements and namespace bindings sit on stacks popped in step, and text is buffered per element
 * until FlushText. Nothing is reset, so an instance parses one document.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Docxpdf.Parser;

/// <summary>
/// C# port of the libxml2 recovery parser building an XElement tree,
/// including encoding detection, the general/parameter entity tables and
/// strict UTF-8 validation.
/// </summary>
internal sealed class LibxmlRecoverParser
{
    /// <summary>
    /// Input bytes followed by eight zero bytes of padding, so fixed lookahead such as buf[cur + 3]
    /// near the end reads 0 instead of throwing. The constructor, PushPE, PopPE and
    /// ConvertRemainder each replace it, and every replacement keeps the padding.
    /// </summary>
    private byte[] buf;
    private int cur; // buf[cur] == current char; buf[end] == '\0' (appended)
    private int end; // length of the document

    /// <summary>
    /// Only Halt changes it. While it is nonzero, Characters, StartElementNs, EndElementNs and
    /// Reference add nothing to the tree, and Stopped (above 1) ends the parsing loops that test
    /// it.
    /// </summary>
    private int disableSAX; // 0 parse, 2 stopped

    /// <summary>
    /// Makes EncodingError call Fatal for the first malformed sequence only; later ones are still
    /// skipped byte by byte.
    /// </summary>
    private bool encodingErrorReported;
    /// <summary>
    /// Once set, SetDeclaredEncoding ignores any encoding declaration, so a UTF-16 BOM wins over
    /// encoding="latin1" in the declaration.
    /// </summary>
    private bool hasEncoding; // input has an encoding (declared or via BOM)

    /// <summary>
    /// Set by ParseDocTypeDecl when the DOCTYPE carries a SYSTEM or PUBLIC identifier; LookupEntity
    /// then stops flagging undeclared general entities unless the document is standalone.
    /// </summary>
    private bool hasExternalSubset; // no undeclared entities while false
    /// <summary>
    /// Cleared by Fatal and never set back. Once false, ParseReference drops every entity
    /// reference, including the predefined ones, and the end-of-input checks in
    /// ParseContentInternal, ParseElement and ParseDocument skip their own error.
    /// </summary>
    private bool wellFormed = true;
    /// <summary>
    /// Only the value 1 changes behaviour: it makes undeclared general and parameter entity
    /// references errors in LookupEntity and ParsePEReference.
    /// </summary>
    private int standalone = -1; // -1 unset, -2 not declared, 0 "no", 1 "yes"
    /// <summary>
    /// Maps a parameter entity name to the raw bytes between its quotes, unexpanded;
    /// ParseEntityDecl keeps the first declaration and ParsePEReference pushes these bytes as
    /// input.
    /// </summary>
    private readonly Dictionary<string, byte[]> paramEntities = new();

    // ---- general entities: declared, external and unparsed (NDATA) names ---
    private readonly HashSet<string> declaredEntities = new();
    /// <summary>
    /// Names declared with a SYSTEM or PUBLIC identifier and no NDATA; each is also in
    /// declaredEntities, and a reference to one inside an attribute value is an error.
    /// </summary>
    private readonly HashSet<string> externalEntities = new();
    /// <summary>
    /// NDATA names; LookupEntity treats any reference to one as an error and reports it as not
    /// found.
    /// </summary>
    private readonly HashSet<string> unparsedEntities = new();

    /// <summary>
    /// The first element appended while no element is open; ParseDocument returns it.
    /// </summary>
    private XElement? root;
    /// <summary>
    /// The open element that receives children and text; it is the top of nodeTab, or null when no
    /// element is open.
    /// </summary>
    private XElement? node;
    /// <summary>
    /// Stack of open XElements, pushed by StartElementNs and popped by NodePop; its count is the
    /// depth checked against MaxDepth.
    /// </summary>
    private readonly List<XElement> nodeTab = new();

    // ---- text: character data is coalesced per element before flushing ----
    private StringBuilder? curText;
    /// <summary>
    /// Element that curText belongs to; Characters compares it with node to decide whether to keep
    /// appending or to flush and start a new buffer.
    /// </summary>
    private XElement? curTextOwner;
    private readonly Dictionary<XElement, StringBuilder> pendingText = new();

    /// <summary>
    /// One entry per open start tag on nameTab: the name and prefix the end tag must match, the
    /// resolved URI, and NsNr, the number of namespace bindings the tag pushed, which NsPop removes
    /// when the element closes.
    /// </summary>
    private sealed class StartTag
    {
        public string Name = "";
        public string? Prefix;
        public string? Uri;
        public int NsNr;
    }

    /// <summary>
    /// Stack of open start tags; ParseElementStart pushes, while ParseElementEnd, the empty-tag
    /// path and the unwinding in ParseContentInternal pop.
    /// </summary>
    private readonly List<StartTag> nameTab = new();

    // ---- namespaces ---------------------------------------------------------
    private sealed class NsEntry
    {
        public string? Prefix;
        public string Uri = "";
        /// <summary>
        /// Records which start tag pushed the binding; NsPush compares it with elementId to tell a
        /// second binding of a prefix on the same tag from one that shadows an ancestor's.
        /// </summary>
        public int ElementId;
    }

    private readonly List<NsEntry> nsTab = new();
    /// <summary>
    /// Incremented once per start tag in ParseStartTag2 before its attributes are read, so every
    /// binding of one tag shares the same id.
    /// </summary>
    private int elementId;

    private const string XML_NS = "http://www.w3.org/XML/1998/namespace";

    /// <summary>
    /// Nesting limit: StartElementNs halts when 256 elements are open and another starts,
    /// ParseElementStart when more than 256 start tags are open.
    /// </summary>
    private const int MaxDepth = 256;

    // Sentinel returned by CurrentChar for a malformed UTF-8 sequence; it is
    // a flag, never a consumed character.
    private const int InvalidChar = 0x200000;

    // Set once a %name; reference has been seen; undeclared general entities
    // are then tolerated.
    private bool hasPErefs;

    // Longer names are rejected (well-formedness error).
    private const int MaxNameLength = 50000;

    // Default (non-strict) attribute normalization: names with special
    // attribute types ("elem|attr"), whose values are whitespace-normalized.
    private readonly HashSet<string> specialAttrs = new();

    // ---- parameter entities: nested expansion stack ------------------------
    // A %PE; reference pushes its replacement onto the input; the content is
    // parsed from the start and the end of the input pops back.
    private sealed class SavedInput
    {
        /// <summary>
        /// Input state to restore when the expanded text ends; Name is taken off the expanding set
        /// on restore.
        /// </summary>
        public byte[] Buf = System.Array.Empty<byte>();
        public int Cur;
        public int End;
        public string Name = "";
    }

    /// <summary>
    /// Stack of enclosing inputs; its count is the nesting depth of parameter entity expansion.
    /// </summary>
    private readonly List<SavedInput> inputTab = new();

    // Currently-expanding PE names: a name that is already being expanded is
    // direct recursion (malformed).
    private readonly HashSet<string> expanding = new();

    /// <summary>
    /// True while reading the replacement text of a parameter entity rather than the document
    /// itself.
    /// </summary>
    private bool InPE => inputTab.Count > 0;

    // xmlPushInput: expand the %name; PE into the input stream.
    private void PushPE(string name, byte[] value)
    {
        // The enclosing buffer and position are saved first, so PopPE resumes right after the ';'
        // of the reference.
        inputTab.Add(new SavedInput { Buf = buf, Cur = cur, End = end, Name = name });
        // The copy gets the same eight zero bytes as the document buffer, so the end of the
        // replacement reads as '\0' and SkipBlanksPE can detect it.
        buf = new byte[value.Length + 8];
        System.Buffer.BlockCopy(value, 0, buf, 0, value.Length);
        cur = 0;
        end = value.Length;
        // Marking the name lets ParsePEReference detect a reference to an entity whose text is
        // still being read.
        expanding.Add(name);
    }

    private void PopPE()
    {
        // Popping with nothing saved is a no-op.
        if (inputTab.Count == 0) return;
        SavedInput saved = inputTab[inputTab.Count - 1];
        inputTab.RemoveAt(inputTab.Count - 1);
        expanding.Remove(saved.Name);
        buf = saved.Buf;
        cur = saved.Cur;
        end = saved.End;
    }

    // Skips whitespace; at the end of an expanded PE input it pops back to the
    // enclosing input and continues. Stops before a '%'.
    private int SkipBlanksPE()
    {
        // Outside an expansion this is plain SkipBlanks, with no popping.
        if (!InPE) return SkipBlanks();
        int c = 0;
        while (!Stopped)
        {
            if (IsBlank(RAW))
            {
                Next();
            }
            else if (RAW == '%')
            {
                break; // another PE reference: handled by the caller
            }
            else if (RAW == '\0' && cur >= end && InPE)
            {
                PopPE(); // end of the saved stream: pop back and continue
            }
            else break;
            // Pops count like blanks, so reaching the end of a replacement text counts as a
            // separator. Example: "<!ELEMENT a ANY>" expanded from %e; returns 1 once its '>' is
            // passed, even with no trailing space.
            c++;
        }
        return c;
    }

    // ---- input ---------------------------------------------------------------
    public LibxmlRecoverParser(byte[] data)
    {
        // Copies the data so the caller's array is never changed, adding eight zero bytes so
        // buf[end] is '\0' and short lookahead stays in range.
        buf = new byte[data.Length + 8];
        System.Buffer.BlockCopy(data, 0, buf, 0, data.Length);
        end = data.Length;
        cur = 0;
    }

    /// <summary>
    /// Halt sets disableSAX to 2, the only value that counts as stopped.
    /// </summary>
    private bool Stopped => disableSAX > 1;
    /// <summary>
    /// Reads without a bounds check and relies on the zero padding after end.
    /// </summary>
    private int RAW => buf[cur];
    /// <summary>
    /// Unlike RAW, returns 0 past the array, so Cmp can probe a keyword longer than the rest of the
    /// buffer.
    /// </summary>
    private int NXT(int n) => cur + n < buf.Length ? buf[cur + n] : 0;

    /// <summary>
    /// After Halt, errors are no longer recorded.
    /// </summary>
    private void Fatal()
    {
        if (Stopped) return;
        wellFormed = false;
    }

    private void Halt() => disableSAX = 2;

    private static bool IsBlank(int c) => c == ' ' || c == '\t' || c == '\n' || c == '\r';

    /// <summary>
    /// Allowed characters below U+0100: tab, LF, CR and anything from space up; other control
    /// bytes, including NUL, fail.
    /// </summary>
    private static bool IsByteChar(int c) =>
        (c >= 0x09 && c <= 0x0A) || c == 0x0D || c >= 0x20;

    /// <summary>
    /// The XML Char rule: U+000B, U+D800 and U+FFFE fail, U+FFFD and U+10000 pass. CurrentChar's
    /// InvalidChar sentinel, 0x200000, fails as well, which ends scanning loops that do not
    /// substitute it.
    /// </summary>
    private static bool IsChar(int c) =>
        c >= 0x100
            ? c <= 0xD7FF || (c >= 0xE000 && c <= 0xFFFD) || (c >= 0x10000 && c <= 0x10FFFF)
            : IsByteChar(c);

    private bool Cmp(string s)
    {
        // Byte-wise compare at cur that never moves the cursor; callers Skip the length themselves
        // after a match.
        for (int i = 0; i < s.Length; i++) if (NXT(i) != s[i]) return false;
        return true;
    }

    /// <summary>
    /// Raw advance with no UTF-8 or \r\n handling, used only after matching known ASCII text.
    /// </summary>
    private void Skip(int n) => cur += n;

    /// <summary>
    /// Counts the blanks it passes; callers use a zero result to flag a missing separator. The zero
    /// byte at buf[end] stops it at the end of the input.
    /// </summary>
    private int SkipBlanks()
    {
        int c = 0;
        while (IsBlank(buf[cur])) { cur++; c++; }
        return c;
    }

    // libxml2 xmlFatalErrMsgInt(XML_ERR_INVALID_ENCODING)
    private void EncodingError()
    {
        // Only the first malformed sequence is reported, so a long run of Latin-1 bytes read as
        // UTF-8 yields one error, not one per byte.
        if (encodingErrorReported) return;
        Fatal();
        encodingErrorReported = true;
    }

    // ---- UTF-8 decode / encode ----------------------------------------------
    // xmlNextChar: advance past one well-formed UTF-8 sequence (or one byte).
    private void Next()
    {
        // At or past end the cursor does not move.
        if (cur >= end) return;
        int rem = end - cur;
        int c = buf[cur];
        if (c < 0x80)
        {
            // A \r\n pair is stepped over as one character, matching CurrentChar's folding.
            cur = (c == '\r' && buf[cur + 1] == '\n') ? cur + 2
                : cur + 1;
            return;
        }
        // A lead byte at or above 0x80 needs a continuation byte (10xxxxxx) next; a lone
        // continuation byte or a truncated sequence falls through to the error.
        if (rem >= 2 && (buf[cur + 1] & 0xC0) == 0x80)
        {
            // Leads C0 and C1 can only form overlong encodings of ASCII, so only C2..DF advance by
            // two.
            if (c < 0xE0) { if (c >= 0xC2) { cur += 2; return; } }
            else
            {
                // Lead and second byte are combined into one number so a single range test
                // excludes overlong three-byte forms (below E0 A0) and the surrogate block ED
                // A0..ED BF. Example: E2 82 AC gives 0xE282, inside the range, so the sequence
                // takes 3 bytes.
                int c2 = (c << 8) | buf[cur + 1];
                if (rem >= 3 && (buf[cur + 2] & 0xC0) == 0x80)
                {
                    if (c < 0xF0)
                    {
                        // E0 A0.., no surrogates (ED A0..ED BF)
                        if (c2 >= 0xE0A0 && (c2 < 0xEDA0 || c2 >= 0xEE00))
                        {
                            cur += 3;
                            return;
                        }
                    }
                    else if (rem >= 4 && (buf[cur + 3] & 0xC0) == 0x80 &&
                             c2 >= 0xF090 && c2 < 0xF490)
                    {
                        // Lead and second byte between F0 90 and F4 8F cover exactly
                        // U+10000..U+10FFFF; lower pairs are overlong and higher ones exceed the
                        // Unicode range.
                        cur += 4;
                        return;
                    }
                }
            }
        }
        // Any other lead or a bad continuation skips a single byte, so the next byte is tried as a
        // fresh start.
        EncodingError();
        cur += 1;
    }

    // xmlCurrentChar: decode the char at cur. InvalidChar sentinel on malformed
    // UTF-8; a sequence cut off by the end of the input yields 0 with len 0.
    private int CurrentChar(out int len)
    {
        // Callers add len to move past the character; the one exception is \r\n, where cur is
        // moved onto the \n here. Example: \r\n at cur 5 moves cur to 6 and returns '\n' with len
        // 1, so the caller's cur += len lands on 7.
        int rem = end - cur;
        int c = buf[cur];
        if (c < 0x80)
        {
            if (c < 0x20)
            {
                if (c == '\r')
                {
                    // This is the only place the decoder moves cur; it makes a \r\n pair read as a
                    // single '\n'.
                    if (buf[cur + 1] == '\n') cur++;
                    len = 1;
                    return '\n';
                }
                if (c == 0)
                {
                    // A zero byte at end is the terminator: len 0 tells callers nothing was
                    // consumed.
                    if (cur >= end) { len = 0; return 0; }
                    // embedded NUL: report like libxml (XML_ERR_INVALID_CHAR)
                    len = 1;
                    Fatal();
                    return 0;
                }
            }
            len = 1;
            return c;
        }
        // A multibyte lead too close to end gives 0 with len 0 and no error, so callers treat it
        // like the end of input.
        if (rem < 2) { len = 0; return 0; }
        if ((buf[cur + 1] & 0xC0) == 0x80)
        {
            int v;
            if (c < 0xE0)
            {
                if (c >= 0xC2)
                {
                    // Two-byte decode, e.g. C3 A9: (0x03 << 6) | 0x29 = 0xE9.
                    v = ((c & 0x1F) << 6) | (buf[cur + 1] & 0x3F);
                    len = 2;
                    return v;
                }
            }
            else
            {
                if (rem < 3) { len = 0; return 0; }
                if ((buf[cur + 2] & 0xC0) == 0x80)
                {
                    if (c < 0xF0)
                    {
                        v = ((c & 0x0F) << 12) | ((buf[cur + 1] & 0x3F) << 6) | (buf[cur + 2] & 0x3F);
                        // Overlong results below 0x800 and surrogates D800..DFFF are rejected here
                        // by value rather than by byte ranges.
                        if (!(v < 0x800 || (v >= 0xD800 && v < 0xE000)))
                        {
                            len = 3;
                            return v;
                        }
                    }
                    else
                    {
                        if (rem < 4) { len = 0; return 0; }
                        if ((buf[cur + 3] & 0xC0) == 0x80)
                        {
                            // Example: F0 9F 98 80 gives (0 << 18) | (0x1F << 12) | (0x18 << 6) |
                            // 0 = 0x1F600. Results below 0x10000 (overlong) or from 0x110000 up
                            // are rejected.
                            v = ((c & 0x0F) << 18) | ((buf[cur + 1] & 0x3F) << 12) | ((buf[cur + 2] & 0x3F) << 6) | (buf[cur + 3] & 0x3F);
                            if (v >= 0x10000 && v < 0x110000)
                            {
                                len = 4;
                                return v;
                            }
                        }
                    }
                }
            }
        }
        // len 1 lets callers skip just the bad lead byte and resynchronise on the next one.
        EncodingError();
        len = 1;
        return InvalidChar;
    }

    // Character decode with malformed sequences replaced by U+FFFD.
    private int CurrentCharRecover(out int len)
    {
        // Lets text, comment, CDATA and PI scanners keep going over bad bytes, one U+FFFD per
        // byte, since IsChar accepts U+FFFD but rejects the sentinel.
        int c = CurrentChar(out len);
        return c == InvalidChar ? 0xFFFD : c;
    }

    // Length of the well-formed UTF-8 sequence at p, or 0 (after reporting an
    // encoding error) when it is malformed. U+FFFE/U+FFFF are reported but
    // still consumed.
    private int Utf8MultibyteLen(int p)
    {
        // Reads up to three bytes past p without length checks, relying on the zero padding: a
        // zero is never a continuation byte, so a sequence cut by the end fails.
        int a = buf[p], b = buf[p + 1];
        if ((b & 0xC0) == 0x80)
        {
            if (a < 0xE0)
            {
                if (a >= 0xC2) return 2;
            }
            else
            {
                int c = buf[p + 2];
                if ((c & 0xC0) == 0x80)
                {
                    if (a < 0xF0)
                    {
                        // E0 with a second byte below A0 is overlong; ED with A0 or more encodes a
                        // surrogate.
                        bool bad = (a == 0xE0 && b < 0xA0) || (a == 0xED && b >= 0xA0);
                        if (!bad)
                        {
                            // EF BF BE and EF BF BF are U+FFFE and U+FFFF: not XML characters, so
                            // an error is recorded, yet the three bytes are kept in the attribute
                            // value.
                            if (a == 0xEF && b == 0xBF && c >= 0xBE)
                            {
                                Fatal();
                            }
                            return 3;
                        }
                    }
                    else if ((buf[p + 3] & 0xC0) == 0x80)
                    {
                        // F0 below 90 is overlong; F4 from 90 up and any lead above F4 go past
                        // U+10FFFF.
                        bool bad = (a == 0xF0 && b < 0x90) || (a >= 0xF4 && (a > 0xF4 || b >= 0x90));
                        if (!bad) return 4;
                    }
                }
            }
        }
        EncodingError();
        return 0;
    }

    /// <summary>
    /// Supplementary code points become a surrogate pair via char.ConvertFromUtf32; values from
    /// 0x110000 up append nothing.
    /// </summary>
    private static void AppendCodePoint(StringBuilder sb, int v)
    {
        if (v < 0x10000) sb.Append((char)v);
        else if (v < 0x110000) sb.Append(char.ConvertFromUtf32(v));
    }

    private string Str(int start, int len) =>
        System.Text.Encoding.UTF8.GetString(buf, start, len);

    // ---- name / qname / nmtoken parsing --------------------------------------
    private static bool IsNameStartChar(int c) =>
        c == 0x3A || c == '_' ||
        (c >= 'a' && c <= 'z') ||
        (c >= 'A' && c <= 'Z') ||
        (c >= 0xC0 && c <= 0xD6) || (c >= 0xD8 && c <= 0xF6) || (c >= 0xF8 && c <= 0x2FF) ||
        (c >= 0x370 && c <= 0x37D) || (c >= 0x37F && c <= 0x1FFF) ||
        (c >= 0x200C && c <= 0x200D) || (c >= 0x2070 && c <= 0x218F) ||
        (c >= 0x2C00 && c <= 0x2FEF) || (c >= 0x3001 && c <= 0xD7FF) ||
        (c >= 0xF900 && c <= 0xFDCF) || (c >= 0xFDF0 && c <= 0xFFFD) ||
        (c >= 0x10000 && c <= 0xEFFFF);

    /// <summary>
    /// Adds digits, '-', '.', U+00B7 and the combining ranges U+0300..U+036F and U+203F..U+2040 to
    /// the name start characters.
    /// </summary>
    private static bool IsNameChar(int c) =>
        c == '-' || c == '.' || (c >= '0' && c <= '9') ||
        c == '_' || c == ':' ||
        (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') ||
        c == 0xB7 ||
        (c >= 0xC0 && c <= 0xD6) || (c >= 0xD8 && c <= 0xF6) || (c >= 0xF8 && c <= 0x2FF) ||
        (c >= 0x300 && c <= 0x36F) || (c >= 0x370 && c <= 0x37D) ||
        (c >= 0x37F && c <= 0x1FFF) || (c >= 0x200C && c <= 0x200D) ||
        (c >= 0x203F && c <= 0x2040) || (c >= 0x2070 && c <= 0x218F) ||
        (c >= 0x2C00 && c <= 0x2FEF) || (c >= 0x3001 && c <= 0xD7FF) ||
        (c >= 0xF900 && c <= 0xFDCF) || (c >= 0xFDF0 && c <= 0xFFFD) ||
        (c >= 0x10000 && c <= 0xEFFFF);

    // ASCII letters, for the name fast paths.
    private static bool AsciiAlpha(int c) => ('a' <= c && c <= 'z') || ('A' <= c && c <= 'Z');

    /// <summary>
    /// Fast path reads a run of ASCII name bytes and accepts it only when the byte that ends the
    /// run is a nonzero ASCII byte. Example: "abc&gt;" returns "abc" with cur on '&gt;'; "abé"
    /// stops on 0xC3 and "abc" at the end of input stops on the zero byte, so both are reparsed
    /// from the start by ParseNameComplex.
    /// </summary>
    private string? ParseName()
    {
        int p = cur;
        int c = buf[p];
        if (AsciiAlpha(c) || c == '_' || c == ':')
        {
            p++;
            while (AsciiAlpha(buf[p]) || (buf[p] >= '0' && buf[p] <= '9') ||
                   buf[p] == '_' || buf[p] == '-' || buf[p] == ':' || buf[p] == '.') p++;
            int b = buf[p];
            if (b > 0 && b < 0x80)
            {
                int n = p - cur;
                // The length check runs before cur moves, so an over-long name leaves the cursor
                // at its start.
                if (n > MaxNameLength) { Fatal(); return null; }
                string ascii = Str(cur, n);
                cur = p;
                return ascii;
            }
        }
        return ParseNameComplex();
    }

    // xmlParseNameComplex
    private string? ParseNameComplex()
    {
        // Returns null without moving cur when the first character cannot start a name, e.g. a
        // digit or '-'.
        int c = CurrentChar(out int len);
        if (!IsNameStartChar(c)) return null;
        int count = len;
        cur += len;
        c = CurrentChar(out len);
        while (IsNameChar(c))
        {
            count += len;
            cur += len;
            c = CurrentChar(out len);
        }
        // Unlike the fast path, cur has already passed an over-long name when null is returned
        // here.
        if (count > MaxNameLength) { Fatal(); return null; }
        // When the name is followed by \r\n, CurrentChar moved cur onto the \n while peeking at
        // the \r, so the start of the name is one byte further back. Example: "ab\r\n" from cur 0
        // ends with cur 3, and the name is read from 3 - (2 + 1) = 0.
        if (buf[cur] == '\n' && cur > 0 && buf[cur - 1] == '\r')
            return Str(cur - (count + 1), count);
        return Str(cur - count, count);
    }

    // xmlParseNCNameComplex
    private string? ParseNCNameComplex()
    {
        // Same as ParseNameComplex except that ':' ends the name, so "a:b" yields "a" with cur on
        // the colon.
        int start = cur;
        int c = CurrentChar(out int len);
        if (!IsNameStartChar(c) || c == ':') return null;
        // Count starts at zero because the loop itself also takes the first character.
        int count = 0;
        while (IsNameChar(c) && c != ':')
        {
            count += len;
            cur += len;
            c = CurrentChar(out len);
        }
        if (count > MaxNameLength) { Fatal(); return null; }
        return Str(start, count);
    }

    // xmlParseNCName: fast path for ASCII names, complex fallback otherwise.
    private string? ParseNCName()
    {
        // Fast path for an ASCII name without colons; it defers to the complex parser when the run
        // reaches end or stops on a non-ASCII or zero byte.
        int p = cur;
        int c = buf[p];
        if (AsciiAlpha(c) || c == '_')
        {
            if (p >= end) return ParseNCNameComplex();
            p++;
            while ((AsciiAlpha(buf[p]) || (buf[p] >= '0' && buf[p] <= '9') ||
                    buf[p] == '_' || buf[p] == '-' || buf[p] == '.') && p < end) p++;
            if (p >= end) return ParseNCNameComplex();
            int b = buf[p];
            if (b > 0 && b < 0x80)
            {
                int n = p - cur;
                if (n > MaxNameLength) { Fatal(); return null; }
                string ascii = Str(cur, n);
                cur = p;
                return ascii;
            }
        }
        return ParseNCNameComplex();
    }

    // xmlParseNmtoken
    private bool ParseNmtoken()
    {
        // Consumes name characters but returns only whether it took any; callers read the text
        // with Str from their own start position.
        int c = CurrentChar(out int len);
        int count = 0;
        while (IsNameChar(c))
        {
            count += len;
            cur += len;
            c = CurrentChar(out len);
        }
        return count > 0;
    }

    // xmlParseQName: prefix and local part via ParseNCName; anything that is
    // not a plain QName is taken whole as the name, without a prefix.
    private string? ParseQName(out string? prefix)
    {
        // Example: "w:p" returns "p" with prefix "w"; "p" returns "p" with no prefix.
        prefix = null;
        int start = cur;
        string? prefixName = null;
        string? localName = ParseNCName();
        bool ncname = false;
        if (localName != null)
        {
            ncname = true;
            if (buf[cur] == ':')
            {
                Next();
                prefixName = localName;
                localName = ParseNCName();
            }
        }
        // A second colon or an empty local part means the token is not a QName, so it is taken
        // whole as a name with no prefix. Example: "a:b:c" parses "a", then "b", sees ':' and
        // re-reads "a:b:c" from start via ParseNmtoken.
        if (localName == null || buf[cur] == ':')
        {
            localName = null;
            prefixName = null;
            // When not even a first NCName was read and no colon follows, there is no name at all.
            // Example: "<1a" gives null, while ":a" is taken whole as the name ":a".
            if (!ncname && buf[cur] != ':') return null;
            // The nmtoken continues from where the NCName parsing stopped, so the returned text
            // runs from start through every following name character.
            ParseNmtoken();
            localName = Str(start, cur - start);
        }
        prefix = prefixName;
        return localName;
    }

    // xmlParseNameAndCompare / xmlParseQNameAndCompare: fast match of the
    // expected end-tag name, falling back to a full parse.
    private bool ParseNameAndCompare(string name, string? prefix, out bool illegal)
    {
        // Fast path compares the expected name byte for byte at cur and needs '>' or a blank right
        // after it, so "</a>" for "a" matches without parsing a name.
        illegal = false;
        if (prefix == null)
        {
            byte[] nameBytes = System.Text.Encoding.UTF8.GetBytes(name);
            int p = cur;
            int i = 0;
            while (buf[p] != 0 && i < nameBytes.Length && buf[p] == nameBytes[i]) { p++; i++; }
            if (i == nameBytes.Length && (buf[p] == '>' || IsBlank(buf[p])))
            {
                cur = p;
                return true;
            }
            // Any other spelling, such as "a/" or a longer name, is reparsed from cur and compared
            // as text; illegal is set only when no name can be read at all.
            string? parsed = ParseName();
            if (parsed == null)
            {
                illegal = true;
                return false;
            }
            return parsed == name;
        }
        // Prefixed form: matches prefix, ':', local name, then '>' or a blank. Example: expected
        // prefix "w" and name "p" match "</w:p >" and leave cur on the space.
        byte[] prefixBytes = System.Text.Encoding.UTF8.GetBytes(prefix);
        byte[] localBytes = System.Text.Encoding.UTF8.GetBytes(name);
        int q = cur;
        int j = 0;
        while (buf[q] != 0 && j < prefixBytes.Length && buf[q] == prefixBytes[j]) { q++; j++; }
        if (j == prefixBytes.Length && buf[q] == ':')
        {
            q++;
            j = 0;
            while (buf[q] != 0 && j < localBytes.Length && buf[q] == localBytes[j]) { q++; j++; }
            if (j == localBytes.Length && (buf[q] == '>' || IsBlank(buf[q])))
            {
                cur = q;
                return true;
            }
        }
        // Fallback reparses as a QName; both the local name and the prefix must match.
        string? local = ParseQName(out string? parsedPrefix);
        if (local == null)
        {
            illegal = true;
            return false;
        }
        return local == name && prefix == parsedPrefix;
    }

    // ---- tree building ---------------------------------------------------------
    private void FlushText()
    {
        // Writes the buffered text as one XText on its owner, then clears the buffer; an empty
        // buffer adds nothing. It runs before any child is added so text keeps its place in
        // document order.
        if (curText != null && curTextOwner != null && curText.Length > 0)
            curTextOwner.Add(new XText(curText.ToString()));
        curText = null;
        curTextOwner = null;
    }

    private void Characters(string s)
    {
        // Text with no open element is dropped.
        if (disableSAX != 0 || node == null || s.Length == 0) return;
        // A change of owner flushes the previous owner's text. Comments and PIs add no nodes and
        // do not flush, so text on both sides of a comment lands in one buffer.
        if (curTextOwner != node)
        {
            FlushText();
            curTextOwner = node;
            curText = new StringBuilder();
            // Any XText already ending the node is pulled back into the buffer, so the node never
            // gets two adjacent text nodes.
            if (node.LastNode is XText last)
            {
                curText.Append(last.Value);
                last.Remove();
            }
        }
        curText!.Append(s);
    }

    private static XName MakeName(string? uri, string local)
    {
        try
        {
            // XName.Get throws for local names that are not valid NCNames, e.g. "w:p" built from
            // an unbound prefix.
            return uri == null ? XName.Get(local) : XNamespace.Get(uri) + local;
        }
        catch (Exception ex) when (ex is XmlException || ex is ArgumentException)
        {
            // Such names are passed through XmlRecovery.Encode and the name is built again.
            string encoded = XmlRecovery.Encode(local);
            return uri == null ? XName.Get(encoded) : XNamespace.Get(uri) + encoded;
        }
    }

    private void AppendChild(XElement el)
    {
        // Pending text is flushed first so it precedes the new child.
        FlushText();
        if (node != null)
        {
            node.Add(el);
            return;
        }
        // With no open element the element becomes the root only if none is set yet; otherwise it
        // is attached nowhere.
        if (root == null) root = el;
    }

    private void StartElementNs(string localname, string? prefix, string? uri,
        List<(string? Bind, string? Prefix, string Name, string? Uri, string Value)> atts)
    {
        if (disableSAX != 0) return;
        // An unbound prefix is kept in the name itself, giving "p:local", which MakeName then has
        // to encode.
        if (prefix != null && uri == null) localname = prefix + ":" + localname;
        var el = new XElement(MakeName(uri, localname));
        AppendChild(el);
        // The element is appended before the depth check, so on overflow it is removed again, and
        // unset as root if it was the root, before halting.
        if (nodeTab.Count >= MaxDepth)
        {
            Fatal();
            Halt();
            el.Remove();
            if (root == el) root = null;
            return;
        }
        nodeTab.Add(el);
        node = el;
        // Namespace declarations are not in atts; namespaces survive only through each XName. When
        // two attributes resolve to the same XName, the first one wins.
        foreach (var att in atts)
        {
            string attName = att.Name;
            string? attUri = att.Uri;
            if (att.Prefix != null && att.Uri == null)
            {
                attName = att.Prefix + ":" + attName;
                attUri = null;
            }
            XName xname = MakeName(attUri, attName);
            if (el.Attribute(xname) == null) el.Add(new XAttribute(xname, att.Value));
        }
    }

    private void NodePop()
    {
        // Flushing before the pop sends pending text to the element being closed.
        if (nodeTab.Count == 0) return;
        FlushText();
        nodeTab.RemoveAt(nodeTab.Count - 1);
        node = nodeTab.Count > 0 ? nodeTab[nodeTab.Count - 1] : null;
    }

    private void EndElementNs()
    {
        // Once halted the node stack is left as it is, while callers still pop nameTab.
        if (disableSAX != 0) return;
        NodePop();
    }

    // Unexpanded entity reference: kept as a marker element.
    private void Reference(string name)
    {
        // The marker is an empty element in the namespace urn:docxpdf:entity-reference whose local
        // name is the entity name; outside any element it is dropped, and it never becomes the
        // root because it bypasses AppendChild.
        if (disableSAX != 0) return;
        var el = new XElement(MakeName("urn:docxpdf:entity-reference", name));
        FlushText();
        if (node != null) node.Add(el);
    }

    // ---- namespace table ---------------------------------------------------------
    private string? NsLookupUri(string? prefix)
    {
        // The xml prefix is always bound; otherwise the newest binding of the prefix wins, with
        // null standing for the default namespace.
        if (prefix == "xml") return XML_NS;
        for (int i = nsTab.Count - 1; i >= 0; i--)
        {
            if (nsTab[i].Prefix == prefix)
            {
                string u = nsTab[i].Uri;
                // A binding to "" (xmlns="") undeclares, so it yields no namespace.
                return u.Length != 0 ? u : null;
            }
        }
        return null;
    }

    private bool NsDefined(string prefix)
    {
        for (int i = nsTab.Count - 1; i >= 0; i--)
            if (nsTab[i].Prefix == prefix) return true;
        return false;
    }

    /// <summary>
    /// NsDefined and NsUriOf search newest-first like NsLookupUri but without the xml rule and
    /// without turning "" into null.
    /// </summary>
    private string? NsUriOf(string prefix)
    {
        for (int i = nsTab.Count - 1; i >= 0; i--)
            if (nsTab[i].Prefix == prefix) return nsTab[i].Uri;
        return null;
    }

    // Returns 1 when the binding was pushed; a prefix bound twice on the same
    // element is an error.
    private int NsPush(string? prefix, string uri)
    {
        // The xml prefix is never pushed and returns 0, so it adds nothing to the count of
        // bindings to pop.
        if (prefix == "xml") return 0;
        for (int i = nsTab.Count - 1; i >= 0; i--)
        {
            if (nsTab[i].Prefix == prefix)
            {
                // Only the newest binding of the prefix is checked: if another element pushed it,
                // this one shadows it; if this element did, the prefix is bound twice on one tag.
                if (nsTab[i].ElementId != elementId) break;
                Fatal();
                return 0;
            }
        }
        nsTab.Add(new NsEntry { Prefix = prefix, Uri = uri, ElementId = elementId });
        return 1;
    }

    private void NsPop(int n)
    {
        // Removes the n newest bindings, which belong to the element being closed once its inner
        // elements have popped theirs.
        for (int i = 0; i < n && nsTab.Count > 0; i++)
            nsTab.RemoveAt(nsTab.Count - 1);
    }

    // xmlParseAttValueInternal: character and entity references are expanded;
    // \t \n \r become a space. With normalize, consecutive blanks and &#32;
    // references collapse and a trailing space is dropped.
    private string? ParseAttValue(bool isNamespace, bool normalize = false)
    {
        // inSpace starts true so that with normalize, leading blanks and &#32; references are
        // dropped.
        // Example: "&#32;&#32;a&#32;" yields "a": the two leading ones are skipped, the trailing
        // one is appended and then trimmed at the end.
        bool inSpace = true;
        // Both quote kinds are accepted, and only the same kind ends the value.
        int quote = RAW;
        if (quote != '"' && quote != '\'')
        {
            Fatal();
            return null;
        }
        Next();
        var sb = new StringBuilder();
        int chunkSize = 0;
        // chunkSize counts the verbatim bytes just before cur; they are copied in one Str call
        // before any replacement text is appended, keeping order. Example: a&amp;b appends "a" at
        // the '&', then "&", then "b" at the closing quote.
        void FlushChunk()
        {
            if (chunkSize > 0) sb.Append(Str(cur - chunkSize, chunkSize));
            chunkSize = 0;
        }

        while (true)
        {
            if (Stopped) return null;
            if (cur >= end)
            {
                Fatal();
                return null;
            }
            int c = RAW;
            // Any non-ASCII byte ends a blank run even under normalize.
            if (c >= 0x80)
            {
                inSpace = false;
                int l = Utf8MultibyteLen(cur);
                // A malformed sequence costs one byte and one U+FFFD; the next byte is tried as a
                // new start.
                if (l == 0)
                {
                    // malformed sequence: flush, substitute
                    FlushChunk();
                    sb.Append('�');
                    cur += 1;
                }
                else
                {
                    chunkSize += l;
                    cur += l;
                }
                continue;
            }
            if (c == '&')
            {
                if (NXT(1) == '#')
                {
                    FlushChunk();
                    int cv = ParseCharRef();
                    // An invalid reference makes the whole value null, so ParseStartTag2 drops the
                    // attribute. Example: x="&#xZ;" gives no attribute x.
                    if (cv == 0) return null;
                    if (cv == 0x20)
                    {
                        if (!normalize || !inSpace) sb.Append(' ');
                        inSpace = true;
                    }
                    else
                    {
                        AppendCodePoint(sb, cv);
                        inSpace = false;
                    }
                    continue;
                }
                FlushChunk();
                // Predefined entities add their character; any other entity adds nothing, since no
                // replacement text is stored for declared general entities.
                string? ename = ParseEntityRefName();
                if (ename != null)
                {
                    var (repl, found) = LookupEntity(ename, inAttr: true);
                    if (found)
                    {
                        if (repl != null)
                        {
                            sb.Append(repl);
                            inSpace = false;
                        }
                        else if (!isNamespace)
                        {
                            // A declared entity in an ordinary attribute still ends a blank run,
                            // so a following blank is kept under normalize; in an xmlns value it
                            // does not.
                            inSpace = false;
                        }
                    }
                }
                continue;
            }
            // Printable ASCII other than '&' is copied as is; '<' is an error but still kept.
            if (c > 0x20)
            {
                if (c == quote) break;
                if (c == '<') Fatal();
                inSpace = false;
                chunkSize++;
                cur++;
                continue;
            }
            // Other control bytes, such as 0x01 or an embedded NUL, become U+FFFD.
            if (!IsByteChar(c))
            {
                Fatal();
                FlushChunk();
                sb.Append('�');
                cur++;
                continue;
            }
            // \t \n \r become a space; a \r\n pair counts once. With normalize, blanks collapse
            // and leading ones are dropped, as for &#32;.
            if (c < 0x20 || normalize)
            {
                FlushChunk();
                if (!normalize || !inSpace) sb.Append(' ');
            }
            else chunkSize++;
            inSpace = true;
            // A \r\n pair yields one space, not two.
            if (c == 0x0D && NXT(1) == '\n') cur++;
            cur++;
        }
        FlushChunk();
        // The closing quote is ASCII, so a plain increment steps over it.
        cur += 1; // closing quote
        string value = sb.ToString();
        // This drops the single trailing space that a final blank or &#32; leaves under normalize.
        if (normalize && inSpace && value.Length > 0)
            value = value.Substring(0, value.Length - 1);
        return value;
    }

    private string? ParseAttribute2(string? epref, string elem, out string? aprefix, out string? value)
    {
        value = null;
        string? name = ParseQName(out aprefix);
        if (name == null)
        {
            Fatal();
            return null;
        }
        // The normalization key is "element|attribute", each name written with its prefix as in
        // the source, e.g. "w:p|w:id" after <!ATTLIST w:p w:id ID #IMPLIED>.
        bool normalize = specialAttrs.Count > 0 &&
            specialAttrs.Contains((epref != null ? epref + ":" + elem : elem) + "|" +
                                  (aprefix != null ? aprefix + ":" + name : name));
        SkipBlanks();
        if (RAW == '=')
        {
            Next();
            SkipBlanks();
            // isNamespace == attribute is named "xmlns" or has prefix "xmlns"
            bool isNamespace = (aprefix == null && name == "xmlns") || aprefix == "xmlns";
            value = ParseAttValue(isNamespace, normalize);
            return name;
        }
        // A name without '=' is an error; the name is still returned with a null value, so the
        // caller skips it and goes on with the next attribute.
        Fatal();
        return name;
    }

    private static bool ValidUri(string uri) => true;
    // ---- start / end tags ----------------------------------------------------
    /// <summary>
    /// xmlParseStartTag2 with a DOM handler. Returns (pref, uri) via out and
    /// the namespace count; name via return (null = no start tag).
    /// </summary>
    private string? ParseStartTag2(out string? pref, out string? uriOut, out int nbNsOut)
    {
        pref = null;
        uriOut = null;
        nbNsOut = 0;
        // The '<' is consumed before the name, so a failed name still moves the cursor forward.
        if (RAW != '<') return null;
        cur++;
        int nbNs = 0;
        // Incremented before any attribute so every xmlns binding below is tagged with this tag's
        // id.
        elementId++;
        string? name = ParseQName(out string? prefix);
        if (name == null)
        {
            Fatal();
            return null;
        }
        SkipBlanks();
        var raw = new List<(string Name, string? Prefix, string Value)>();
        // Stops at '>' or "/>", at a byte that is not a character (the zero at end included), or
        // after Halt.
        while (RAW != '>' &&
               !(RAW == '/' && NXT(1) == '>') &&
               IsByteChar(RAW) &&
               !Stopped)
        {
            string? attname = ParseAttribute2(prefix, name, out string? aprefix, out string? valueRaw);
            if (attname == null) break;
            if (valueRaw != null)
            {
                // Default namespace: the two reserved URIs are ignored, while an empty value is
                // pushed and undeclares the default for this element.
                if (attname == "xmlns" && aprefix == null)
                {
                    string nsValue = valueRaw;
                    bool reserved = nsValue.Length != 0 &&
                                    (nsValue == XML_NS || nsValue == "http://www.w3.org/2000/xmlns/");
                    if (!reserved && NsPush(null, nsValue) > 0)
                        nbNs++;
                }
                else if (aprefix == "xmlns")
                {
                    // Prefixed binding: binding xml or xmlns, binding to a reserved URI, or
                    // binding to an empty value is ignored without being pushed.
                    string nsValue = valueRaw;
                    bool reserved = attname == "xml" || nsValue == XML_NS || attname == "xmlns" ||
                                    nsValue == "http://www.w3.org/2000/xmlns/" || nsValue.Length == 0;
                    if (!reserved && NsPush(attname, nsValue) > 0)
                        nbNs++;
                }
                else
                    raw.Add((attname, aprefix, valueRaw));
            }

            if (RAW == '>' || (RAW == '/' && NXT(1) == '>')) break;
            // Attributes must be separated by blanks; without one the attribute list ends here
            // with an error.
            if (SkipBlanks() == 0)
            {
                Fatal();
                break;
            }
        }
        // attribute namespaces; a prefix without a binding stays unbound
        var attUris = new List<string?>();
        var unbound = new List<bool>();
        // Resolution waits until all attributes are read, so a binding later in the same tag still
        // applies. Example: <a p:x="1" xmlns:p="u"> gives x the namespace u.
        foreach (var a in raw)
        {
            string? nsUri = null;
            bool missing = false;
            if (a.Prefix == null) nsUri = null;
            else if (a.Prefix == "xml") nsUri = XML_NS;
            else if (NsDefined(a.Prefix)) nsUri = NsUriOf(a.Prefix);
            else missing = true;
            attUris.Add(nsUri);
            unbound.Add(missing);
        }
        // duplicate attributes (XML_ERR_ATTRIBUTE_REDEFINED)
        if (raw.Count > 1)
        {
            // Key is (local name, namespace URI). A repeat with the same prefix is a redefinition;
            // a repeat through a different prefix bound to the same URI is counted in otherPrefix.
            var seen = new Dictionary<(string, string?), int>();
            int redefError = 0, otherPrefix = 0;
            for (int i = 0; i < raw.Count; i++)
            {
                if (unbound[i]) continue;
                var key = (raw[i].Name, attUris[i]);
                if (seen.TryGetValue(key, out int firstIdx))
                {
                    if (raw[i].Prefix == raw[firstIdx].Prefix) { Fatal(); redefError++; }
                    else otherPrefix++;
                }
                else seen[key] = i;
            }
            // Runs only with no redefinition and at least two cross-prefix repeats; it flags any
            // prefix:name pair written twice, unbound prefixes included, which the first pass
            // skipped.
            if (redefError == 0 && otherPrefix > 1)
            {
                var instances = new HashSet<(string, string)>();
                for (int i = 0; i < raw.Count; i++)
                {
                    if (raw[i].Prefix == null) continue;
                    if (!instances.Add((raw[i].Name, raw[i].Prefix!))) Fatal();
                }
            }
        }
        var atts = new List<(string? Bind, string? Prefix, string Name, string? Uri, string Value)>();
        for (int i = 0; i < raw.Count; i++)
        {
            var (aname, aprefix, rawVal) = raw[i];
            // The prefix is passed on only when unbound, so StartElementNs folds it into the name;
            // a bound attribute carries its URI instead.
            atts.Add((null, unbound[i] ? aprefix : null, aname, attUris[i], rawVal));
        }
        // element prefix resolution
        string? elemUri = NsLookupUri(prefix);
        pref = prefix;
        uriOut = elemUri;

        StartElementNs(name, prefix, elemUri, atts);

        nbNsOut = nbNs;
        return name;
    }

    private void ParseEndTag2(StartTag tag)
    {
        // Anything other than "</" is an error with nothing consumed.
        if (RAW != '<' || NXT(1) != '/')
        {
            Fatal();
            return;
        }
        Skip(2);
        bool illegal;
        // A mismatch only records an error: the innermost open element is closed whatever name the
        // end tag has. Example: <a><b></a> closes b at "</a>", leaving a unclosed at end of input.
        bool tagMatches = ParseNameAndCompare(tag.Name, tag.Prefix, out illegal);
        SkipBlanks();
        if (!IsByteChar(RAW) || RAW != '>') { Fatal(); } else { cur += 1; }
        if (!tagMatches) Fatal();
        EndElementNs();
        // The bindings go after the element is closed, using the count recorded in its StartTag.
        if (tag.NsNr > 0) NsPop(tag.NsNr);
    }

    private void ParseCDSect()
    {
        // xmlParseCDSect: '<![CDATA[' content ']]>'
        if (RAW != '<' || NXT(1) != '!' || NXT(2) != '[') return;
        Skip(3);
        if (!Cmp("CDATA[")) return;
        Skip(6);
        // The first two characters prime a three-character window; neither may be a non-character
        // such as the end of input.
        int c1 = CurrentCharRecover(out int l1);
        if (!IsChar(c1))
        {
            Fatal();
            return;
        }
        cur += l1;
        int c0 = CurrentCharRecover(out int l0);
        if (!IsChar(c0))
        {
            Fatal();
            return;
        }
        cur += l0;
        int c = CurrentCharRecover(out int l);
        var cdata = new StringBuilder();
        // c1 is appended only once it leaves the window, so the final "]]" is never part of the
        // text. Example: "ab]]>" appends 'a', then 'b', and stops with c1 and c0 on ']' and c on
        // '>'.
        while (IsChar(c) && !(c1 == ']' && c0 == ']' && c == '>'))
        {
            AppendCodePoint(cdata, c1);
            c1 = c0;
            c0 = c;
            cur += l;
            c = CurrentCharRecover(out l);
        }
        // Reaching a non-character, for instance the end of input, drops the whole section with an
        // error.
        if (c != '>')
        {
            Fatal();
            return;
        }
        cur += l;
        // Characters merges the section with adjacent character data in the same text node.
        Characters(cdata.ToString());
    }

    // ---- comments / PI / misc ----------------------------------------------
    // xmlParseComment: fast scan over plain ASCII content; anything else is
    // left to ParseCommentComplex.
    private void ParseComment()
    {
        if (RAW != '<' || NXT(1) != '!') return;
        Skip(2);
        if (RAW != '-' || NXT(1) != '-') return;
        Skip(2);
        // i scans ahead over plain bytes while cur is set at each stop point, so the complex
        // parser resumes there rather than at the comment start.
        int i = cur;
        while (true)
        {
            while (buf[i] == '\n') i++;
            // The inner loop passes printable ASCII except '-', tabs and newline runs; it stops on
            // '-', a carriage return, a control or non-ASCII byte, or the end.
            while (true)
            {
                while ((buf[i] > '-' && buf[i] <= 127) || (buf[i] >= ' ' && buf[i] < '-') || buf[i] == '\t') i++;
                if (buf[i] == '\n')
                {
                    while (buf[i] == '\n') i++;
                    continue;
                }
                cur = i;
                if (buf[i] == '\r')
                {
                    i++;
                    // A \r\n pair is stepped over and scanning resumes; a lone \r drops to the
                    // complex parser.
                    if (buf[i] == '\n') { cur = i; i++; continue; }
                    i--;
                }
                i = cur;
                if (buf[i] != '-') break;
                // A single '-' is passed and scanning goes on; "--" ends the comment only before
                // '>', and is otherwise an error that does not end it.
                if (buf[i + 1] == '-')
                {
                    if (buf[i + 2] == '>') { Skip(3); return; }
                    Fatal();
                    i++;
                }
                i++;
            }
            if (buf[i] >= ' ' && buf[i] <= 127) continue;
            if (buf[i] != '\t' && buf[i] != '\n') break;
        }
        // Reached on a non-ASCII byte, a lone carriage return, another control byte or the end of
        // input, with cur on that byte.
        ParseCommentComplex();
    }

    private void ParseCommentComplex()
    {
        // Same three-character window as ParseCDSect; a zero result means the input ended, a
        // sequence was cut off, or a NUL byte.
        int c = CurrentCharRecover(out int len);
        if (c == 0)
        {
            Fatal();
            return;
        }
        if (!IsChar(c))
        {
            Fatal();
            return;
        }
        cur += len;
        int c1 = c;
        c = CurrentCharRecover(out len);
        if (c == 0)
        {
            Fatal();
            return;
        }
        if (!IsChar(c))
        {
            Fatal();
            return;
        }
        cur += len;
        int c0 = c;
        c = CurrentCharRecover(out len);
        while (IsChar(c) && !(c == '>' && c1 == '-' && c0 == '-'))
        {
            // "--" inside a comment is an error but scanning goes on; a U+FFFD from a bad byte is
            // kept as an ordinary character.
            if (c0 == '-' && c1 == '-') Fatal();
            c1 = c0;
            c0 = c;
            cur += len;
            c = CurrentCharRecover(out len);
        }
        if (c == 0)
        {
            Fatal();
            return;
        }
        if (!IsChar(c))
        {
            Fatal();
            return;
        }
        // The loop stopped on '>' after "--", so Next steps over it.
        Next();
    }

    // xmlParsePITarget: the reserved target "xml" (any case) is an error.
    private string? ParsePITarget()
    {
        string? name = ParseName();
        if (name != null && name.Length == 3)
        {
            if (name.ToLowerInvariant() == "xml") { Fatal(); return name; }
        }
        return name;
    }

    /// <summary>
    /// Reads and discards a processing instruction; no node is built. The target is followed either
    /// by "?&gt;" or by blanks and any characters up to "?&gt;".
    /// </summary>
    private void ParsePI()
    {
        if (RAW != '<' || NXT(1) != '?') return;
        Skip(2);
        string? target = ParsePITarget();
        if (target == null) { Fatal(); return; }
        if (RAW == '?' && NXT(1) == '>')
        {
            Skip(2);
            return;
        }
        // A missing blank after the target is an error, but the data is scanned anyway.
        if (SkipBlanks() == 0) Fatal();
        int c = CurrentCharRecover(out int l);
        while (IsChar(c) && !(c == '?' && NXT(1) == '>'))
        {
            cur += l;
            c = CurrentCharRecover(out l);
        }
        // The loop ends on "?>" or on a non-character; only the first leaves c on '?'.
        if (c != '?')
        {
            Fatal();
            return;
        }
        Skip(2);
    }

    /// <summary>
    /// Skips blanks, PIs and comments in any order; it stops at anything else without consuming it.
    /// </summary>
    private void ParseMisc()
    {
        while (!Stopped)
        {
            SkipBlanks();
            if (RAW == '<' && NXT(1) == '?') { ParsePI(); continue; }
            if (Cmp("<!--")) { ParseComment(); continue; }
            break;
        }
    }

    // ---- dtd ------------------------------------------------------------------
    private bool ParseSystemLiteral()
    {
        // Consumes a quoted literal and discards its text; returns false only when no quote starts
        // it, so an unterminated literal still returns true after its error.
        int quote;
        if (RAW == '"') { Next(); quote = '"'; }
        else if (RAW == '\'') { Next(); quote = '\''; }
        else { Fatal(); return false; }
        int c = CurrentCharRecover(out int l);
        while (IsChar(c) && c != quote)
        {
            cur += l;
            c = CurrentCharRecover(out l);
        }
        if (!IsChar(c)) Fatal(); else Next();
        return true;
    }

    /// <summary>
    /// The public identifier character set; the single quote is in it, but a literal opened with '
    /// still ends at the first '.
    /// </summary>
    private static bool IsPubidChar(int c) =>
        c == 0x20 || c == 0x0D || c == 0x0A ||
        (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') ||
        "-'()+,./:=?;!*#@$_%".IndexOf((char)c) >= 0;

    private bool ParsePubidLiteral()
    {
        int quote;
        if (RAW == '"') { Next(); quote = '"'; }
        else if (RAW == '\'') { Next(); quote = '\''; }
        else { Fatal(); return false; }
        int c = RAW;
        // Stops at the closing quote, at any byte outside the set (an error) or after Halt.
        while (IsPubidChar(c) && c != quote && !Stopped)
        {
            Next();
            c = RAW;
        }
        if (c != quote) Fatal(); else cur += 1;
        return true;
    }

    // out: (systemLiteralParsed, isPublic)
    private (bool, bool) ParseExternalID(bool strict)
    {
        // With strict, PUBLIC must be followed by a system literal; without it, as for NOTATION, a
        // public identifier may stand alone and the method returns when no second quoted literal
        // follows.
        bool hasSys = false, hasPub = false;
        if (Cmp("SYSTEM"))
        {
            Skip(6);
            if (SkipBlanks() == 0) Fatal();
            hasSys = ParseSystemLiteral();
            if (!hasSys) Fatal();
        }
        else if (Cmp("PUBLIC"))
        {
            Skip(6);
            if (SkipBlanks() == 0) Fatal();
            hasPub = ParsePubidLiteral();
            if (!hasPub) Fatal();
            if (strict)
            {
                if (SkipBlanks() == 0) Fatal();
            }
            else
            {
                if (SkipBlanks() == 0) return (hasSys, hasPub);
                if (RAW != '\'' && RAW != '"') return (hasSys, hasPub);
            }
            hasSys = ParseSystemLiteral();
            if (!hasSys) Fatal();
        }
        return (hasSys, hasPub);
    }

    private void ParseDocTypeDecl()
    {
        // Skip(9) steps over "<!DOCTYPE", which the caller matched; the root name is checked but
        // not stored.
        Skip(9);
        if (SkipBlanks() == 0) Fatal();
        if (ParseName() == null) Fatal();
        SkipBlanks();
        var (sys, pub) = ParseExternalID(strict: true);
        // Only the presence of an external identifier is kept, for LookupEntity; nothing is loaded
        // from it.
        if (sys || pub) hasExternalSubset = true;
        SkipBlanks();
        // The cursor is left on '[' or '>' so ParseDocument can choose between ParseInternalSubset
        // and a plain Next.
        if (RAW != '[' && RAW != '>') Fatal();
    }

    private void ParseInternalSubset()
    {
        if (RAW == '[')
        {
            Next();
            SkipBlanks();
            // A ']' only ends the subset in the document itself; inside replacement text it falls
            // to the error branch.
            while (!(RAW == ']' && !InPE) && !Stopped)
            {
                if (RAW == '<' && (NXT(1) == '!' || NXT(1) == '?'))
                    ParseMarkupDecl();
                else if (RAW == '%')
                    ParsePEReference();
                else
                {
                    // Any other character ends the subset loop with an error; the remaining
                    // declarations are not read.
                    Fatal();
                    break;
                }
                SkipBlanksPE();
            }
            while (InPE) PopPE();
            // The unwinding loop above drops any unread replacement text and returns to the
            // document cursor before the closing ']' is checked.
            if (RAW == ']')
            {
                Next();
                SkipBlanks();
            }
        }
        // The closing '>' is only demanded while no error has been recorded; otherwise one
        // character is stepped over regardless.
        if (wellFormed && RAW != '>')
        {
            Fatal();
            return;
        }
        Next();
    }

    private void ParsePEReference()
    {
        if (RAW != '%') return;
        Next();
        string? name = ParseName();
        if (name == null) { Fatal(); return; }
        if (RAW != ';') { Fatal(); return; }
        Next();
        hasPErefs = true;
        // An undeclared parameter entity is an error only in a standalone="yes" document;
        // otherwise the reference is ignored.
        if (!paramEntities.ContainsKey(name) && standalone == 1) Fatal();
        // Expand like a general entity: the replacement text is pushed as fresh
        // input and parsed from the start.
        if (paramEntities.TryGetValue(name, out byte[]? repl))
        {
            // A reference to an entity whose text is still being read would expand without end, so
            // the whole parse is halted.
            if (expanding.Contains(name))
            {
                // recursive expansion of the same %PE (malformed): stop here
                Fatal();
                Halt();
                return;
            }
            // The replacement text is read next by the subset loop in ParseInternalSubset, as if
            // it stood in place of the reference.
            PushPE(name, repl);
        }
    }

    private void ParseMarkupDecl()
    {
        if (RAW != '<') return;
        if (NXT(1) == '!')
        {
            // Dispatch on the byte after "<!": E then L for ELEMENT, E then N for ENTITY, A for
            // ATTLIST, N for NOTATION, '-' for a comment; each called parser checks its full
            // keyword. Other E forms skip "<!" silently; any other byte is an error.
            switch (NXT(2))
            {
                case 'E':
                    if (NXT(3) == 'L') ParseElementDecl();
                    else if (NXT(3) == 'N') ParseEntityDecl();
                    else Skip(2);
                    break;
                case 'A':
                    ParseAttributeListDecl();
                    break;
                case 'N':
                    ParseNotationDecl();
                    break;
                case '-':
                    ParseComment();
                    break;
                default:
                    Fatal();
                    Skip(2);
                    break;
            }
        }
        else if (NXT(1) == '?')
        {
            ParsePI();
        }
    }

    private void ParseElementDecl()
    {
        if (RAW != '<' || NXT(1) != '!') return;
        Skip(2);
        if (!Cmp("ELEMENT")) return;
        Skip(7);
        if (SkipBlanksPE() == 0) { Fatal(); return; }
        string? name = ParseName();
        if (name == null) { Fatal(); return; }
        if (SkipBlanksPE() == 0) Fatal();
        if (Cmp("EMPTY")) Skip(5);
        else if (Cmp("ANY")) Skip(3);
        else if (RAW == '(')
        {
            // The content model is not checked, only skipped: bytes are passed until the
            // parenthesis matching the first one closes, and a '>' before that is an error.
            // Example: "(a|(b,c))*" goes 1, 2, 1, 0 and the '*' is consumed after it.
            int level = 0;
            while (cur < end && !Stopped)
            {
                if (RAW == '(') level++;
                else if (RAW == ')')
                {
                    level--;
                    if (level == 0) { cur++; break; }
                }
                else if (RAW == '>') { Fatal(); return; }
                cur++;
            }
            if (RAW == '*' || RAW == '+' || RAW == '?') cur++;
        }
        else { Fatal(); return; }
        SkipBlanksPE();
        if (RAW != '>') { Fatal(); return; }
        Next();
    }

    private void ParseAttributeListDecl()
    {
        if (RAW != '<' || NXT(1) != '!') return;
        Skip(2);
        if (!Cmp("ATTLIST")) return;
        Skip(7);
        if (SkipBlanksPE() == 0) Fatal();
        string? elem = ParseName();
        if (elem == null) { Fatal(); return; }
        SkipBlanksPE();
        // Each pass reads one attribute definition: name, type, default. A definition that fails
        // leaves the loop; a '>' then still closes the declaration.
        while (RAW != '>' && !Stopped)
        {
            string? attName = ParseName();
            if (attName == null) { Fatal(); break; }
            if (SkipBlanksPE() == 0) { Fatal(); break; }
            int type = ParseAttributeType();
            if (type <= 0) break;
            if (SkipBlanksPE() == 0) { Fatal(); break; }
            if (!ParseDefaultDecl()) break;
            // A blank is required between definitions, but not before the closing '>'.
            if (RAW != '>') if (SkipBlanksPE() == 0) { Fatal(); break; }
            // Every type other than CDATA marks "element|attribute" for value normalization in
            // ParseAttribute2.
            if (type != 1) specialAttrs.Add(elem + "|" + attName); // not CDATA
        }
        if (RAW == '>') Next();
    }

    /// <summary>
    /// Returns 1 for CDATA, 2 for any other type and 0 when the type cannot be read. Longer
    /// keywords are tried first, IDREFS before IDREF before the two-byte ID and NMTOKENS before
    /// NMTOKEN, so "IDREFS" is not read as "ID" with "REFS" left over.
    /// </summary>
    private int ParseAttributeType()
    {
        if (Cmp("CDATA")) { Skip(5); return 1; }
        if (Cmp("IDREFS")) { Skip(6); return 2; }
        if (Cmp("IDREF")) { Skip(5); return 2; }
        if (RAW == 'I' && NXT(1) == 'D') { Skip(2); return 2; }
        if (Cmp("ENTITY")) { Skip(6); return 2; }
        if (Cmp("ENTITIES")) { Skip(8); return 2; }
        if (Cmp("NMTOKENS")) { Skip(8); return 2; }
        if (Cmp("NMTOKEN")) { Skip(7); return 2; }
        if (Cmp("NOTATION"))
        {
            Skip(8);
            if (SkipBlanksPE() == 0) { Fatal(); return 0; }
            // NOTATION needs a blank and then a parenthesised list of names separated by '|'.
            if (RAW != '(') { Fatal(); return 0; }
            do
            {
                Next();
                SkipBlanksPE();
                if (ParseName() == null) { Fatal(); return 0; }
                SkipBlanksPE();
            } while (RAW == '|');
            if (RAW != ')') { Fatal(); return 0; }
            Next();
            return 2;
        }
        // Anything else must be an enumeration of nmtokens in parentheses.
        if (RAW != '(') { Fatal(); return 0; }
        bool hadNmToken = false;
        do
        {
            Next();
            SkipBlanksPE();
            if (!ParseNmtoken())
            {
                Fatal();
                // If at least one token was read before the failure, the type still counts as
                // non-CDATA.
                return hadNmToken ? 2 : 0;
            }
            hadNmToken = true;
            SkipBlanksPE();
        } while (RAW == '|');
        if (RAW != ')') { Fatal(); return 2; }
        Next();
        return 2;
    }

    /// <summary>
    /// Returns true in every case. Default values are parsed for errors and then discarded; nothing
    /// here adds them to elements.
    /// </summary>
    private bool ParseDefaultDecl()
    {
        if (Cmp("#REQUIRED")) { Skip(9); return true; }
        if (Cmp("#IMPLIED")) { Skip(8); return true; }
        if (Cmp("#FIXED"))
        {
            Skip(6);
            if (SkipBlanksPE() == 0) Fatal();
        }
        // A plain or #FIXED default value: the declaration goes on either way.
        if (ParseAttValue(false) == null) Fatal();
        return true;
    }

    private void ParseNotationDecl()
    {
        // xmlParseNotationDecl: declaration only, nothing reported
        if (RAW != '<' || NXT(1) != '!') return;
        Skip(2);
        if (!Cmp("NOTATION")) return;
        Skip(8);
        if (SkipBlanksPE() == 0) { Fatal(); return; }
        if (ParseName() == null) { Fatal(); return; }
        if (SkipBlanksPE() == 0) { Fatal(); return; }
        ParseExternalID(strict: false);
        SkipBlanksPE();
        if (RAW != '>') Fatal(); else Next();
    }

    private bool ParseEntityValue() => ParseEntityValue(out _);

    /// <summary>
    /// Copies the raw bytes between the quotes, with no reference expansion and no UTF-8 check, so
    /// "%x;" stays three bytes. Returns false on a missing quote, a zero byte or the end of input.
    /// </summary>
    private bool ParseEntityValue(out byte[] value)
    {
        value = System.Array.Empty<byte>();
        int quote = RAW;
        if (quote != '"' && quote != '\'')
        {
            Fatal();
            return false;
        }
        cur++;
        int start = cur;
        while (true)
        {
            if (Stopped) return false;
            if (cur >= end)
            {
                Fatal();
                return false;
            }
            int c = RAW;
            if (c == 0)
            {
                Fatal();
                return false;
            }
            if (c == quote) break;
            cur++;
        }
        value = new byte[cur - start];
        System.Buffer.BlockCopy(buf, start, value, 0, value.Length);
        cur++;
        return true;
    }

    // xmlParseEntityDecl: the first declaration of a name wins; parameter
    // entities keep their replacement text, general entities only their kind
    // (internal, external or unparsed).
    private void ParseEntityDecl()
    {
        if (RAW != '<' || NXT(1) != '!') return;
        Skip(2);
        if (!Cmp("ENTITY")) return;
        Skip(6);
        // Blanks are required after ENTITY, after the '%' of a parameter entity and after the
        // name.
        if (SkipBlanksPE() == 0) Fatal();
        bool isParam = false;
        if (RAW == '%')
        {
            Next();
            if (SkipBlanksPE() == 0) Fatal();
            isParam = true;
        }
        string? name = ParseName();
        if (name == null) { Fatal(); return; }
        if (SkipBlanksPE() == 0) Fatal();
        if (isParam)
        {
            if (RAW == '"' || RAW == '\'')
            {
                // The first declaration keeps its text: a later one with the same name is parsed
                // and dropped.
                if (ParseEntityValue(out var v) && !paramEntities.ContainsKey(name))
                    paramEntities[name] = v;
            }
            else
            {
                // External parameter entity: the identifier is checked but nothing is stored, so
                // %name; references to it are ignored.
                var (sys, pub) = ParseExternalID(strict: true);
                if (!sys && !pub) Fatal();
            }
        }
        else
        {
            if (RAW == '"' || RAW == '\'')
            {
                // Internal general entity: the value is read and thrown away, so references to it
                // become marker elements through ParseReference.
                ParseEntityValue();
                if (!unparsedEntities.Contains(name)) declaredEntities.Add(name);
            }
            else
            {
                var (sys, pub) = ParseExternalID(strict: true);
                if (!sys && !pub) Fatal();
                if (RAW != '>' && SkipBlanksPE() == 0) Fatal();
                // NDATA makes the entity unparsed unless the name was already declared; the
                // notation name is read and discarded.
                if (Cmp("NDATA"))
                {
                    Skip(5);
                    if (SkipBlanksPE() == 0) Fatal();
                    ParseName();
                    if (!declaredEntities.Contains(name)) unparsedEntities.Add(name);
                }
                else if (!declaredEntities.Contains(name) && !unparsedEntities.Contains(name))
                {
                    declaredEntities.Add(name);
                    externalEntities.Add(name);
                }
            }
        }
        SkipBlanksPE();
        // A missing '>' halts the whole parse, not just the declaration.
        if (RAW != '>')
        {
            Fatal();
            Halt();
            return;
        }
        Next();
    }
    /// <summary>
    /// General entity lookup: predefined > unparsed (error) > declared
    /// (external ones are an error in attributes) > undeclared, which is a
    /// well-formedness error unless an external subset or PE reference exists
    /// in a non-standalone document.
    /// </summary>
    private (string? repl, bool found) LookupEntity(string name, bool inAttr = false)
    {
        string? pre = Predefined(name);
        if (pre != null) return (pre, true);
        if (unparsedEntities.Contains(name)) { Fatal(); return (null, false); }
        if (declaredEntities.Contains(name))
        {
            if (inAttr && externalEntities.Contains(name)) { Fatal(); return (null, false); }
            // Declared entities report found but no text; ParseReference turns them into marker
            // elements and ParseAttValue skips them.
            return (null, true);
        }
        // Example: &nbsp; in content with only an internal subset and no %ref; is an error; with a
        // SYSTEM identifier it passes silently, and either way ParseReference keeps a marker
        // element.
        if (standalone == 1 || (!hasExternalSubset && !hasPErefs)) Fatal();
        return (null, false);
    }

    // ---- references ------------------------------------------------------------
    private int ParseCharRef()
    {
        // Reads &#xhex; or &#decimal; and returns the code point, or 0 after an error. Only a
        // lowercase x selects hex, so "&#X41;" fails on the 'X'; "&#x41;" and "&#65;" both give
        // 65.
        int val = 0;
        int nbchars = 0;
        if (RAW == '&' && NXT(1) == '#' && NXT(2) == 'x')
        {
            Skip(3);
            while (RAW != ';' && !Stopped)
            {
                if (nbchars++ > 20) nbchars = 0;
                if (RAW >= '0' && RAW <= '9') val = val * 16 + (RAW - '0');
                else if (RAW >= 'a' && RAW <= 'f' && nbchars < 20) val = val * 16 + (RAW - 'a') + 10;
                else if (RAW >= 'A' && RAW <= 'F' && nbchars < 20) val = val * 16 + (RAW - 'A') + 10;
                else { Fatal(); val = 0; break; }
                // Clamping after each digit keeps val from overflowing on long digit strings; a
                // value that reached 0x110000 becomes U+FFFD below.
                if (val > 0x110000) val = 0x110000;
                Next();
                nbchars++;
            }
            if (RAW == ';') cur++;
        }
        else if (RAW == '&' && NXT(1) == '#')
        {
            Skip(2);
            while (RAW != ';')
            {
                if (nbchars++ > 20) nbchars = 0;
                if (RAW >= '0' && RAW <= '9') val = val * 10 + (RAW - '0');
                else { Fatal(); val = 0; break; }
                if (val > 0x110000) val = 0x110000;
                Next();
                nbchars++;
            }
            if (RAW == ';') cur++;
        }
        else
        {
            if (RAW == '&') Skip(1);
            Fatal();
        }
        // Example: "&#x110000;" becomes U+FFFD; "&#1;" is an error but its value 1 is still
        // returned and used.
        if (val >= 0x110000) { Fatal(); val = 0xFFFD; }
        else if (!IsChar(val)) Fatal();
        return val;
    }

    private string? ParseEntityRefName()
    {
        // On a missing name or ';' the error is recorded and the cursor stays where reading
        // stopped, after the '&'.
        if (RAW != '&') return null;
        Next();
        string? name = ParseName();
        if (name == null) { Fatal(); return null; }
        if (RAW != ';') { Fatal(); return null; }
        Next();
        return name;
    }

    /// <summary>
    /// The five predefined entities; every other name goes through the declaration sets.
    /// </summary>
    private static string? Predefined(string name) => name switch
    {
        "lt" => "<",
        "gt" => ">",
        "amp" => "&",
        "apos" => "'",
        "quot" => "\"",
        _ => null,
    };

    /// <summary>
    /// Character references and predefined entities become text; other entities become marker
    /// elements.
    /// </summary>
    private void ParseReference()
    {
        if (RAW != '&') return;
        if (NXT(1) == '#')
        {
            int ch = ParseCharRef();
            // A zero from a failed character reference adds nothing.
            if (ch == 0) return;
            var sb = new StringBuilder();
            AppendCodePoint(sb, ch);
            Characters(sb.ToString());
            return;
        }
        string? ename = ParseEntityRefName();
        if (ename == null) return;
        var (repl, found) = LookupEntity(ename);
        // Undeclared names still get a marker element, whether or not LookupEntity flagged them.
        if (!found)
        {
            Reference(ename);
            return;
        }
        // After any earlier error a found reference, predefined or declared, is dropped rather
        // than added.
        if (!wellFormed) return;
        if (repl != null)
        {
            Characters(repl);
        }
        else
        {
            Reference(ename);
        }
    }

    // ---- content -----------------------------------------------------------
    // Returns 0 for an open element, 1 for an empty element, -1 on failure.
    private int ParseElementStart()
    {
        // Start-tag depth guard, checked before parsing; StartElementNs has its own guard on the
        // node stack.
        if (nameTab.Count > MaxDepth)
        {
            Fatal();
            Halt();
            return -1;
        }
        string? name = ParseStartTag2(out string? prefix, out string? uri, out int nbNs);
        // Nothing was pushed, but '<' was consumed, so the content loop reads what follows as
        // text. Example: "< b" yields the text " b" after the error.
        if (name == null) return -1;
        nameTab.Add(new StartTag { Name = name, Prefix = prefix, Uri = uri, NsNr = nbNs });
        // An empty-element tag is closed at once, popping the node, the StartTag and the tag's
        // bindings.
        if (RAW == '/' && NXT(1) == '>')
        {
            Skip(2);
            EndElementNs();
            nameTab.RemoveAt(nameTab.Count - 1);
            if (nbNs > 0) NsPop(nbNs);
            return 1;
        }
        if (RAW == '>') { cur += 1; }
        else
        {
            // A start tag without '>' or "/>" is undone: its node, StartTag and bindings are
            // popped and the content after it goes to the parent.
            Fatal();
            NodePop();
            nameTab.RemoveAt(nameTab.Count - 1);
            if (nbNs > 0) NsPop(nbNs);
            return -1;
        }
        return 0;
    }

    private void ParseElementEnd()
    {
        // With no open start tag only "</" is consumed.
        if (nameTab.Count <= 0)
        {
            if (RAW == '<' && NXT(1) == '/') Skip(2);
            return;
        }
        var tag = nameTab[nameTab.Count - 1];
        ParseEndTag2(tag);
        nameTab.RemoveAt(nameTab.Count - 1);
    }

    private void ParseContentInternal()
    {
        // baseDepth and nodeFloor record the stacks on entry; an end tag that would close an
        // element opened before this call ends the loop and is left for the caller.
        int baseDepth = nameTab.Count;
        int nodeFloor = nodeTab.Count;
        while (cur < end && !Stopped)
        {
            // Dispatch order matters: "<?", "<![CDATA[" and "<!--" are tested before the generic
            // '<' that starts a tag.
            int c = buf[cur];
            if (c == '<' && buf[cur + 1] == '?') ParsePI();
            else if (Cmp("<![CDATA[")) ParseCDSect();
            else if (c == '<' && NXT(1) == '!' && NXT(2) == '-' && NXT(3) == '-') ParseComment();
            else if (c == '<')
            {
                if (NXT(1) == '/')
                {
                    if (nameTab.Count <= baseDepth) break;
                    ParseElementEnd();
                    continue;
                }
                ParseElementStart();
            }
            else if (c == '&') ParseReference();
            else ParseCharData();
        }
        // Input ran out with elements still open: one error for all of them, skipped if an error
        // was already recorded.
        if (nameTab.Count > baseDepth && cur >= end && wellFormed) Fatal();
        while (nodeTab.Count > nodeFloor) NodePop();
        // Leftover start tags are popped with their bindings; their nodes were already popped just
        // above, which also flushed their text.
        while (nameTab.Count > baseDepth)
        {
            var tag = nameTab[nameTab.Count - 1];
            if (tag.NsNr > 0) NsPop(tag.NsNr);
            nameTab.RemoveAt(nameTab.Count - 1);
        }
    }

    // xmlParseElement
    private void ParseElement()
    {
        // Only an open start tag (0) has content; an empty-element tag (1) or a failure (-1) ends
        // here.
        if (ParseElementStart() != 0) return;
        ParseContentInternal();
        // The content loop stops early only on the root's end tag or a halt; running out of input
        // instead means that end tag is missing.
        if (cur >= end)
        {
            if (wellFormed) Fatal();
            return;
        }
        ParseElementEnd();
    }

    // ---- document -----------------------------------------------------------
    public XElement? ParseDocument()
    {
        // Runs first so a BOM is skipped and UTF-16 or UTF-32 input is UTF-8 before any byte is
        // compared.
        DetectEncoding();
        // Empty input, or input that starts with a zero byte, gives no tree.
        if (buf[cur] == 0) return null;
        // The blank after "<?xml" keeps a PI such as "<?xml-stylesheet ...?>" from being read as
        // the declaration.
        if (Cmp("<?xml") && IsBlank(NXT(5)))
        {
            ParseXMLDecl();
            SkipBlanks();
        }
        ParseMisc();
        // Only one DOCTYPE is read; blanks, comments and PIs may stand before and after it.
        if (Cmp("<!DOCTYPE"))
        {
            ParseDocTypeDecl();
            if (RAW == '[') ParseInternalSubset();
            else if (RAW == '>') Next();
            ParseMisc();
        }
        // The root must start with '<'; otherwise nothing is built and the result is null.
        if (RAW != '<')
        {
            if (wellFormed) Fatal();
        }
        else
        {
            ParseElement();
            // After the root only comments, PIs and blanks are read; anything after them is not
            // parsed.
            ParseMisc();
        }
        // Text of a root left open at end of input is still buffered here, since the unwinding
        // never pops the root's node.
        FlushText();
        return root;
    }

    private bool ParseVersionNum()
    {
        // A digit, a '.', then any digits: "1.0" and "1." pass, "10.0" fails at the second digit.
        int c = RAW;
        if (c < '0' || c > '9') return false;
        Next();
        if (RAW != '.') return false;
        Next();
        while (RAW >= '0' && RAW <= '9') Next();
        return true;
    }

    private bool ParseVersionInfo()
    {
        if (!Cmp("version")) return false;
        Skip(7);
        SkipBlanks();
        if (RAW != '=') { Fatal(); return false; }
        Next();
        SkipBlanks();
        bool versionOk = false;
        if (RAW == '"' || RAW == '\'')
        {
            int q = RAW;
            Next();
            int s = cur;
            versionOk = ParseVersionNum();
            string version = Str(s, cur - s);
            if (RAW != q) Fatal(); else Next();
            // Any 1.x version is accepted; a parsed version not starting with "1.", such as "2.0",
            // is an error.
            if (versionOk && version != "1.0" && (version.Length < 2 || version[0] != '1' || version[1] != '.'))
                Fatal();
        }
        else Fatal();
        return versionOk;
    }

    // A recognised encoding name either selects no re-decoding (UTF-8) or
    // re-decodes the remainder of the input; unsupported names throw
    // ArgumentException. ISO-8859-1 and ASCII map to code page 28591.
    private static System.Text.Encoding? EncodingFor(string name)
    {
        try
        {
            var n = name.ToLowerInvariant();
            // UTF-8 needs no conversion, so null means keep the bytes as they are.
            if (n == "utf-8" || n == "utf8") return null;
            if (n == "iso-8859-1" || n == "latin1" || n == "iso-latin-1" || n == "iso_8859-1")
                return System.Text.Encoding.Latin1;
            if (n == "us-ascii" || n == "ascii") return System.Text.Encoding.Latin1;
            // UnicodeEncoding(false, false) is little-endian and emits no BOM; only "utf-16be"
            // selects big-endian.
            if (n == "utf-16" || n == "utf16" || n == "utf-16le") return new System.Text.UnicodeEncoding(false, false);
            if (n == "utf-16be") return new System.Text.UnicodeEncoding(true, false);
            // Other names go to Encoding.GetEncoding; its NotSupportedException is rethrown as
            // ArgumentException so SetDeclaredEncoding handles one exception type.
            return System.Text.Encoding.GetEncoding(name);
        }
        catch (ArgumentException) { throw; }
        catch (System.NotSupportedException) { throw new ArgumentException(name); }
    }

    // xmlSwitchInputEncoding: decode the remainder of the input with `enc` and
    // re-encode to UTF-8.
    private void ConvertRemainder(System.Text.Encoding enc)
    {
        // Bytes before cur, already parsed, stay as they are; only the rest is decoded and
        // re-encoded. Example: after encoding="latin1" the byte E9 further on becomes C3 A9.
        string s = enc.GetString(buf, cur, end - cur);
        byte[] conv = System.Text.Encoding.UTF8.GetBytes(s);
        // The new buffer keeps the eight padding bytes, and end moves to the converted length.
        byte[] fresh = new byte[cur + conv.Length + 8];
        System.Buffer.BlockCopy(buf, 0, fresh, 0, cur);
        System.Buffer.BlockCopy(conv, 0, fresh, cur, conv.Length);
        buf = fresh;
        end = cur + conv.Length;
    }

    private bool SetDeclaredEncoding(string encoding)
    {
        // Only the first encoding (declaration or BOM) is honoured. A
        // recognised name switches the input to UTF-8; an unsupported name is
        // a fatal encoding error.
        if (hasEncoding) return true;
        System.Text.Encoding? enc;
        try { enc = EncodingFor(encoding); }
        catch (ArgumentException) { Fatal(); return false; }
        // On an unsupported name the input keeps its own bytes, which the UTF-8 readers then
        // check, and hasEncoding stays false.
        if (enc != null) ConvertRemainder(enc);
        hasEncoding = true;
        return true;
    }

    // xmlDetectEncoding: a BOM or the UTF-16/UTF-32 byte pattern of '<'
    // selects the input encoding; such input is re-encoded to UTF-8.
    private void DetectEncoding()
    {
        // Four bytes are needed to tell the patterns apart; shorter input is read as UTF-8.
        if (end < 4) return;
        int b0 = buf[0], b1 = buf[1], b2 = buf[2], b3 = buf[3];
        System.Text.Encoding? enc = null;
        int skip = 0;
        // Without a BOM, "<?" encoded as UTF-16 or '<' as UTF-32 reveals the width and byte order,
        // and the whole input from offset 0 is converted. Example: 3C 00 3F 00 selects UTF-16
        // little-endian.
        if (b0 == 0x00 && b1 == 0x3C && b2 == 0x00 && b3 == 0x3F) enc = new System.Text.UnicodeEncoding(true, false);
        else if (b0 == 0x3C && b1 == 0x00 && b2 == 0x3F && b3 == 0x00) enc = new System.Text.UnicodeEncoding(false, false);
        else if (b0 == 0x00 && b1 == 0x00 && b2 == 0x00 && b3 == 0x3C) enc = new System.Text.UTF32Encoding(true, false);
        else if (b0 == 0x3C && b1 == 0x00 && b2 == 0x00 && b3 == 0x00) enc = new System.Text.UTF32Encoding(false, false);
        else if (b0 == 0xEF && b1 == 0xBB && b2 == 0xBF) { skip = 3; hasEncoding = true; }
        else if (b0 == 0xFE && b1 == 0xFF) { skip = 2; enc = new System.Text.UnicodeEncoding(true, false); }
        else if (b0 == 0xFF && b1 == 0xFE) { skip = 2; enc = new System.Text.UnicodeEncoding(false, false); }
        // A UTF-8 BOM is skipped with no conversion; a UTF-16 BOM is skipped and the rest
        // converted. Example: FF FE 3C 00 skips two bytes and decodes from the 3C as UTF-16
        // little-endian.
        cur += skip;
        if (enc != null)
        {
            ConvertRemainder(enc);
            hasEncoding = true;
        }
    }

    // xmlParseEncodingDecl
    private string? ParseEncodingDecl()
    {
        // Returns the label only when it was accepted; null covers no declaration, a malformed one
        // and an unsupported name.
        SkipBlanks();
        if (!Cmp("encoding")) return null;
        Skip(8);
        SkipBlanks();
        if (RAW != '=') { Fatal(); return null; }
        Next();
        SkipBlanks();
        string? label = null;
        if (RAW == '"' || RAW == '\'')
        {
            int q = RAW;
            Next();
            // A label starts with an ASCII letter and continues with letters, digits, '.', '_' or
            // '-': "windows-1252" passes, "1252" fails.
            if (AsciiAlpha(RAW))
            {
                int start = cur;
                Next();
                while (AsciiAlpha(RAW) || (RAW >= '0' && RAW <= '9') || RAW == '.' || RAW == '_' || RAW == '-') Next();
                label = Str(start, cur - start);
            }
            else
            {
                // invalid encoding name: the label stays empty
                Fatal();
                label = null;
            }
            if (RAW != q) { Fatal(); return null; }
            Next();
        }
        else Fatal();
        if (label == null) return null;
        // For an encoding already set by a BOM or byte pattern this still returns the label, since
        // SetDeclaredEncoding then ignores it.
        if (!SetDeclaredEncoding(label)) return null;
        return label;
    }

    // xmlParseSDDecl
    private void ParseSDDecl()
    {
        SkipBlanks();
        // A declaration without standalone is recorded as not declared.
        if (!Cmp("standalone")) { standalone = -2; return; }
        Skip(10);
        SkipBlanks();
        if (RAW != '=') { Fatal(); return; }
        Next();
        SkipBlanks();
        if (RAW == '\'' || RAW == '"')
        {
            int q = RAW;
            Next();
            // Only the prefixes "no" and "yes" are compared; any other value is an error and
            // leaves standalone as it was.
            if (RAW == 'n' && NXT(1) == 'o') { standalone = 0; Skip(2); }
            else if (RAW == 'y' && NXT(1) == 'e' && NXT(2) == 's') { standalone = 1; Skip(3); }
            else Fatal();
            if (RAW != q) { Fatal(); return; }
            Next();
        }
        else Fatal();
    }

    // xmlParseXMLDecl
    private void ParseXMLDecl()
    {
        // -2 records that a declaration was seen, even if it lacks standalone.
        standalone = -2;
        Skip(5);
        if (!IsBlank(RAW)) Fatal();
        SkipBlanks();
        if (ParseVersionInfo() == false) Fatal();
        // After the version a blank is needed unless "?>" ends the declaration there; the same
        // holds after an encoding.
        if (!IsBlank(RAW))
        {
            if (RAW == '?' && NXT(1) == '>') { Skip(2); return; }
            Fatal();
        }
        if (ParseEncodingDecl() != null && !IsBlank(RAW))
        {
            if (RAW == '?' && NXT(1) == '>') { Skip(2); return; }
            Fatal();
        }
        SkipBlanks();
        ParseSDDecl();
        SkipBlanks();
        // A bare '>' also ends the declaration, but with an error.
        if (RAW == '?' && NXT(1) == '>')
        {
            Skip(2);
        }
        else if (RAW == '>')
        {
            Fatal();
            Next();
        }
        else
        {
            // Recovery skips up to and including the next '>' or to the end of input.
            Fatal();
            int c;
            while (!Stopped && (c = RAW) != 0)
            {
                Next();
                if (c == '>') break;
            }
        }
    }

    // xmlParseCharDataInternal: fast scan over plain ASCII text (spaces,
    // newline runs, "]]>" check, \r\n folding); text is flushed at '<' or
    // '&', anything else goes to ParseCharDataComplex.
    private void ParseCharData()
    {
        // it scans ahead while cur marks the start of text not yet passed to Characters.
        int it = cur;
        while (true)
        {
            while (buf[it] == 0x20) it++;
            if (buf[it] == 0x0A)
            {
                while (buf[it] == 0x0A) it++;
                continue;
            }
            // Text made only of spaces and newlines before '<' is emitted and the method returns
            // without entering the general scan.
            if (buf[it] == '<')
            {
                int n = it - cur;
                if (n > 0)
                {
                    int start = cur;
                    cur = it;
                    Characters(Str(start, n));
                }
                return;
            }
            // Scans printable ASCII, tabs and newline runs; stops at '<', '&', a carriage return,
            // a control or non-ASCII byte, the end, or a ']' that starts "]]>".
            while (true)
            {
                while (TestCharData(buf[it])) it++;
                if (buf[it] == 0x0A)
                {
                    while (buf[it] == 0x0A) it++;
                    continue;
                }
                if (buf[it] != ']') break;
                if (buf[it + 1] == ']' && buf[it + 2] == '>')
                {
                    Fatal();
                    cur = it + 1;
                    return;
                }
                it++;
            }
            // The text scanned so far is emitted before the byte that stopped the scan is handled.
            int count = it - cur;
            if (count > 0)
            {
                int start = cur;
                cur = it;
                Characters(Str(start, count));
            }
            cur = it;
            bool crlf = false;
            // For \r\n, cur is placed on the \n so the next chunk starts there and the \r is
            // dropped. Example: "a\r\nb<" emits "a", then "\nb".
            if (buf[it] == 0x0D && buf[it + 1] == 0x0A)
            {
                cur = it + 1;
                it += 2;
                crlf = true;
            }
            if (!crlf)
            {
                // At '<' or '&' the content loop takes over.
                if (buf[it] == '<') return;
                if (buf[it] == '&') return;
            }
            // Printable ASCII, tabs and newlines keep the fast scan going; any other byte is
            // handed to ParseCharDataComplex with cur on it.
            if (buf[it] >= ' ' && buf[it] <= 127) continue;
            if (buf[it] != '\t' && buf[it] != '\n') break;
        }
        ParseCharDataComplex();
    }

    // Plain character data: tab or printable ASCII other than '&', '<', ']'.
    private static bool TestCharData(int b) =>
        b == 0x9 || (b >= 0x20 && b <= 127 && b != '&' && b != '<' && b != ']');
    // xmlParseCharDataComplex: character-by-character scan, flushed in chunks.
    private void ParseCharDataComplex()
    {
        // Reads whole characters, replacing malformed bytes with U+FFFD, until '<', '&' or a
        // non-character.
        var text = new StringBuilder();
        int c = CurrentCharRecover(out int l);
        while (IsChar(c) && c != '<' && c != '&')
        {
            // "]]>" in text is an error, but its characters are kept.
            if (c == ']' && NXT(1) == ']' && NXT(2) == '>') Fatal();
            AppendCodePoint(text, c);
            cur += l;
            // Text is passed on every 300 UTF-16 units; Characters merges the chunks into the
            // element's single text node.
            if (text.Length >= 300) { Characters(text.ToString()); text.Clear(); }
            c = CurrentCharRecover(out l);
        }
        if (text.Length > 0) Characters(text.ToString());
        // At the end of input nothing more is consumed, and the content loop then ends.
        if (cur >= end) return;
        // Reached with c 0 and a nonzero byte at cur when a multibyte lead is cut off by the end
        // of input; that byte is skipped.
        if (c == 0 && RAW != 0)
        {
            // '\0' that is not the stream terminator: invalid character.
            Fatal();
            cur += 1;
            return;
        }
        // Other non-characters, such as a control byte, an embedded NUL or U+FFFE, are skipped by
        // their length with an error; '<' and '&' are left for the content loop.
        if (c != '<' && c != '&' && c != ']')
        {
            Fatal();
            cur += l;
        }
    }
}
