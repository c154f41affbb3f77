/*
 * Collects tracker, settings and output-library state into a list of ReportLine rows and turns
 * that list into a plain-text report. Each row has a title, a level, a message, a status code and
 * optional extra text. FindRunningApps scans for conflicting processes, and its result is what
 * BuildChecklist takes as conflicts. BuildChecklist's result is what BuildReportText takes as
 * checks, and the report writes each row's level through Glyph. HelpSections is a fixed table of
 * help entries, built once when the class is initialised.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Localization;
using PiHeadTracker.Core;

namespace App.Security
{
    // Builds the diagnostics checklist and a paste-friendly diagnostics report: tracker state, settings, firmware,
    // conflicting head-tracking software and recent log lines, so a user reporting a problem gives everything up front.
    public static class ReportBuilder
    {
        // Process name and display name of other head-tracking programs that can fight this app.
        private static readonly (string proc, string name)[] ConflictTargets =
        {
            (StringTable.Text448(), StringTable.Text448()),
            (StringTable.Text449(), StringTable.Text450()),
            (StringTable.Text450(), StringTable.Text450()),
            (StringTable.Text451(), StringTable.Text451()),
            (StringTable.Text452(), StringTable.Text452()),
            (StringTable.Text453(), StringTable.Text453()),
        };

        /// <summary>
        /// Returns the display name of each ConflictTarget that has at least one process running
        /// under its process name. Two targets share a display name, so the Contains check keeps
        /// each name only once. An exception from one lookup is swallowed, so only that target is
        /// skipped. If nothing matches, the list is empty.
        /// </summary>
        public static List<string> FindRunningApps()
        {
            List<string> found = new List<string>();
            foreach ((string proc, string name) in ConflictTargets)
            {
                try
                {
                    Process[] procs = Process.GetProcessesByName(proc);
                    if (procs.Length > 0 && !found.Contains(name)) found.Add(name);
                    foreach (Process p in procs)
                    {
                        // Each Process holds an OS handle, and only the array length was needed,
                        // so every returned object is disposed straight away.
                        p.Dispose();
                    }
                }
                catch
                {
                }
            }
            return found;
        }

        /// <summary>
        /// Rows come in a fixed order: connection first. Only while connected come the IMU rate,
        /// missing IMU, firmware, unit-test or confidence, and gravity rows. Then come setup,
        /// pause, output library, conflicts and last error. The connection, setup, output-library
        /// and last-error rows are always added; the rest are conditional. A null output counts as
        /// a missing library with no error.
        /// </summary>
        public static List<ReportLine> BuildChecklist(TrackerStatus tracker, AppSettings settings, GameDetector? output, IReadOnlyList<string> conflicts)
        {
            List<ReportLine> items = new List<ReportLine>();

            bool connected = tracker.Connection() == ConnectionState.Connected;
            if (connected)
            {
                // With reconnects the count is formatted into text; with zero reconnects a fixed
                // string stands in.
                string count = tracker.ReconnectCount() > 0 ? Format.Apply(StringTable.Text356(), new object[] { tracker.ReconnectCount() }) : StringTable.Text94();
                // Three or more reconnects give a Fixed row without uptime. Zero to two reconnects
                // give a Default row with FormatUptime's text plus the count.
                items.Add(new ReportLine(Format.Resolve(StringTable.Text357()), tracker.ReconnectCount() > 2 ? CurveType.Fixed : CurveType.Default, tracker.ReconnectCount() > 2 ? Format.Apply(StringTable.Text359(), new object[] { count }) : Format.Apply(StringTable.Text358(), new object[] { FormatUptime(tracker.Uptime()), count }), StatusCode.Zero, null));
            }
            else
            {
                // While disconnected, the last scan result chooses the message. The port-busy and
                // no-response cases include the detected ports. Any unlisted result, including one
                // not shown here, becomes a Custom-level generic row.
                items.Add(tracker.LastScanResult() switch
                {
                    ScanResult.PortBusy => new ReportLine(Format.Resolve(StringTable.Text357()), CurveType.Dynamic, Format.Apply(StringTable.Text360(), new object[] { tracker.DetectedPorts() }), StatusCode.Zero, null),
                    ScanResult.NoResponse => new ReportLine(Format.Resolve(StringTable.Text357()), CurveType.Dynamic, Format.Apply(StringTable.Text361(), new object[] { tracker.DetectedPorts() }), StatusCode.Zero, null),
                    ScanResult.NoPicoPort => new ReportLine(Format.Resolve(StringTable.Text357()), CurveType.Dynamic, Format.Resolve(StringTable.Text362()), StatusCode.Zero, null),
                    _ => new ReportLine(Format.Resolve(StringTable.Text357()), CurveType.Custom, Format.Resolve(StringTable.Text363()), StatusCode.Zero, null),
                });
            }

            if (connected)
            {
                double fps = tracker.ImuFps();
                // Rate bands: 120 and above is Default, 60 up to below 120 is Fixed, and below 60
                // (for example 45) is Dynamic.
                if (fps >= 120d)
                {
                    items.Add(new ReportLine(Format.Resolve(StringTable.Text364()), CurveType.Default, Format.Apply(StringTable.Text365(), new object[] { tracker.ImuFps() }), StatusCode.Zero, null));
                }
                else if (fps >= 60d)
                {
                    items.Add(new ReportLine(Format.Resolve(StringTable.Text364()), CurveType.Fixed, Format.Apply(StringTable.Text366(), new object[] { tracker.ImuFps() }), StatusCode.Zero, null));
                }
                else
                {
                    items.Add(new ReportLine(Format.Resolve(StringTable.Text364()), CurveType.Dynamic, Format.Apply(StringTable.Text367(), new object[] { tracker.ImuFps() }), StatusCode.Zero, null));
                }

                if (!tracker.ImuPresent())
                {
                    items.Add(new ReportLine(Format.Resolve(StringTable.Text368()), CurveType.Dynamic, Format.Resolve(StringTable.Text369()) + Format.Resolve(StringTable.Text370()), StatusCode.Zero, null));
                }

                FirmwareBundle currentBundle = FirmwareBundle.Current;
                // Firmware below version 2 is flagged whatever the bundle holds. The update row,
                // with SevenAlt and extra text, needs an IMU, a non-null bundle and a bundle
                // version higher than the device's, for example device 3 and bundle 4.
                if (tracker.FirmwareVersion() < 2)
                {
                    items.Add(new ReportLine(Format.Resolve(StringTable.Text371()), CurveType.Fixed, Format.Apply(StringTable.Text372(), new object[] { tracker.FirmwareVersion() }), StatusCode.Zero, null));
                }
                else if (tracker.ImuPresent() && currentBundle != null && currentBundle.Version > tracker.FirmwareVersion())
                {
                    items.Add(new ReportLine(Format.Resolve(StringTable.Text371()), CurveType.Fixed, Format.Apply(StringTable.Text373(), new object[] { tracker.FirmwareVersion(), currentBundle.Version }), StatusCode.SevenAlt, Format.Resolve(StringTable.Text374())));
                }
                else
                {
                    items.Add(new ReportLine(Format.Resolve(StringTable.Text371()), CurveType.Default, Format.Apply(StringTable.Text375(), new object[] { tracker.FirmwareVersion() }), StatusCode.Zero, null));
                }

                // This row shares its title with the confidence row, and the confidence check
                // below excludes the unit-tested case, so at most one of the two appears.
                if (tracker.IsUnitTested())
                {
                    items.Add(new ReportLine(Format.Resolve(StringTable.Text376()), CurveType.Dynamic, Format.Resolve(StringTable.Text377()), StatusCode.Zero, null));
                }

                // A confidence of zero or less adds no row at all.
                if (tracker.ForwardConfidence() > 0d && !tracker.IsUnitTested())
                {
                    double confidence = tracker.ForwardConfidence();
                    // Only values strictly between 0.8 and 1.2 count as Default; 1.0 passes, while
                    // exactly 1.2 or 0.5 gives Dynamic.
                    items.Add((confidence > 0.8 && confidence < 1.2) ? new ReportLine(Format.Resolve(StringTable.Text376()), CurveType.Default, Format.Apply(StringTable.Text379(), new object[] { tracker.ForwardConfidence() }), StatusCode.Zero, null) : new ReportLine(Format.Resolve(StringTable.Text376()), CurveType.Dynamic, Format.Apply(StringTable.Text378(), new object[] { tracker.ForwardConfidence() }), StatusCode.Zero, null));
                }

                // The magnitude of the gravity vector sets the band. Below 1 is Default, and only
                // that message uses the centre-mode label. From 1 to below 2.5 is Fixed, and 2.5
                // or more is Dynamic. Both higher bands carry StatusCode.Two with the same extra
                // text.
                double gravity = tracker.Gravity().Length();
                string label = tracker.CenterMode() switch
                {
                    CenterReference.Mode.Steady => Format.Resolve(StringTable.Text381()),
                    CenterReference.Mode.Resting => Format.Resolve(StringTable.Text380()),
                    _ => Format.Resolve(StringTable.Text382()),
                };
                if (gravity < 1d)
                {
                    items.Add(new ReportLine(Format.Resolve(StringTable.Text383()), CurveType.Default, Format.Apply(StringTable.Text384(), new object[] { gravity, label }), StatusCode.Zero, null));
                }
                else if (gravity < 2.5)
                {
                    items.Add(new ReportLine(Format.Resolve(StringTable.Text383()), CurveType.Fixed, Format.Apply(StringTable.Text385(), new object[] { gravity }), StatusCode.Two, Format.Resolve(StringTable.Text386())));
                }
                else
                {
                    items.Add(new ReportLine(Format.Resolve(StringTable.Text383()), CurveType.Dynamic, Format.Apply(StringTable.Text387(), new object[] { gravity }), StatusCode.Two, Format.Resolve(StringTable.Text386())));
                }
            }

            if (settings.SetupCompleted)
            {
                items.Add(new ReportLine(Format.Resolve(StringTable.Text388()), CurveType.Default, Format.Resolve(StringTable.Text392()), StatusCode.Zero, null));
            }
            else if (settings.ForwardVector == null && settings.ForwardAxis != StringTable.Text221())
            {
                items.Add(new ReportLine(Format.Resolve(StringTable.Text388()), CurveType.Custom, Format.Apply(StringTable.Text391(), new object[] { settings.ForwardAxis }), StatusCode.ThreeAlt, Format.Resolve(StringTable.Text390())));
            }
            else
            {
                items.Add(new ReportLine(Format.Resolve(StringTable.Text388()), CurveType.Fixed, Format.Resolve(StringTable.Text389()), StatusCode.ThreeAlt, Format.Resolve(StringTable.Text390())));
            }

            if (tracker.Paused())
            {
                items.Add(new ReportLine(Format.Resolve(StringTable.Text393()), CurveType.Fixed, Format.Resolve(StringTable.Text394()), StatusCode.Four, Format.Resolve(StringTable.Text395())));
            }

            // A present library gives a Default row whose message depends on whether the inject
            // plugin is enabled. A null output or an absent library gives a Dynamic row.
            items.Add((output != null && output.LibraryPresent()) ? new ReportLine(Format.Resolve(StringTable.Text396()), CurveType.Default, output.InjectPluginEnabled() ? Format.Resolve(StringTable.Text399()) : Format.Resolve(StringTable.Text398()), StatusCode.Zero, null) : new ReportLine(Format.Resolve(StringTable.Text396()), CurveType.Dynamic, Format.Resolve(StringTable.Text397()), StatusCode.Zero, null));

            if (conflicts.Count > 0)
            {
                // All conflict names are joined with a separator into a single row; an empty list
                // adds nothing.
                items.Add(new ReportLine(Format.Resolve(StringTable.Text400()), CurveType.Fixed, Format.Apply(StringTable.Text401(), new object[] { string.Join(StringTable.Text93(), conflicts) }), StatusCode.Zero, null));
            }

            string? error = output?.LastError;
            // A non-null error is shown at Default level with its text; no error, including a null
            // output, gives a Custom row.
            items.Add((error != null) ? new ReportLine(Format.Resolve(StringTable.Text402()), CurveType.Default, Format.Apply(StringTable.Text404(), new object[] { error }), StatusCode.Zero, null) : new ReportLine(Format.Resolve(StringTable.Text402()), CurveType.Custom, Format.Resolve(StringTable.Text403()), StatusCode.Zero, null));

            return items;
        }

        /// <summary>
        /// Writes header, checks, tracker and settings sections, then recent log lines, with blank
        /// lines between them. Lines built with string.Format use invariant culture. Lines built by
        /// concatenation format numbers with the current culture.
        /// </summary>
        public static string BuildReportText(TrackerStatus tracker, string deviceInfo, AppSettings settings, IReadOnlyList<ReportLine> checks)
        {
            StringBuilder sb = new StringBuilder();

            // Header
            sb.AppendLine(StringTable.Text405());
            // The timestamp is local time, not UTC.
            sb.AppendLine(StringTable.Text406() + DateTime.Now.ToString(StringTable.Text407()));
            sb.AppendLine(StringTable.Text408() + VersionInfo.GetVersionString());
            sb.AppendLine(StringTable.Text409() + Environment.OSVersion.VersionString);
            // A null deviceInfo is replaced with a fallback string.
            sb.AppendLine(StringTable.Text410() + (deviceInfo ?? StringTable.Text411()));
            sb.AppendLine();

            // Checks
            sb.AppendLine(StringTable.Text412());
            foreach (ReportLine item in checks)
            {
                // Each check becomes one line made of prefix, level glyph, separator, title,
                // separator and message. Status codes and extra text are left out of the report.
                sb.AppendLine(StringTable.Text413() + Glyph(item.Level()) + StringTable.Text296() + item.Title() + StringTable.Text292() + item.Message());
            }
            sb.AppendLine();

            // Tracker
            sb.AppendLine(StringTable.Text414());
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Invariant culture keeps decimal points fixed whatever the user's locale. The nine
            // arguments must stay in step with the placeholders of the format string.
            sb.AppendLine(string.Format(inv, StringTable.Text415(), tracker.ImuFps(), tracker.ForwardConfidence(), tracker.Gravity().X, tracker.Gravity().Y, tracker.Gravity().Z, tracker.CenterMode(), tracker.ReconnectCount(), tracker.LastScanResult(), tracker.DetectedPorts()));
            // With no bundle, the conditional access yields null, which the concatenation writes
            // as nothing.
            sb.AppendLine(StringTable.Text416() + tracker.FirmwareVersion() + StringTable.Text417() + (tracker.ImuPresent() ? StringTable.Text419() : StringTable.Text418()) + StringTable.Text420() + (tracker.IsUnitTested() ? StringTable.Text422() : StringTable.Text421()) + StringTable.Text423() + FirmwareBundle.Current?.Version);
            sb.AppendLine();

            // Settings
            sb.AppendLine(StringTable.Text424());
            // The forward vector is printed only when it has exactly three elements; a null or
            // other-length vector gets a fixed string instead.
            sb.AppendLine(string.Format(inv, StringTable.Text425(), settings.ForwardAxis, (settings.ForwardVector?.Length == 3) ? string.Format(inv, StringTable.Text426(), settings.ForwardVector[0], settings.ForwardVector[1], settings.ForwardVector[2]) : StringTable.Text94(), settings.SetupCompleted ? StringTable.Text428() : StringTable.Text427()));
            sb.AppendLine(string.Format(inv, StringTable.Text429(), settings.YawGain, settings.PitchGain, settings.RollGain, settings.InvertYaw ? StringTable.Text431() : StringTable.Text430(), settings.InvertPitch ? StringTable.Text432() : StringTable.Text430(), settings.InvertRoll ? StringTable.Text433() : StringTable.Text430(), settings.Smoothing));
            sb.AppendLine(StringTable.Text434() + settings.RecenterHotkey + StringTable.Text435() + settings.RecenterJoyButton + StringTable.Text436() + settings.PauseHotkey + StringTable.Text435() + settings.PauseJoyButton);
            sb.AppendLine(StringTable.Text437() + settings.AutoCenter + StringTable.Text5() + Format.Current() + StringTable.Text438() + settings.ViewMode + StringTable.Text439() + settings.ActiveProfile + StringTable.Text440() + settings.Profiles.Count + StringTable.Text441());

            // Recent log lines
            IReadOnlyList<string> recentLines = ErrorLog.GetRecentEntries(25);
            // When the log returns no entries, both the section and its leading blank line are
            // left out.
            if (recentLines.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine(StringTable.Text442());
                foreach (string line in recentLines)
                {
                    sb.AppendLine(StringTable.Text443() + line);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Dynamic, and any level not listed, falls to the last arm.
        /// </summary>
        private static string Glyph(CurveType level) => level switch
        {
            CurveType.Default => StringTable.Text444(),
            CurveType.Custom => StringTable.Text289(),
            CurveType.Fixed => StringTable.Text290(),
            _ => StringTable.Text291(),
        };

        /// <summary>
        /// From an hour up, the whole hours and the minutes part are used: 2h 5m 30s gives 2 and 5,
        /// and 26 hours gives 26. From a minute up, the truncated total minutes are used, so 90 s
        /// gives 1. Below a minute, the seconds part is used, so 42 s gives 42.
        /// </summary>
        private static string FormatUptime(TimeSpan t)
        {
            if (t.TotalHours >= 1.0)
            {
                return Format.Apply(StringTable.Text447(), new object[] { (int)t.TotalHours, t.Minutes });
            }
            return (t.TotalMinutes >= 1.0) ? Format.Apply(StringTable.Text446(), new object[] { (int)t.TotalMinutes }) : Format.Apply(StringTable.Text445(), new object[] { t.Seconds });
        }

        /// <summary>
        /// There are six sections, each with a title, text and items. Every item with
        /// StatusCode.Zero carries null extra text, and every other item carries resolved text.
        /// Some code and text pairs match rows in the checklist, such as ThreeAlt with the setup
        /// text.
        /// </summary>
        public static readonly IReadOnlyList<HelpSection> HelpSections =
        [
            new HelpSection(Format.Resolve(StringTable.Text454()), Format.Resolve(StringTable.Text455()),
            [
                new HelpItem(Format.Resolve(StringTable.Text456()), StatusCode.Zero, null),
                new HelpItem(Format.Resolve(StringTable.Text457()), StatusCode.Zero, null),
                new HelpItem(Format.Resolve(StringTable.Text458()), StatusCode.Zero, null),
                new HelpItem(Format.Resolve(StringTable.Text459()), StatusCode.Four, Format.Resolve(StringTable.Text171())),
            ]),
            new HelpSection(Format.Resolve(StringTable.Text460()), Format.Resolve(StringTable.Text461()),
            [
                new HelpItem(Format.Resolve(StringTable.Text462()), StatusCode.OneAlt, Format.Resolve(StringTable.Text166())),
                new HelpItem(Format.Resolve(StringTable.Text463()), StatusCode.Two, Format.Resolve(StringTable.Text464())),
                new HelpItem(Format.Resolve(StringTable.Text465()), StatusCode.Zero, null),
                new HelpItem(Format.Resolve(StringTable.Text466()), StatusCode.Eight, Format.Resolve(StringTable.Text467())),
                new HelpItem(Format.Resolve(StringTable.Text468()), StatusCode.Zero, null),
            ]),
            new HelpSection(Format.Resolve(StringTable.Text469()), Format.Resolve(StringTable.Text470()),
            [
                new HelpItem(Format.Resolve(StringTable.Text471()), StatusCode.ThreeAlt, Format.Resolve(StringTable.Text390())),
                new HelpItem(Format.Resolve(StringTable.Text472()), StatusCode.Zero, null),
                new HelpItem(Format.Resolve(StringTable.Text473()), StatusCode.Zero, null),
            ]),
            new HelpSection(Format.Resolve(StringTable.Text474()), Format.Resolve(StringTable.Text475()),
            [
                new HelpItem(Format.Resolve(StringTable.Text476()), StatusCode.FiveAlt, Format.Resolve(StringTable.Text477())),
                new HelpItem(Format.Resolve(StringTable.Text478()), StatusCode.Six, Format.Resolve(StringTable.Text479())),
                new HelpItem(Format.Resolve(StringTable.Text480()), StatusCode.Zero, null),
            ]),
            new HelpSection(Format.Resolve(StringTable.Text481()), Format.Resolve(StringTable.Text482()),
            [
                new HelpItem(Format.Resolve(StringTable.Text483()), StatusCode.Zero, null),
                new HelpItem(Format.Resolve(StringTable.Text484()), StatusCode.Zero, null),
                new HelpItem(Format.Resolve(StringTable.Text485()), StatusCode.Zero, null),
                new HelpItem(Format.Resolve(StringTable.Text486()), StatusCode.Six, Format.Resolve(StringTable.Text479())),
            ]),
            new HelpSection(Format.Resolve(StringTable.Text487()), Format.Resolve(StringTable.Text488()),
            [
                new HelpItem(Format.Resolve(StringTable.Text489()), StatusCode.Zero, null),
                new HelpItem(Format.Resolve(StringTable.Text490()), StatusCode.Zero, null),
                new HelpItem(Format.Resolve(StringTable.Text491()), StatusCode.Zero, null),
                new HelpItem(Format.Resolve(StringTable.Text492()), StatusCode.Zero, null),
            ]),
        ];
    }
}
