/*
 * Tests signature checks, manifest parsing, version comparison and the update download.
 * ForeignSign signs with a freshly generated P-256 key, giving well-formed signatures that
 * SignatureVerifier must still refuse. Download serves a single response from a local HttpListener
 * on a free port, runs DownloadUpdateAsync against it, and returns the saved path or the file
 * name, any exception and the recorded progress.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using App.Security;
using Localization;
using PiHeadTracker.Core;
using Xunit;

namespace PiHeadTracker.Tests;

public class UpdateCheckerTests
{
    /// <summary>
    /// A manifest body built from the format and host texts, a version and the Hex64 hash; Hex64 is
    /// a const, so using it before its declaration is fine.
    /// </summary>
    private static readonly string Inner = JsonSerializer.Serialize(new { format = StringTable.Text539(), version = "9.0.0", url = StringTable.Text540() + "/a.exe", sha256 = Hex64 });
    private const string Hex64 = "00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff";

    private static string ForeignSign(string message)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var data = Encoding.UTF8.GetBytes(message);
        var sig = key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        // Checks that the signature is valid for its own key, so a refusal later can only come
        // from the key being a different one.
        Assert.True(key.VerifyData(data, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        return Convert.ToBase64String(sig);
    }

    [Fact]
    public void PublicKey_Loads()
    {
        // Only checks that the embedded value parses completely as SubjectPublicKeyInfo, with no
        // bytes left over.
        var bytes = Convert.FromBase64String(EncodedConstants.EncodedValue);
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(bytes, out int read);
        Assert.Equal(bytes.Length, read);
    }

    [Fact]
    public void Verify_RefusesForeignOrMalformedSignatures()
    {
        Assert.False(SignatureVerifier.VerifySignature("msg", ForeignSign("msg")));
        Assert.False(SignatureVerifier.VerifySignature("msg", "not base64!"));
        // The tagged form is checked on "PHT1|" plus the tag, and even an empty tag is refused
        // when the key is a different one.
        Assert.False(SignatureVerifier.VerifyTagged("tag", ForeignSign("PHT1|tag")));
        Assert.False(SignatureVerifier.VerifyTagged("", ForeignSign("PHT1|")));
    }

    [Fact]
    public void ParseManifest_UnsignedOrForeignSigned_ReturnsNull()
    {
        // A manifest with no signature field, or with one from a different key, both give null.
        Assert.Null(UpdateChecker.ParseManifest(JsonSerializer.Serialize(new { signed = Inner })));
        Assert.Null(UpdateChecker.ParseManifest(JsonSerializer.Serialize(new { signed = Inner, signature2 = ForeignSign(Inner) })));
    }

    [Theory]
    [InlineData("1.2.10", "1.2.9", true)]
    [InlineData("1.2.9", "1.2.10", false)]
    [InlineData("x", "1.0", false)]
    [InlineData("2.0", "x", false)]
    public void IsNewerVersion_ComparesNumerically(string candidate, string current, bool expected)
    {
        Assert.Equal(expected, UpdateChecker.IsNewerVersion(candidate, current));
    }

    private sealed class Recorder : IProgress<double>
    {
        public readonly List<double> Values = new();
        /// <summary>
        /// The lock is there because progress can be reported from another thread.
        /// </summary>
        public void Report(double value) { lock (Values) Values.Add(value); }
    }

    private static async Task<(string Path, Exception? Error, Recorder Progress)> Download(byte[] body, string sha256)
    {
        // Binds to port 0 to get a free port, then releases it so HttpListener can take it;
        // another process could take it in between.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var serve = Task.Run(async () =>
        {
            // Exactly one request is served, so the download must finish in a single GET.
            var ctx = await http.GetContextAsync();
            ctx.Response.ContentLength64 = body.Length;
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        });
        string name = $"unit-{Guid.NewGuid():N}.bin";
        var info = new UpdateInfo { Url = $"http://127.0.0.1:{port}/{name}", Sha256 = sha256, Size = body.Length };
        var progress = new Recorder();
        string path = "";
        Exception? error = null;
        try { path = await UpdateChecker.DownloadUpdateAsync(info, progress); }
        catch (Exception ex) { error = ex; }
        await serve;
        // On failure the path stays empty, so the file name is returned instead to let the caller
        // check that nothing is left on disk.
        return (path == "" ? name : path, error, progress);
    }

    [Fact]
    public async Task DownloadUpdate_MatchingHash_ReturnsFileAndReportsProgress()
    {
        byte[] body = Encoding.ASCII.GetBytes("installer bytes");
        var (path, error, progress) = await Download(body, Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant());
        try
        {
            Assert.Null(error);
            Assert.Equal(body, File.ReadAllBytes(path));
            // The last progress report must be exactly 1.0 once the download is done.
            Assert.Equal(1.0, progress.Values[^1]);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task DownloadUpdate_WrongHash_DeletesFileAndThrows()
    {
        var (name, error, _) = await Download(Encoding.ASCII.GetBytes("tampered"), Hex64);
        // A hash mismatch shows up as InvalidDataException, and the downloaded file must already
        // be gone from the Text562 temp folder.
        Assert.IsType<InvalidDataException>(error);
        var folder = Path.Combine(Path.GetTempPath(), StringTable.Text562());
        Assert.False(File.Exists(Path.Combine(folder, name)));
    }
}
