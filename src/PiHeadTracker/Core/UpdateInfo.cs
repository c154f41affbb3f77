using System.Text.Json.Serialization;
using App.Security;
using Localization;

namespace PiHeadTracker.Core;

/// <summary>
/// Release manifest entry describing a downloadable update.
/// </summary>
public sealed class UpdateInfo
{
    [JsonPropertyName("released")]
    public string Released { get; init; }

    [JsonPropertyName("size")]
    public long Size { get; init; }

    /// <summary>
    /// The notes shown to the user: the English copy when the localizer asks for it and one exists,
    /// otherwise <see cref="Notes"/>.
    /// </summary>
    [JsonIgnore]
    public string[] LocalNotes => !Localizer.IsDefaultLanguage && NotesEn.Length != 0 ? NotesEn : Notes;

    [JsonPropertyName("format")]
    public string Format { get; init; }

    [JsonPropertyName("signed")]
    public string Signed { get; init; }

    [JsonPropertyName("signature2")]
    public string Signature2 { get; init; }

    [JsonPropertyName("version")]
    public string Version { get; init; } = StringTable.Text94();

    [JsonPropertyName("url")]
    public string Url { get; init; } = StringTable.Text94();

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = StringTable.Text94();

    /// <summary>
    /// Empty arrays by default, so a manifest that omits either notes list never produces null
    /// here.
    /// </summary>
    [JsonPropertyName("notes")]
    public string[] Notes { get; init; } = [];

    [JsonPropertyName("notesEn")]
    public string[] NotesEn { get; init; } = [];

    [JsonPropertyName("signature")]
    public string Signature { get; init; } = StringTable.Text94();
}
