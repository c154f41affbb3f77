using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Security;

namespace PiHeadTracker.Core;

/// Persistent user settings, stored per user under %AppData%.
public sealed class AppSettings
{
    // ----- Mount/axis -----
    public string ForwardAxis { get; set; } = "-Z";

    /// Body-frame unit vector pointing at the head's forward (nose), set by the setup assistant.
    public float[]? ForwardVector { get; set; }

    public bool InvertYaw { get; set; }
    public bool InvertPitch { get; set; }
    public bool InvertRoll { get; set; }

    /// Per-axis multipliers.
    public double YawGain { get; set; } = 1.0;
    public double PitchGain { get; set; } = 1.0;
    public double RollGain { get; set; } = 1.0;

    /// Overall smoothing.
    public double Smoothing { get; set; } = 0.5;

    // ----- Response curves (per-axis, per-profile) -----
    public CurvePoint[]? YawCurve { get; set; }
    public CurvePoint[]? PitchCurve { get; set; }
    public CurvePoint[]? RollCurve { get; set; }

    /// Ensures at least the current values exist as the "Default" profile and
    /// that ActiveProfile refers to something that exists.
    public void EnsureProfiles()
    {
        // If no profile is flagged as default, the current values are captured into a new one and
        // put first in the list.
        if (!Profiles.Any(p => p.IsDefault))
        {
            var def = new Profile();
            def.CaptureFrom(this);
            Profiles.Insert(0, def);
        }
        if (!Profiles.Any(p => p.Name == ActiveProfile))
            ActiveProfile = Profile.DefaultName;
    }

    [JsonIgnore]
    public Profile CurrentProfile => Profiles.First(p => p.Name == ActiveProfile);

    public bool NeckModel { get; set; } = false;

    public bool NeckModelInvert { get; set; } = false;

    /// Whether the minimize-to-tray hint has been shown.
    public bool TrayHintShown { get; set; } = false;

    // ----- General -----
    /// Minimize to tray instead of exiting when the window is closed.
    public bool CloseToTray { get; set; } = true;

    /// Check for new releases on startup.
    public bool CheckUpdates { get; set; } = true;

    /// Version the user was last shown the changelog for.
    public string LastVersion { get; set; } = "";

    // ----- View -----
    public string ViewMode { get; set; } = "3d";

    /// Display language.
    public string Language { get; set; } = "";

    /// Auto-Center mode, 0..3.
    public int AutoCenter { get; set; } = 1;

    /// Key bindings.
    public string RecenterHotkey { get; set; } = "Ctrl+Shift+Home";
    public string PauseHotkey { get; set; } = "Ctrl+Shift+End";
    public string RecenterJoyButton { get; set; } = "";
    public string PauseJoyButton { get; set; } = "";

    /// Sound on recenter / pause.
    public bool SoundFeedback { get; set; } = true;

    public bool CenterOnGameStart { get; set; } = true;

    /// Gate for switching profiles automatically.
    public bool AutoSwitchProfiles { get; set; } = true;

    /// Named settings configurations — snapshots of the tuning/filter values,
    /// selectable in the profile dropdown. The "Default" profile always exists.
    public List<Profile> Profiles { get; set; } = new();
    public string ActiveProfile { get; set; } = Profile.DefaultName;

    // ----- Setup -----
    public bool SetupCompleted { get; set; } = false;

    /// Whether the setup assistant has already been offered once (don't nag).
    public bool WizardPrompted { get; set; } = false;

    /// <summary>
    /// Makes concurrent Save calls take turns, so two writers never share the .tmp file.
    /// </summary>
    private readonly object _saveLock = new();

    // ---------- File I/O ----------

    private static string FilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PiHeadTracker",
            "settings.json");

    public static AppSettings Load()
    {
        var path = FilePath;
        var s = new AppSettings();
        string? json = null;

        // Fall back to the backup when the main file is missing.
        try
        {
            // The main file wins. The .bak file is read only when the main file is missing.
            if (File.Exists(path))
                json = File.ReadAllText(path);
            else if (File.Exists(path + ".bak"))
                json = File.ReadAllText(path + ".bak");
            if (json != null)
                s = JsonSerializer.Deserialize<AppSettings>(json) ?? new();
        }
        catch (Exception ex)
        {
            // On a read or parse failure, the bad file is copied aside first. The backup is tried
            // next, and if it also fails, defaults are used.
            ErrorLog.LogException("Settings could not be read", ex);
            // Preserve the corrupt file so the user can recover it.
            try { File.Copy(path, path + ".broken", overwrite: true); } catch { }
            // Then salvage what we can from the previous good backup
            try { s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path + ".bak")) ?? new(); }
            catch { s = new AppSettings(); }
        }
        // Runs on every path, including fresh defaults. For example, an AutoCenter of 7 becomes 3.
        s.EnsureProfiles();
        s.AutoCenter = Math.Clamp(s.AutoCenter, 0, 3);
        return s;
    }

    public void Save()
    {
        lock (_saveLock)
        {
            try
            {
                var dir = Path.GetDirectoryName(FilePath)!;
                Directory.CreateDirectory(dir);

                var tmp = FilePath + ".tmp";
                // The complete JSON goes to .tmp first, so FilePath is never left half written.
                File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOptions));

                // Keep the previous configuration as a backup, then swap in the new
                // one — the rename itself is atomic, so a crash can't truncate it.
                if (File.Exists(FilePath))
                    File.Replace(tmp, FilePath, FilePath + ".bak", ignoreMetadataErrors: true);
                else
                    File.Move(tmp, FilePath);
            }
            catch (Exception ex) { ErrorLog.LogException("Settings could not be saved", ex); }
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
