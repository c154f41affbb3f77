/*
 * Describes the JSON shape of a firmware bundle embedded as a manifest resource: a version, an
 * optional build string, and a list of files, each carrying iv, mac and data strings. Current
 * parses the resource lazily, and it is null when the resource is absent or fails to parse.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PiHeadTracker.Core;

/// One encrypted firmware file in the bundle.
public sealed class FirmwareFile
{
    [JsonPropertyName("iv")] public string Iv { get; init; } = "";
    [JsonPropertyName("mac")] public string Mac { get; init; } = "";
    [JsonPropertyName("data")] public string Data { get; init; } = "";
}

/// The sealed firmware bundle embedded in the app.
public sealed class FirmwareBundle
{
    [JsonPropertyName("version")] public int Version { get; init; }

    [JsonPropertyName("built")] public string? Built { get; init; }

    [JsonPropertyName("files")] public List<FirmwareFile> Files { get; init; } = new();

    /// The embedded sealed bundle, parsed once.
    public static FirmwareBundle? Current => Embedded.Value;

    /// <summary>
    /// Exceptions are swallowed here, so a broken resource yields a cached null on every access
    /// rather than repeated parse attempts or errors.
    /// </summary>
    private static readonly Lazy<FirmwareBundle?> Embedded = new(() =>
    {
        try
        {
            using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Firmware.SealedResource");
            return stream is null ? null : JsonSerializer.Deserialize<FirmwareBundle>(stream);
        }
        catch { return null; }
    });
}
