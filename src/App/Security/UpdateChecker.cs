/*
 * Checks a server for a newer signed release and downloads its installer. CheckForUpdateAsync
 * fetches the manifest, ParseManifest verifies its signature and payload, and IsNewerVersion
 * compares versions. DownloadUpdateAsync then streams the file into a temp folder and checks its
 * SHA-256 before OpenUrl launches it.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using PiHeadTracker.Core;

namespace App.Security;

/// <summary>
/// Otomatik güncelleme istemcisi (Core).
/// İmzalı sürüm listesini okur.
/// </summary>
public static class UpdateChecker
{
    private const string ManifestUrl = "https://updates.example/surum.json";
    private const string DownloadBaseUrl = "https://download.updates.example/";
    private const string ManifestFormat = "PHTUPD2";
    /// <summary>
    /// One client is shared for the class lifetime, so every request reuses it and its User-Agent
    /// header.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        HttpClient client = new()
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(Localization.StringTable.Text538() + VersionInfo.GetVersionString());
        return client;
    }

    /// <summary>
    /// Sunucuda mevcut sürümden YENİ sürüm varsa döndürür; yoksa / ağ hatasıysa null.
    /// </summary>
    public static async Task<UpdateInfo?> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var json = await Http.GetStringAsync(Localization.StringTable.Text561(), cancellationToken);
            var info = ParseManifest(json);
            return info is not null && IsNewerVersion(info.Version, VersionInfo.GetVersionString()) ? info : null;
        }
        catch
        {
            // Any failure, including network errors, malformed JSON or cancellation, is reported
            // as no update rather than thrown.
            return null;
        }
    }

    /// <summary>Signed gövdeyi + imzayı doğrular; geçersizse null (sahte/tahrif edilmiş sürüm reddedilir).</summary>
    public static UpdateInfo? ParseManifest(string json)
    {
        var envelope = JsonSerializer.Deserialize<UpdateInfo>(json);
        // The signature is checked over the raw Signed string, and only that string is reparsed
        // below, so outer fields other than Signed and Signature2 are ignored.
        if (envelope?.Signed is null || !SignatureVerifier.VerifySignature(envelope.Signed, envelope.Signature2))
        {
            return null;
        }

        var info = JsonSerializer.Deserialize<UpdateInfo>(envelope.Signed);
        // Rejects payloads whose format tag differs, whose URL lacks the expected prefix, or whose
        // hash is not exactly 64 hex characters, the length of a SHA-256 digest in hex.
        if (info is null || info.Format != Localization.StringTable.Text539() || !info.Url.StartsWith(Localization.StringTable.Text540(), StringComparison.Ordinal)
            || info.Sha256.Length != 64 || !info.Sha256.All(Uri.IsHexDigit))
        {
            return null;
        }
        return info;
    }

    public static bool IsNewerVersion(string candidate, string current)
    {
        // Compares numerically per component, so "1.2.10" beats "1.2.9"; if either string fails to
        // parse, the result is false.
        return Version.TryParse(candidate, out var candidateVersion) && Version.TryParse(current, out var currentVersion) && candidateVersion > currentVersion;
    }

    /// <summary>
    /// İndir + SHA256 doğrula. Dönen yol: indirilen installer.
    /// Doğrulama başarısızsa dosya silinir ve exception fırlatılır.
    /// </summary>
    public static async Task<string> DownloadUpdateAsync(UpdateInfo info, IProgress<double> progress, CancellationToken cancellationToken = default)
    {
        var folder = Path.Combine(Path.GetTempPath(), Localization.StringTable.Text562());
        Directory.CreateDirectory(folder);
        var filePath = Path.Combine(folder, Path.GetFileName(new Uri(info.Url).LocalPath));

        using (var response = await Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            // Falls back to the manifest size when the server sends no Content-Length; progress is
            // skipped while the total is zero.
            var totalBytes = response.Content.Headers.ContentLength ?? info.Size;
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var target = File.Create(filePath);
            var buffer = new byte[81920];
            int read;
            long written = 0;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                written += read;
                if (totalBytes > 0)
                {
                    // Reports a fraction, not a percentage: 40960 of 81920 bytes gives 0.5.
                    progress.Report((double)written / totalBytes);
                }
            }
        }

        // The download's using block has closed the target file by now, so hashing reads the
        // complete file.
        string actualHash;
        await using (var stream = File.OpenRead(filePath))
        {
            var hash = await SHA256.HashDataAsync(stream, cancellationToken);
            actualHash = Convert.ToHexString(hash).ToLowerInvariant();
        }
        if (actualHash != info.Sha256.ToLowerInvariant())
        {
            File.Delete(filePath);
            throw new System.IO.InvalidDataException(Format.C(Localization.StringTable.Text563()));
        }
        return filePath;
    }

    /// <summary>Doğrulanmış installer'ı başlatır.</summary>
    public static void OpenUrl(string path)
    {
        // Shell execution lets the OS open the path with its associated handler, passing the fixed
        // argument string.
        Process.Start(new ProcessStartInfo(path, Localization.StringTable.Text541()) { UseShellExecute = true });
    }
}
