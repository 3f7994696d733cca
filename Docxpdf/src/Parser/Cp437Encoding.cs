/*
 * Converts between text and single bytes in both directions, one byte for each character, so every
 * count method returns the count it is given.
 */
using System.Text;

namespace Docxpdf.Parser;

// The IBM PC character set: one byte per character, 0-127 as ASCII and 128-255 through a table.
// Characters the code page has no byte for are written as '?'.
internal sealed class Cp437Encoding : Encoding
{
    private static readonly string High = "ÇüéâäàåçêëèïîìÄÅÉæÆôöòûùÿÖÜ¢£¥₧ƒáíóúñÑªº¿⌐¬½¼¡«»░▒▓│┤╡╢╖╕╣║╗╝╜╛┐└┴┬├─┼╞╟╚╔╩╦╠═╬╧╨╤╥╙╘╒╓╫╪┘┌█▄▌▐▀αßΓπΣσµτΦΘΩδ∞φε∩≡±≥≤⌠⌡÷≈°∙·√ⁿ²■\u00A0";

    public override int GetByteCount(char[] chars, int index, int count) => count;

    public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
    {
        for (int i = 0; i < charCount; i++)
        {
            char ch = chars[charIndex + i];
            // Characters below 128 map to themselves. Any other character is looked up in High,
            // where -1 means it has no byte.
            int code = ch < 128 ? ch : High.IndexOf(ch);
            // A position p in High is written as byte p + 128, and a character with no position
            // becomes '?'.
            bytes[byteIndex + i] = (byte)(code < 0 ? '?' : ch < 128 ? code : code + 128);
        }
        return charCount;
    }

    public override int GetCharCount(byte[] bytes, int index, int count) => count;

    public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
    {
        for (int i = 0; i < byteCount; i++)
        {
            byte b = bytes[byteIndex + i];
            // Bytes from 128 upward index High at b - 128.
            chars[charIndex + i] = b >= 128 ? High[b - 128] : (char)b;
        }
        return byteCount;
    }

    public override int GetMaxByteCount(int charCount) => charCount;

    public override int GetMaxCharCount(int byteCount) => byteCount;
}
