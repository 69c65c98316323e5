/*
 * Finds the single unsigned signature placeholder in a PDF and returns the bytes that its
 * ByteRange covers. Those are all bytes before the placeholder followed by all bytes after it,
 * which is the input a detached signature must hash.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

internal static class PdfSigningRange
{
    internal static byte[] Content(byte[] pdf)
    {
        // ASCII maps each byte to one character, so regex indices equal byte offsets in pdf.
        string s = Encoding.ASCII.GetString(pdf);
        int start = 0, end = 0, length = 0, matches = 0;
        foreach (Match m in Regex.Matches(s, @"/ByteRange\s*\[\s*0\s+(\d+)\s+(\d+)\s+(\d+)\s*\]"))
        {
            int a, b, c;
            if (!int.TryParse(m.Groups[1].Value, out a) || !int.TryParse(m.Groups[2].Value, out b) || !int.TryParse(m.Groups[3].Value, out c)) continue;
            // The two ranges must reach the file's end exactly, and the gap must be 65538 bytes:
            // the angle brackets plus 65536 characters.
            if ((long)b + c != pdf.Length || a < m.Index + m.Length || b - a != 65538 || b >= pdf.Length || pdf[a] != '<' || pdf[b - 1] != '>') continue;
            if (!Regex.IsMatch(s.Substring(m.Index + m.Length, a - m.Index - m.Length), @"/Contents\s*$")) continue;
            bool zeroes = true;
            for (int i = a + 1; i < b - 1; i++) if (pdf[i] != '0') { zeroes = false; break; }
            if (!zeroes) continue;
            start = a;
            end = b;
            length = c;
            matches++;
        }
        if (matches != 1) throw new Exception("PDF phải có đúng một vùng chữ ký trống bao phủ phiên bản hiện tại.");
        // For example, a=1000, b=66538 and c=500 describe a 67038-byte file and yield 1500 bytes
        // of content.
        var content = new byte[start + length];
        Buffer.BlockCopy(pdf, 0, content, 0, start);
        Buffer.BlockCopy(pdf, end, content, start, length);
        return content;
    }
}
