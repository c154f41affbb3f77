/*
 * Builds TrackerStatus values and runs ReportBuilder.BuildChecklist and BuildReportText on them.
 * Disconnected and Connected give fixed status fields with a few overrides, and Check supplies a
 * completed setup and an empty conflict list unless a test passes its own. The assertions pin down
 * which rows appear in each state and in what order, the level bands for sample rate, bias and
 * reconnects, and the action each warning offers.
 */
using System.Numerics;
using App.Security;
using Localization;
using PiHeadTracker.Core;
using Xunit;

namespace PiHeadTracker.Tests;

// The checklist and report as the support window builds them. Texts are placeholders, so rows are
// found by their resolved title and checked by level and action.
public class ReportBuilderTests
{
    /// <summary>
    /// Titles are resolved once and compared with Title(), so every row lookup uses the same
    /// resolved text the builder shows.
    /// </summary>
    private static readonly string Connection = Format.Resolve(StringTable.Text357());
    private static readonly string Rate = Format.Resolve(StringTable.Text364());
    private static readonly string Verified = Format.Resolve(StringTable.Text368());
    private static readonly string Firmware = Format.Resolve(StringTable.Text371());
    private static readonly string Calibrating = Format.Resolve(StringTable.Text376());
    private static readonly string Bias = Format.Resolve(StringTable.Text383());
    private static readonly string Setup = Format.Resolve(StringTable.Text388());
    private static readonly string Paused = Format.Resolve(StringTable.Text393());
    private static readonly string Output = Format.Resolve(StringTable.Text396());
    private static readonly string Conflicts = Format.Resolve(StringTable.Text400());
    private static readonly string LastError = Format.Resolve(StringTable.Text402());

    /// <summary>
    /// Searching on "COM3" with zero rate and firmware, Learning mode, no uptime and every flag
    /// false; only the scan result varies.
    /// </summary>
    private static TrackerStatus Disconnected(ScanResult scan) =>
        new(ConnectionState.Searching, scan, "COM3", 0, 0, 0, Vector3.Zero, CenterReference.Mode.Learning, 0, TimeSpan.Zero, false, false, false);

    /// <summary>
    /// The defaults describe a healthy device: 200 a second, firmware 3, zero bias, Steady mode,
    /// five minutes connected, verified and not paused.
    /// </summary>
    private static TrackerStatus Connected(double fps = 200, int firmware = 3, float bias = 0, int reconnects = 0,
        bool paused = false, bool verified = true, bool calibrating = false) =>
        new(ConnectionState.Connected, ScanResult.NotScanned, null, fps, firmware, 0, new Vector3(bias, 0, 0),
            CenterReference.Mode.Steady, reconnects, TimeSpan.FromMinutes(5), paused, verified, calibrating);

    /// <summary>
    /// A completed setup is the default, so the setup row counts as good unless a test passes its
    /// own settings.
    /// </summary>
    private static List<ReportLine> Check(TrackerStatus status, AppSettings? settings = null, List<string>? conflicts = null) =>
        ReportBuilder.BuildChecklist(status, settings ?? new AppSettings { SetupCompleted = true }, null, conflicts ?? new List<string>());

    /// <summary>
    /// Fails unless exactly one row has the title, so duplicate rows are caught as well.
    /// </summary>
    private static ReportLine Row(List<ReportLine> rows, string title) => Assert.Single(rows, r => r.Title() == title);

    [Fact]
    public void DisconnectedTrackerGivesOnlyTheConnectionRowPerScanResult()
    {
        // Port busy, no response and no port map to Dynamic; a scan that never ran maps to Custom.
        foreach (var (scan, level) in new[] { (ScanResult.PortBusy, CurveType.Dynamic), (ScanResult.NoResponse, CurveType.Dynamic),
            (ScanResult.NoPicoPort, CurveType.Dynamic), (ScanResult.NotScanned, CurveType.Custom) })
        {
            var rows = Check(Disconnected(scan));
            Assert.Equal(level, Row(rows, Connection).Level());
            // Connection, setup, output and last error: no sensor rows while disconnected.
            Assert.Equal(new[] { Connection, Setup, Output, LastError }, rows.Select(r => r.Title()));
        }
    }

    [Fact]
    public void HealthyConnectedTrackerIsAllGoodExceptTheMissingOutput()
    {
        var rows = Check(Connected());
        // The verified, calibrating, paused and conflict rows appear only when something is wrong,
        // so a healthy status lists seven rows.
        Assert.Equal(new[] { Connection, Rate, Firmware, Bias, Setup, Output, LastError }, rows.Select(r => r.Title()));
        Assert.All(rows.Take(5), r => Assert.Equal(CurveType.Default, r.Level()));
        Assert.All(rows, r => Assert.Null(r.ActionText()));
        // No output is set in these settings, so that row is Dynamic even on a healthy device.
        Assert.Equal(CurveType.Dynamic, Row(rows, Output).Level());
        Assert.Equal(CurveType.Custom, Row(rows, LastError).Level());
    }

    [Fact]
    public void SampleRateBands()
    {
        // 120 is Default and 60 is Fixed, so 60 belongs to the warning band; anything below, such
        // as 59.9, is Dynamic.
        Assert.Equal(CurveType.Default, Row(Check(Connected(fps: 120)), Rate).Level());
        Assert.Equal(CurveType.Fixed, Row(Check(Connected(fps: 60)), Rate).Level());
        Assert.Equal(CurveType.Dynamic, Row(Check(Connected(fps: 59.9)), Rate).Level());
    }

    [Fact]
    public void DeviceRowsFlagUnverifiedOldFirmwareAndCalibration()
    {
        Assert.Equal(CurveType.Dynamic, Row(Check(Connected(verified: false)), Verified).Level());
        Assert.Equal(CurveType.Fixed, Row(Check(Connected(firmware: 1)), Firmware).Level());
        Assert.Equal(CurveType.Dynamic, Row(Check(Connected(calibrating: true)), Calibrating).Level());
    }

    [Fact]
    public void GyroBiasBandsOfferTheRecalibrationAction()
    {
        // The bias is set only on X: 0.9 is Default, 1.0 already warns, and 2.5 is Dynamic; both
        // warning levels offer action Two.
        Assert.Equal(CurveType.Default, Row(Check(Connected(bias: 0.9f)), Bias).Level());
        var warn = Row(Check(Connected(bias: 1f)), Bias);
        Assert.Equal((CurveType.Fixed, StatusCode.Two), (warn.Level(), warn.Action()));
        Assert.NotNull(warn.ActionText());
        var error = Row(Check(Connected(bias: 2.5f)), Bias);
        Assert.Equal((CurveType.Dynamic, StatusCode.Two), (error.Level(), error.Action()));
    }

    [Fact]
    public void PausedAndFrequentReconnectsAreWarnings()
    {
        var paused = Row(Check(Connected(paused: true)), Paused);
        Assert.Equal((CurveType.Fixed, StatusCode.Four), (paused.Level(), paused.Action()));
        Assert.Equal(CurveType.Default, Row(Check(Connected(reconnects: 2)), Connection).Level());
        // Two reconnects still count as good, three turn the connection row into a warning.
        Assert.Equal(CurveType.Fixed, Row(Check(Connected(reconnects: 3)), Connection).Level());
    }

    [Fact]
    public void IncompleteSetupOffersTheWizard()
    {
        // Plain AppSettings has setup incomplete; with no forward vector the row is Custom, and
        // with one it is Fixed, and both offer action ThreeAlt.
        var axisOnly = Row(Check(Connected(), new AppSettings()), Setup);
        Assert.Equal((CurveType.Custom, StatusCode.ThreeAlt), (axisOnly.Level(), axisOnly.Action()));
        var withVector = Row(Check(Connected(), new AppSettings { ForwardVector = new[] { 0f, 0f, 1f } }), Setup);
        Assert.Equal((CurveType.Fixed, StatusCode.ThreeAlt), (withVector.Level(), withVector.Action()));
        Assert.NotNull(withVector.ActionText());
    }

    [Fact]
    public void ConflictsRowOnlyWhenAppsAreRunning()
    {
        Assert.DoesNotContain(Check(Connected()), r => r.Title() == Conflicts);
        Assert.Equal(CurveType.Fixed, Row(Check(Connected(), conflicts: new List<string> { "Other" }), Conflicts).Level());
    }

    [Fact]
    public void ReportHasALinePerCheckAndTheRecentLog()
    {
        var status = Connected(fps: 30);
        var checks = Check(status);
        ErrorLog.LogInfo("report-test-line");
        // Each checklist row must appear in the report as title, the Text292 separator and
        // message, along with the Text442 line and a Text443 line that ends with the freshly
        // logged text.
        var text = ReportBuilder.BuildReportText(status, null!, new AppSettings(), checks);
        var lines = text.Split(Environment.NewLine);
        foreach (var check in checks)
            Assert.Contains(lines, l => l.Contains(check.Title() + StringTable.Text292() + check.Message()));
        Assert.Contains(StringTable.Text442(), lines);
        Assert.Contains(lines, l => l.StartsWith(StringTable.Text443()) && l.EndsWith("report-test-line"));
    }
}
