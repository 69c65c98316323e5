/*
 * Runs a local HTTP helper that lets allow-listed web pages list the current user's RSA signing
 * certificates and sign PDFs with them, after the user confirms on screen. Main accepts one
 * request at a time, checks the origin, handles CORS preflight and reads the JSON body. It then
 * hands the request to Process, which routes by path. A page must first call /session to get a
 * token that every later call has to send. /batch can pre-approve a list of documents so that each
 * one is signed once without another prompt, and /sign returns a detached CMS signature over the
 * range of the PDF that PdfSigningRange.Content extracts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// All state is static and is touched only from the single request loop in Main, so it needs no
/// locking.
/// </summary>
internal class KyVietSigner
{
    /// <summary>
    /// Holds the Origin header of the request being handled; Main overwrites it for each allowed
    /// request, and the confirmation texts and session binding read it.
    /// </summary>
    static string Origin = "http://127.0.0.1:4173";
    static readonly string[] AllowedOrigins = new string[] {
        "http://127.0.0.1:4173",
        "https://portal.example"
    };
    /// <summary>
    /// MaxJsonLength also serves as the upper bound on request body length checked in Main (32
    /// MiB).
    /// </summary>
    static JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 33554432 };
    /// <summary>
    /// The origin that created the current session; a request from another allowed origin fails the
    /// session check even with a valid token.
    /// </summary>
    static string sessionOrigin;

    /// <summary>
    /// Each entry is "name\nSHA256HEX" for a pre-approved batch document; /sign removes an entry
    /// when it uses it, so each approval works once.
    /// </summary>
    static HashSet<string> batchHashes;
    static string batchThumbprint;
    static DateTime batchExpires;
    static X509Certificate2 batchCert;
    static string session;
    static DateTime expires;

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    static extern int NCryptOpenStorageProvider(out IntPtr h, string name, int flags);

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    static extern int NCryptGetProperty(IntPtr h, string name, byte[] data, int len, out int result, int flags);

    [DllImport("ncrypt.dll")]
    static extern int NCryptFreeObject(IntPtr h);

    /// <summary>
    /// Builds the user-facing error text with the HRESULT as eight uppercase hex digits and the
    /// process bitness, which helps tell driver faults apart.
    /// </summary>
    static string CryptoError(CryptographicException e)
    {
        return "Lỗi Windows/driver 0x" + e.HResult.ToString("X8") + " (Signer 1.0.8, " + (Environment.Is64BitProcess ? "64-bit" : "32-bit") + "): " + e.Message;
    }

    /// <summary>
    /// Drops the batch approvals and disposes the batch certificate copy. After this, /sign always
    /// asks the user again.
    /// </summary>
    static void EndBatch()
    {
        batchHashes = null;
        batchThumbprint = null;
        if (batchCert != null)
        {
            batchCert.Dispose();
            batchCert = null;
        }
    }

    /// <summary>
    /// Reports whether the private key lives on a hardware device. CAPI keys answer through
    /// CspKeyContainerInfo. CNG keys are checked by opening the key's storage provider and testing
    /// bit 1 of its "Impl Type" property, which is the hardware flag. Any exception yields false.
    /// </summary>
    static bool Hardware(X509Certificate2 cert)
    {
        try
        {
            using (RSA rsa = cert.GetRSAPrivateKey())
            {
                var cap = rsa as RSACryptoServiceProvider;
                if (cap != null) return cap.CspKeyContainerInfo.HardwareDevice;
                var cng = rsa as RSACng;
                if (cng == null) return false;
                IntPtr h;
                // Opens the provider named by the key, not the key itself, so the answer describes
                // the whole provider.
                if (NCryptOpenStorageProvider(out h, cng.Key.Provider.Provider, 0) != 0) return false;
                try
                {
                    byte[] data = new byte[4];
                    int n;
                    return NCryptGetProperty(h, "Impl Type", data, data.Length, out n, 0) == 0 && (BitConverter.ToInt32(data, 0) & 1) != 0;
                }
                finally { NCryptFreeObject(h); }
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// A certificate is usable if it has a private key, is inside its validity window by local
    /// time, and has an RSA public key.
    /// </summary>
    static bool Usable(X509Certificate2 c)
    {
        if (!c.HasPrivateKey || DateTime.Now < c.NotBefore || DateTime.Now > c.NotAfter) return false;
        X509KeyUsageExtension usage;
        // A certificate with no KeyUsage extension passes. One that has the extension must allow
        // digital signature or non-repudiation.
        foreach (X509Extension extension in c.Extensions) { if ((usage = extension as X509KeyUsageExtension) != null && (usage.KeyUsages & (X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation)) == 0) return false; }
        return c.PublicKey.Oid.Value == "1.2.840.113549.1.1.1";
    }

    static X509Store Store()
    {
        var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.OpenExistingOnly);
        return store;
    }

    /// <summary>
    /// Serializes the value as UTF-8 JSON, disables caching and closes the response. After this
    /// call the context can't be written again.
    /// </summary>
    static void Reply(HttpListenerContext c, int code, object value)
    {
        byte[] data = Encoding.UTF8.GetBytes(json.Serialize(value));
        c.Response.StatusCode = code;
        c.Response.ContentType = "application/json; charset=utf-8";
        c.Response.Headers["Cache-Control"] = "no-store";
        c.Response.ContentLength64 = data.Length;
        c.Response.OutputStream.Write(data, 0, data.Length);
        c.Response.Close();
    }

    /// <summary>
    /// Short texts go to a MessageBox whose default button is Cancel. Texts of 1500 characters or
    /// more go to a scrollable read-only form, so long batch lists stay readable.
    /// </summary>
    static bool Confirm(string body)
    {
        if (body.Length < 1500)
            return MessageBox.Show(
                body,
                "Ký Việt — xác nhận trên máy",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button2) == DialogResult.OK;

        using (var form = new Form())
        {
            form.Text = "Ký Việt — xác nhận lô tài liệu";
            form.Width = 760;
            form.Height = 620;
            form.StartPosition = FormStartPosition.CenterScreen;

            var content = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Text = body
            };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50 };
            var cancel = new Button { Text = "Hủy", DialogResult = DialogResult.Cancel };
            var sign = new Button { Text = "Xác nhận ký", Width = 130, DialogResult = DialogResult.OK };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(sign);
            form.Controls.Add(content);
            form.Controls.Add(buttons);
            form.CancelButton = cancel;
            // Enter maps to Cancel as well, so the user can only confirm by clicking the sign
            // button.
            form.AcceptButton = cancel;
            return form.ShowDialog() == DialogResult.OK;
        }
    }

    /// <summary>
    /// Routes by path. /session needs no token, and every other path must pass the token, expiry
    /// and origin check. An unknown path throws, and Main turns that into a 400 reply.
    /// </summary>
    static object Process(HttpListenerRequest req, Dictionary<string, object> data)
    {
        if (req.Url.AbsolutePath == "/session")
        {
            if (!Confirm("Website " + Origin + " muốn đọc chứng thư từ thiết bị ký số của bạn.\n\nChỉ tiếp tục nếu bạn vừa bấm Kết nối USB Token trên website."))
                throw new Exception("Bạn đã hủy kết nối.");
            // A new session drops any batch approved under the previous one.
            EndBatch();
            byte[] token = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(token);
            session = Convert.ToBase64String(token);
            sessionOrigin = Origin;
            expires = DateTime.UtcNow.AddMinutes(15);
            return new { sessionToken = session, version = "1.0.8" };
        }
        // Applies to /end-batch, /batch, /certificates and /sign alike. For example, a token
        // issued at 10:00 UTC stops working after 10:15.
        if (session == null || DateTime.UtcNow > expires || sessionOrigin != Origin || req.Headers["X-KyViet-Session"] != session)
            throw new Exception("Phiên kết nối đã hết hạn. Hãy kết nối lại.");

        if (req.Url.AbsolutePath == "/end-batch")
        {
            EndBatch();
            return new { ok = true };
        }

        if (req.Url.AbsolutePath == "/batch")
        {
            // Any earlier batch is cleared first, so an invalid or cancelled request leaves no
            // batch active.
            EndBatch();
            string thumbprint = Convert.ToString(data["certificateId"]);
            ArrayList raw = data["documents"] as ArrayList;
            // A missing key throws KeyNotFoundException, and any element that isn't a JSON object
            // makes the foreach cast throw. Both end as a 400 reply.
            if (raw == null || raw.Count < 1 || raw.Count > 30) throw new Exception("Lô phải có 1–30 tài liệu.");
            var hashes = new HashSet<string>();
            var lines = new StringBuilder();
            foreach (Dictionary<string, object> item in raw)
            {
                string name = Convert.ToString(item["name"]);
                string hash = Convert.ToString(item["sha256"]);
                // The hash must be 64 uppercase hex digits, because /sign compares it with the
                // uppercase form produced by BitConverter.
                if (name.Length > 200 || !Regex.IsMatch(hash, "^[0-9A-F]{64}$")) throw new Exception("Danh sách lô không hợp lệ.");
                // Identical name and hash pairs collapse into one entry, so such a document can
                // skip the prompt only once.
                hashes.Add(name + "\n" + hash);
                lines.AppendLine(name + "\nSHA-256: " + hash);
            }
            using (var store = Store())
            {
                var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                if (found.Count != 1 || !Usable(found[0])) throw new Exception("Chứng thư RSA có khóa riêng không khả dụng.");
                if (!Confirm("Website: " + Origin + "\nXác nhận ký " + raw.Count + " tài liệu bằng " +
                    found[0].GetNameInfo(X509NameType.SimpleName, false) + "\n\n" + lines +
                    "\nPhiên lô có hiệu lực 10 phút, mỗi tài liệu chỉ ký một lần. Driver quyết định việc giữ PIN trong phiên."))
                    throw new Exception("Bạn đã hủy lô ký.");

                // Keeps its own copy of the certificate so the batch outlives the store. EndBatch
                // disposes it.
                batchCert = new X509Certificate2(found[0]);
            }
            batchHashes = hashes;
            batchThumbprint = thumbprint;
            batchExpires = DateTime.UtcNow.AddMinutes(10);
            return new { ok = true, count = raw.Count };
        }

        if (req.Url.AbsolutePath == "/certificates")
        {
            using (var store = Store())
            {
                var list = new List<object>();
                foreach (X509Certificate2 c in store.Certificates)
                    if (Usable(c))
                    {
                        // Serialize only the fields the page needs.
                        list.Add(new {
                            thumbprint = c.Thumbprint,
                            issuer = c.GetNameInfo(X509NameType.SimpleName, true),
                            subject = c.GetNameInfo(X509NameType.SimpleName, false),
                            expires = c.NotAfter.ToString("yyyy-MM-dd"),
                            storage = "windows-certificate-store"
                        });
                    }
                return new { certificates = list };
            }
        }

        if (req.Url.AbsolutePath != "/sign") throw new Exception("Yêu cầu không được hỗ trợ.");
        string thumb = Convert.ToString(data["certificateId"]);
        string fileName = Convert.ToString(data["filename"]);
        if (fileName.Length > 200) throw new Exception("Tên file quá dài.");
        byte[] src = Convert.FromBase64String(Convert.ToString(data["pdf"]));
        // The length check runs before reading the header, so reading five bytes is always in
        // range. Accepted sizes run from 100 bytes to 24 MiB.
        if (src.Length > 25165824 || src.Length < 100 || Encoding.ASCII.GetString(src, 0, 5) != "%PDF-") throw new Exception("PDF không hợp lệ.");
        // Only this extracted range is signed, while the hash shown to the user and matched
        // against the batch is over the whole file.
        byte[] inside = PdfSigningRange.Content(src);

        using (var store = Store())
        {
            var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumb, false);
            if (found.Count != 1 || !Usable(found[0]))
                throw new Exception("Không tìm thấy chứng thư RSA có khóa riêng hợp lệ trong kho Windows của tài khoản hiện tại.");
            // The store lookup above still runs for batch requests. The cached batch certificate
            // is used only while the thumbprint matches and the ten minutes have not passed.
            var cert = batchCert != null && batchThumbprint == thumb && DateTime.UtcNow < batchExpires
                ? batchCert : found[0];

            X509Certificate2[] chainCertificates;
            using (var chain = new X509Chain())
            {
                // Revocation is checked online for every element except the root. A failed check
                // or a timeout makes Build return false and stops signing.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(15);
                if (!chain.Build(cert)) throw new Exception("Không xác minh được chuỗi tin cậy hoặc trạng thái thu hồi. Kiểm tra mạng và chứng thư gốc của nhà cung cấp.");
                // Elements whose subject equals their issuer (self-signed roots) are dropped from
                // the certificates passed to Ca2CmsSigner.
                chainCertificates = chain.ChainElements.Cast<X509ChainElement>().Select(e => e.Certificate).Where(c => c.SubjectName.Name != c.IssuerName.Name).ToArray();
            }
            string hash;
            using (var sha = SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(src)).Replace("-", "");
            // The prompt is skipped only when an unexpired batch for this thumbprint still holds
            // "fileName\nhash". Remove both tests and consumes it. Example: a batch listing a.pdf
            // once lets the first /sign of a.pdf through silently, and a second /sign of it
            // prompts again.
            if ((batchHashes == null || batchThumbprint != thumb || DateTime.UtcNow >= batchExpires || !batchHashes.Remove(fileName + "\n" + hash)) &&
                !Confirm("Website: " + Origin + "\nTài liệu: " + fileName + "\nNgười ký: " +
                cert.GetNameInfo(X509NameType.SimpleName, false) + "\nSerial: " + cert.SerialNumber + "\nSHA-256: " + hash +
                "\n\nXác nhận ký tài liệu bạn vừa xem trên website. PIN được nhập trong cửa sổ của driver Token."))
                throw new Exception("Bạn đã hủy ký.");
            // Certificates claimed by Ca2CmsSigner use that signer, and the reply always reports
            // pkcs11 as true. The rest go through SignedCms below.
            if (Ca2CmsSigner.Supports(cert))
            {
                try
                {
                    return new {
                        signature = Convert.ToBase64String(Ca2CmsSigner.Sign(inside, cert, chainCertificates)),
                        signingTime = DateTime.UtcNow.ToString("o"),
                        pkcs11 = true
                    };
                }
                catch (CryptographicException cryptoError)
                {
                    throw new Exception("Bước ký CA2 qua CAPI: " + CryptoError(cryptoError), cryptoError);
                }
            }

            // The second argument makes the CMS detached, so the signed range isn't embedded in
            // the returned signature.
            var cms = new SignedCms(new ContentInfo(inside), true);
            var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert);
            signer.DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1");
            // Put CA2's full issuing chain in SignedData certificates; omit only the self-signed trust anchor.
            signer.IncludeOption = X509IncludeOption.ExcludeRoot;
            try { cms.ComputeSignature(signer, false); }
            catch (CryptographicException cryptoError) { throw new Exception("Bước tạo chữ ký: " + CryptoError(cryptoError), cryptoError); }
            // Passing true verifies only the signature value, not the certificate chain, which was
            // already built above.
            try { cms.CheckSignature(true); }
            catch (CryptographicException cryptoError) { throw new Exception("Bước kiểm tra chữ ký sau khi ký: " + CryptoError(cryptoError), cryptoError); }
            return new {
                signature = Convert.ToBase64String(cms.Encode()),
                signingTime = DateTime.UtcNow.ToString("o"),
                pkcs11 = Hardware(cert)
            };
        }
    }

    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        using (var listener = new HttpListener())
        {
            listener.Prefixes.Add("http://127.0.0.1:17843/");
            try
            {
                listener.Start();
            }
            catch
            {
                MessageBox.Show("Không mở được cổng 17843. Chạy Setup.ps1 một lần với quyền quản trị, rồi mở lại Ký Việt Signer bằng tài khoản thường.");
                return;
            }
            // Handles one request at a time. A confirmation dialog blocks every other request
            // until the user answers it.
            while (listener.IsListening)
            {
                HttpListenerContext c = listener.GetContext();
                try
                {
                    HttpListenerRequest req = c.Request;
                    // Needs an allow-listed Origin header and the loopback host and port; requests
                    // with no Origin header are refused too.
                    if (!AllowedOrigins.Contains(req.Headers["Origin"]) || req.Url.Host != "127.0.0.1" || req.Url.Port != 17843)
                    {
                        Reply(c, 403, new { error = "Nguồn truy cập không được phép." });
                        continue;
                    }
                    // Saved before Process runs, so dialogs and the session check see this
                    // request's origin.
                    Origin = req.Headers["Origin"];
                    c.Response.Headers["Access-Control-Allow-Origin"] = Origin;
                    c.Response.Headers["Vary"] = "Origin";
                    if (req.HttpMethod == "OPTIONS")
                    {
                        c.Response.Headers["Access-Control-Allow-Methods"] = "POST";
                        c.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type, X-KyViet-Session";
                        c.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
                        Reply(c, 200, new { ok = true });
                        continue;
                    }
                    // A declared length above MaxJsonLength is refused before the body is read. A
                    // length of -1 means none was declared and is also refused.
                    if (req.HttpMethod != "POST" || req.ContentType == null || !req.ContentType.StartsWith("application/json") || req.ContentLength64 < 0 || req.ContentLength64 > json.MaxJsonLength)
                    {
                        Reply(c, 400, new { error = "Yêu cầu không hợp lệ." });
                        continue;
                    }
                    string raw;
                    using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) raw = reader.ReadToEnd();
                    var data = json.Deserialize<Dictionary<string, object>>(raw);

                    Reply(c, 200, Process(req, data));
                }
                catch (Exception e)
                {
                    string detail = e is CryptographicException cryptoError ? CryptoError(cryptoError) : e.Message;
                    // The response may already be closed, so a failure to reply here is ignored.
                    try { Reply(c, 400, new { error = detail }); } catch { }
                    // Signing errors, including those wrapped by Process, are also shown to the
                    // user, because the page only receives the text.
                    if (e is CryptographicException || e.InnerException is CryptographicException) MessageBox.Show(detail, "Ký Việt — chi tiết lỗi ký", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
