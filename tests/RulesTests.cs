/*
 * Checks the PDF signing-range and CMS encoding helpers against generated inputs. Pdf builds
 * documents from a template with placeholder ByteRange entries and zero-filled hex holes. The
 * first test expects Content to return the file minus its single hole and to reject bad layouts,
 * and the second verifies what Encode builds from an openssl signature.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

public class RulesTests
{
    /// <summary>
    /// Same length as a formatted ByteRange, so offsets found before a replacement stay valid after
    /// it.
    /// </summary>
    const string Range = "/ByteRange [0 0000000000 0000000000 0000000000]";
    internal static readonly string Hole = "<" + new string('0', 65536) + ">";

    // A PDF from a template: each {R} becomes a ByteRange around the next {H} hole, up to the file's end.
    internal static byte[] Pdf(string template = "%PDF-1.7\n1 0 obj\n<< /Type /Sig {R} /Contents {H} >>\nendobj\n%%EOF\n", string hole = null)
    {
        hole = hole ?? Hole;
        string s = template.Replace("{H}", hole).Replace("{R}", Range);
        // For the default template the hole starts at 89 and is 65538 characters long, so b is
        // 65627 and 17 characters follow, giving [0 0000000089 0000065627 0000000017]; each search
        // resumes after the current range.
        for (int at = s.IndexOf(Range, StringComparison.Ordinal); at >= 0; at = s.IndexOf(Range, at + 1, StringComparison.Ordinal))
        {
            int a = s.IndexOf(hole, at, StringComparison.Ordinal), b = a + hole.Length;
            s = s.Substring(0, at) + string.Format("/ByteRange [0 {0:D10} {1:D10} {2:D10}]", a, b, s.Length - b) + s.Substring(at + Range.Length);
        }
        return Encoding.ASCII.GetBytes(s);
    }

    [Fact]
    public void ContentIsThePdfWithoutItsOneEmptyHole()
    {
        string pdf = Encoding.ASCII.GetString(Pdf());
        Assert.Equal(pdf.Replace(Hole, ""), Encoding.ASCII.GetString(PdfSigningRange.Content(Pdf())));

        // Refused in turn: two holes, a hole with a nonzero digit, a hole two characters short, a
        // byte appended past the range's end, and a name between /Contents and the hole.
        foreach (var refused in new[] {
            Pdf("%PDF-1.7\n<< {R} /Contents {H} >>\n<< {R} /Contents {H} >>\n%%EOF\n"),
            Pdf(hole: "<1" + new string('0', 65535) + ">"),
            Pdf(hole: "<" + new string('0', 65534) + ">"),
            Pdf().Concat(new byte[] { 10 }).ToArray(),
            Pdf("%PDF-1.7\n<< {R} /Contents /X {H} >>\n%%EOF\n") })
            Assert.StartsWith("PDF phải có đúng một vùng chữ ký trống", Assert.Throws<Exception>(() => PdfSigningRange.Content(refused)).Message);
    }

    [Fact]
    public void EncodedSignatureVerifiesOnlyForTheSignedBytes()
    {
        string dir = Path.Combine(Path.GetTempPath(), "kyviet-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // WriteAllText writes UTF-8 without a byte order mark, matching the bytes verified below.
        File.WriteAllText(Path.Combine(dir, "data"), "hợp đồng");
        JobTests.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -subj /CN=Encode -days 1 -outform DER -keyout key.pem -out cert.der", dir);
        JobTests.Run("openssl", "dgst -sha256 -sign key.pem -out signature data", dir);
        var cert = new X509Certificate2(Path.Combine(dir, "cert.der"));
        // Encode wraps the raw signature and the certificate into PKCS#7; the folder is deleted
        // once its files are read.
        byte[] pkcs7 = Ca2CmsSigner.Encode(cert, new[] { cert }, File.ReadAllBytes(Path.Combine(dir, "signature")));
        Directory.Delete(dir, true);

        var signed = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes("hợp đồng")), true);
        signed.Decode(pkcs7);
        signed.CheckSignature(true);
        var other = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes("hợp đồng khác")), true);
        other.Decode(pkcs7);
        // Different content must fail verification.
        Assert.ThrowsAny<CryptographicException>(() => other.CheckSignature(true));
    }
}
