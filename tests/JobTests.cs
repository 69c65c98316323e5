/*
 * Drives the signer program end to end over HTTP on the loopback interface. A shared Signer
 * fixture fills a temporary Mono certificate store with certmgr, launches the program against it,
 * and sends JSON requests that carry an Origin header and, after Connect, the session token. A
 * request that raises a dialog is started first and left pending while Answer finds the window
 * with xdotool and presses keys; only then is the response awaited. Each test calls Start, which
 * kills any earlier instance, so tests share the store and certificate but not program state or
 * session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;
using Answer = System.Tuple<System.Net.Http.HttpResponseMessage, System.Collections.Generic.Dictionary<string, object>>;

// Starts KyVietSigner.exe as a person does here, over a private Mono certificate store filled from tests/data.
public sealed class Signer : IDisposable
{
    /// <summary>
    /// Tools and the program run from this folder, and its data subfolder holds the certificate and
    /// CA2 key files.
    /// </summary>
    internal static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
    static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 33554432 };
    /// <summary>
    /// Created fresh for each fixture under the temp folder and used as XDG_CONFIG_HOME, so certmgr
    /// and the program both work on the Mono store beneath it; Dispose removes it.
    /// </summary>
    readonly string store = Path.Combine(Path.GetTempPath(), "kyviet-" + Guid.NewGuid().ToString("N"));
    internal readonly X509Certificate2 Cert;
    internal string Session;
    Process program;

    public Signer()
    {
        // Adds the trusted root, its CRL and the signer's PFX into the private store; each certmgr
        // call runs from the data folder so bare file names resolve, and a failing call throws
        // from Run.
        foreach (var add in new[] { "-add -c Trust root.cer", "-add -crl CA root.crl", "-add -c -p test My signer.pfx" })
            JobTests.Run("certmgr", add, Path.Combine(Folder, "data"), store);
        // Single throws unless exactly one certificate file landed in the store's My folder.
        Cert = new X509Certificate2(Directory.GetFiles(Path.Combine(store, ".mono", "certs", "My")).Single());
    }

    internal static Process Launch(string store, string ca2Key)
    {
        var info = new ProcessStartInfo("mono", "KyVietSigner.exe") { UseShellExecute = false, WorkingDirectory = Folder };
        info.EnvironmentVariables["XDG_CONFIG_HOME"] = store;
        // Drops any inherited CA2_TOKEN_KEY so a null ca2Key really starts without a token key;
        // otherwise the variable points at a key file in the data folder.
        info.EnvironmentVariables.Remove("CA2_TOKEN_KEY");
        if (ca2Key != null) info.EnvironmentVariables["CA2_TOKEN_KEY"] = Path.Combine(Folder, "data", ca2Key);
        return Process.Start(info);
    }

    internal void Start(string ca2Key = null)
    {
        // Any running instance is killed before the new launch, and Session is cleared because the
        // new process has issued no token.
        Stop();
        program = Launch(store, ca2Key);
        Session = null;
        // Polls with OPTIONS until the listener answers: a refused connection surfaces from Wait
        // as AggregateException and is retried every 200 ms, and the filter lets the 101st failure
        // propagate, about 20 s after launch.
        for (int i = 0; ; i++)
            try { Send("OPTIONS", "/session").Wait(); return; }
            catch (AggregateException) when (i < 100) { Thread.Sleep(200); }
    }

    internal async Task<Answer> Send(string method, string path, object body = null, string origin = "http://127.0.0.1:4173")
    {
        var request = new HttpRequestMessage(new HttpMethod(method), "http://127.0.0.1:17843" + path);
        // Closing the connection after each request keeps a kept-alive connection from being
        // reused across program restarts.
        request.Headers.ConnectionClose = true;
        // TryAddWithoutValidation lets any origin string through, including the foreign one the
        // gate test sends.
        request.Headers.TryAddWithoutValidation("Origin", origin);
        if (Session != null) request.Headers.Add("X-KyViet-Session", Session);
        if (body != null) request.Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json");
        var response = await http.SendAsync(request);
        // Every response body is parsed as a JSON object whatever the status code, so tests read
        // error and result fields the same way.
        return Tuple.Create(response, json.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync()));
    }

    internal async Task<Dictionary<string, object>> Connect()
    {
        // The request stays pending while the program asks for confirmation; Answer presses the
        // confirm keys, and the returned token is then kept for later requests.
        var pending = Send("POST", "/session", new { });
        JobTests.Answer(JobTests.Confirm);
        var answer = (await pending).Item2;
        Session = (string)answer["sessionToken"];
        return answer;
    }

    void Stop()
    {
        // Kills only a process still running, and waits so it has exited before the next launch.
        if (program != null && !program.HasExited) { program.Kill(); program.WaitForExit(); }
    }

    public void Dispose()
    {
        Stop();
        Directory.Delete(store, true);
    }
}

public class JobTests : IClassFixture<Signer>
{
    /// <summary>
    /// Key sequences in xdotool key syntax, sent to dialogs by Answer.
    /// </summary>
    internal const string Confirm = "shift+Tab space", Cancel = "Escape";
    static readonly byte[] pdf = RulesTests.Pdf();
    readonly Signer signer;
    public JobTests(Signer signer) { this.signer = signer; }

    internal static string Run(string file, string args, string folder = null, string store = null)
    {
        var info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder ?? Signer.Folder, StandardOutputEncoding = Encoding.UTF8 };
        if (store != null) info.EnvironmentVariables["XDG_CONFIG_HOME"] = store;
        using (var p = Process.Start(info))
        {
            // Stderr is read asynchronously while stdout is read to the end, so neither pipe can
            // fill and block the child; the error text is used only in the exception for a nonzero
            // exit code.
            var error = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new Exception(file + " " + args + ": " + p.ExitCode + " " + error.Result);
            return output.Trim();
        }
    }

    // Waits for the program's dialog (an ASCII pattern: see mono-notes), presses keys in it, and gives its title.
    // The default is the confirmation box; a closed batch form stays mapped until the next dialog, so patterns tell them apart.
    internal static string Answer(string keys, string name = "^K.*Vi.*n tr")
    {
        // timeout stops the search after 30 s with a nonzero code, which Run turns into an
        // exception; otherwise getwindowname prints the matched title before the keys are sent.
        return Run("timeout", "30 xdotool search --sync --onlyvisible --name \"" + name + "\" getwindowname key " + keys);
    }

    static void AssertError(Answer answer, string error)
    {
        Assert.Equal(400, (int)answer.Item1.StatusCode);
        Assert.Equal(error, answer.Item2["error"]);
    }

    static void AssertSigned(Answer answer, bool pkcs11)
    {
        Assert.Equal(200, (int)answer.Item1.StatusCode);
        // The signature is detached over PdfSigningRange.Content of the same PDF, that is, the
        // bytes outside its hole; CheckSignature(true) checks the signature value but not the
        // certificate chain.
        var signed = new SignedCms(new ContentInfo(PdfSigningRange.Content(pdf)), true);
        signed.Decode(Convert.FromBase64String((string)answer.Item2["signature"]));
        signed.CheckSignature(true);
        Assert.Equal(pkcs11, answer.Item2["pkcs11"]);
        // signingTime must fall within the last minute, compared in UTC.
        Assert.InRange(DateTime.Parse((string)answer.Item2["signingTime"]).ToUniversalTime(), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
    }

    // Signs a document, answering the confirmation with keys, or expecting none when keys is null.
    async Task<Answer> Sign(string name, string keys, byte[] document = null)
    {
        // Sent before any key press, because the reply waits on the confirmation dialog.
        var pending = signer.Send("POST", "/sign", new { certificateId = signer.Cert.Thumbprint, filename = name, pdf = Convert.ToBase64String(document ?? pdf) });
        if (keys != null) Answer(keys);
        return await pending;
    }

    async Task<string> Batch(string dialog, params string[] names)
    {
        string hash;
        // Uppercase hex SHA-256 without dashes; every name gets the same hash because each
        // document is the shared PDF.
        using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(pdf)).Replace("-", "");
        var pending = signer.Send("POST", "/batch", new { certificateId = signer.Cert.Thumbprint, documents = names.Select(name => new { name, sha256 = hash }).ToArray() });
        string title = Answer(Confirm, dialog);
        // The reported count must equal the number of documents sent.
        Assert.Equal(names.Length, (await pending).Item2["count"]);
        return title;
    }

    [Fact]
    public async Task StartListensAndASecondStartShowsThePortMessage()
    {
        signer.Start();
        // A second instance with no store override; the test expects it to show a box titled
        // exactly OK, exit within 10 s, and leave the first instance still answering.
        using (var second = Signer.Launch(null, null))
        {
            Answer("Return", "^OK$");
            Assert.True(second.WaitForExit(10000));
        }
        Assert.Equal(200, (int)(await signer.Send("OPTIONS", "/session")).Item1.StatusCode);
    }

    [Fact]
    public async Task GateAnswersPreflightAndRefusesForeignOriginsAndBadRequests()
    {
        signer.Start();
        var preflight = (await signer.Send("OPTIONS", "/session")).Item1;
        Assert.Equal(200, (int)preflight.StatusCode);
        Assert.Equal("http://127.0.0.1:4173", preflight.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal("POST", preflight.Headers.GetValues("Access-Control-Allow-Methods").Single());
        // A foreign Origin is refused with 403 with no dialog shown, so no key press is needed.
        Assert.Equal(403, (int)(await signer.Send("POST", "/session", new { }, "https://other.example")).Item1.StatusCode);
        AssertError(await signer.Send("GET", "/session"), "Yêu cầu không hợp lệ.");
    }

    [Fact]
    public async Task SessionIsGivenOnlyWhenConfirmed()
    {
        signer.Start();
        var pending = signer.Send("POST", "/session", new { });
        Answer(Cancel);
        AssertError(await pending, "Bạn đã hủy kết nối.");
        var session = await signer.Connect();
        // The confirmed session carries a 44-character token and the program version.
        Assert.Equal(44, ((string)session["sessionToken"]).Length);
        Assert.Equal("1.0.8", session["version"]);
        // Dropping the token on the client side shows that calls without it are refused with the
        // expired-session error.
        signer.Session = null;
        AssertError(await signer.Send("POST", "/certificates", new { }), "Phiên kết nối đã hết hạn. Hãy kết nối lại.");
    }

    [Fact]
    public async Task CertificatesListTheSigner()
    {
        signer.Start();
        await signer.Connect();
        var list = (ArrayList)(await signer.Send("POST", "/certificates", new { })).Item2["certificates"];
        // Single fails if the signer's thumbprint is missing from the list or appears twice.
        var found = list.Cast<Dictionary<string, object>>().Single(c => (string)c["thumbprint"] == signer.Cert.Thumbprint);
        Assert.Equal("Thu Nghiem Root CA", found["issuer"]);
        Assert.Equal("Tran Thi B", found["subject"]);
        Assert.Equal("2070-01-01", found["expires"]);
        Assert.Equal("windows-certificate-store", found["storage"]);
    }

    [Fact]
    public async Task BatchIsConfirmedOnceForEachDocumentOnce()
    {
        signer.Start();
        await signer.Connect();
        // 17 names, tai-lieu-1.pdf to tai-lieu-17.pdf, all sharing the same hash.
        var names = Enumerable.Range(1, 17).Select(i => "tai-lieu-" + i + ".pdf").ToArray();
        Assert.Equal("Ký Việt — xác nhận lô tài liệu", await Batch("^K.*Vi.*n l", names));
        // Batched names sign with no dialog, but names[0] a second time needs confirmation, so
        // each batch entry is good for one signature.
        AssertSigned(await Sign(names[0], null), false);
        AssertSigned(await Sign(names[1], null), false);
        AssertSigned(await Sign(names[0], Confirm), false);
        // An empty documents array is refused with the 1–30 range error.
        AssertError(await signer.Send("POST", "/batch", new { certificateId = signer.Cert.Thumbprint, documents = new object[0] }), "Lô phải có 1–30 tài liệu.");
    }

    [Fact]
    public async Task EndBatchMakesTheNextSignatureAskAgain()
    {
        signer.Start();
        await signer.Connect();
        // A one-document batch is matched with the confirmation-box pattern, not the batch-form
        // one.
        await Batch("^K.*Vi.*n tr", "a.pdf");
        Assert.Equal(true, (await signer.Send("POST", "/end-batch", new { })).Item2["ok"]);
        // Once end-batch succeeds, signing a.pdf asks for confirmation again.
        AssertSigned(await Sign("a.pdf", Confirm), false);
    }

    [Fact]
    public async Task SignThroughTheStore()
    {
        signer.Start();
        await signer.Connect();
        AssertSigned(await Sign("hop-dong.pdf", Confirm), false);
        AssertError(await Sign("hop-dong.pdf", Cancel), "Bạn đã hủy ký.");
        // 200 zero bytes are refused as an invalid PDF before any dialog, hence null keys.
        AssertError(await Sign("hop-dong.pdf", null, new byte[200]), "PDF không hợp lệ.");
    }

    [Fact]
    public async Task SignThroughTheCa2Token()
    {
        // signer.key is passed as CA2_TOKEN_KEY, and the result must report pkcs11 as true.
        signer.Start("signer.key");
        await signer.Connect();
        AssertSigned(await Sign("hop-dong.pdf", Confirm), true);
    }

    [Fact]
    public async Task SigningErrorShowsItsDetail()
    {
        // other.key makes the CA2 step fail; the error names the step and ends with the
        // verification failure.
        signer.Start("other.key");
        await signer.Connect();
        var answer = await Sign("hop-dong.pdf", Confirm);
        Assert.Equal(400, (int)answer.Item1.StatusCode);
        Assert.StartsWith("Bước ký CA2 qua CAPI: ", (string)answer.Item2["error"]);
        Assert.EndsWith("CA2 signature verification failed.", (string)answer.Item2["error"]);
        // After the 400 reply the program also shows a detail dialog, which is closed with Return
        // and checked by title.
        Assert.Equal("Ký Việt — chi tiết lỗi ký", Answer("Return", "^K.*Vi.*chi ti"));
    }
}
