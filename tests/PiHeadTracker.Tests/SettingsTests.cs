/*
 * Tests AppSettings load and save in a private temporary config folder. The static constructor
 * creates the root and points XDG_CONFIG_HOME at it before any test runs, and the instance
 * constructor, which xUnit runs for each test, deletes the PiHeadTracker folder so each test
 * starts without a settings file. The cases cover a first start, a round trip, recovery from a
 * corrupt file, and repairs made while loading.
 */
using PiHeadTracker.Core;
using Xunit;

namespace PiHeadTracker.Tests;

public class SettingsTests
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "unit-settings-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// This is the path where Load and Save are expected to find the file under the redirected
    /// config root.
    /// </summary>
    private static readonly string FilePath = Path.Combine(Root, "PiHeadTracker", "settings.json");

    // Root must always exist: on Unix GetFolderPath returns "" for a missing folder.
    static SettingsTests()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
    }

    public SettingsTests()
    {
        var dir = Path.GetDirectoryName(FilePath)!;
        // Deleting the whole folder also removes any .bak and .broken copies an earlier test left
        // behind.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    private static void WriteFile(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, json);
    }

    [Fact]
    public void Load_FreshStart_ActivatesDefaultProfile()
    {
        var s = AppSettings.Load();
        Assert.Single(s.Profiles);
        Assert.Equal(Profile.DefaultName, s.ActiveProfile);
        Assert.True(s.CurrentProfile.IsDefault);
    }

    [Fact]
    public void SaveThenLoad_KeepsValuesWithoutDuplicatingDefault()
    {
        var s = AppSettings.Load();
        s.YawGain = 2.5;
        s.YawCurve = [new(0, 0), new(10, 20)];
        s.AutoCenter = 2;
        s.Profiles.Add(new Profile { Name = "P2", GameId = 7 });
        s.ActiveProfile = "P2";
        s.Save();

        var r = AppSettings.Load();
        Assert.Equal(2.5, r.YawGain);
        Assert.Equal(s.YawCurve, r.YawCurve);
        Assert.Equal(2, r.AutoCenter);
        // The default profile is kept once and not added a second time on load.
        Assert.Equal([Profile.DefaultName, "P2"], r.Profiles.Select(p => p.Name));
        Assert.Equal(7, r.CurrentProfile.GameId);
    }

    [Fact]
    public void Load_CorruptFile_UsesBackupAndKeepsBrokenCopy()
    {
        var s = AppSettings.Load();
        s.YawGain = 3;
        s.Save();
        s.YawGain = 4;
        s.Save(); // replaces the file, the previous one becomes .bak
        // The bad text replaces the file written by the second Save, leaving the .bak copy from
        // the first Save untouched.
        File.WriteAllText(FilePath, "{ not json");

        var r = AppSettings.Load();
        // The value 3 comes from the backup; the bad text is moved aside as .broken and not thrown
        // away.
        Assert.Equal(3, r.YawGain);
        Assert.Equal("{ not json", File.ReadAllText(FilePath + ".broken"));
    }

    [Fact]
    public void Load_ClampsAutoCenterAndFixesMissingActiveProfile()
    {
        WriteFile("{\"AutoCenter\":7,\"ActiveProfile\":\"Gone\"}");
        var s = AppSettings.Load();
        // An AutoCenter of 7 is clamped to 3, and an unknown active profile falls back to the
        // default one.
        Assert.Equal(3, s.AutoCenter);
        Assert.True(s.CurrentProfile.IsDefault);
    }
}
