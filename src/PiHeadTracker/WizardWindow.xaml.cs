/*
 * Guides the user through a calibration sequence that learns which way the head faces, polling the
 * tracker on a UI timer. Go sets up each step's text and buttons and arms _waiting for the steps
 * that sample on their own, while Ready clicks arm the hold steps. Tick feeds each poll's smoothed
 * direction and rate into Hold, which averages directions over an unbroken still period. Finish
 * turns the level pose and the nodded-down pose into a forward vector, saves it and requests a
 * recenter. Completed is set only when the user leaves via Done.
 */
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using App.Security;
using PiHeadTracker.Core;

namespace PiHeadTracker;

public partial class WizardWindow : Window
{
    /// <summary>
    /// Rate thresholds are in degrees per second. The head-worn holds accept a rate below 4, while
    /// the desk calibration demands below 1, and a nod must move the direction more than 18 degrees
    /// from the level pose.
    /// </summary>
    private const double StillDps = 4.0;
    private const double TableStillDps = 1.0;
    private const double MinNodDegrees = 18.0;

    private enum WizardStep { Intro, LevelHold, Settle, NodHold, NodReturn, Confirm, Finished, Failed }

    private readonly HeadTracker _tracker;
    private readonly AppSettings _settings;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(33) };

    private WizardStep _step;
    private bool _waiting;
    private DateTime _holdStart;
    private DateTime _stepStart;
    /// <summary>
    /// _holdSum and _holdCount accumulate direction samples for the current hold. _up0 keeps the
    /// averaged level pose and _up1 the nodded-down pose.
    /// </summary>
    private Vector3 _holdSum;
    private int _holdCount;
    private Vector3 _up0, _up1;

    public bool Completed { get; private set; }

    public WizardWindow(HeadTracker tracker, AppSettings settings)
    {
        InitializeComponent();
        Localizer.Localize(this);
        _tracker = tracker;
        _settings = settings;
        // Creates one dot per entry in VisibleSteps, so Intro, Settle and Failed get no dot of
        // their own.
        foreach (var st in VisibleSteps)
            StepDots.Items.Add(new Border
            {
                Height = 4, CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 0, 6, 0),
            });

        // 30 Hz poller
        _timer.Tick += (_, _) => Tick();
        // Stopping the timer keeps Tick from running against a closed window.
        Closed += (_, _) => _timer.Stop();

        Go(WizardStep.Intro);
        _timer.Start();
    }

    private void Go(WizardStep step)
    {
        // Every step change clears the hold progress and restores both buttons to visible and
        // enabled before the switch overrides them, so no step inherits the previous step's button
        // state.
        _step = step;
        _waiting = false;
        _stepStart = DateTime.Now;
        ResetHold();
        HoldTrack.Visibility = Visibility.Hidden;
        HoldHint.Text = "";

        SecondaryButton.Visibility = Visibility.Visible;
        PrimaryButton.Visibility = Visibility.Visible;
        SecondaryButton.Content = Localizer.Translate("Skip");
        PrimaryButton.IsEnabled = true;

        switch (step)
        {
            case WizardStep.Intro:
                Show("Refresh", Localizer.Translate("Set up your tracker"),
                    Localizer.Translate("This assistant finds out how the tracker sits on your head. It takes about a minute."));
                PrimaryButton.Content = Localizer.Translate("Start");
                break;

            case WizardStep.LevelHold:
                Show("CenterFocus", Localizer.Translate("Keep the tracker still"),
                    Localizer.Translate("Put the tracker down on your desk, or hold your head completely still, so the sensor can calibrate. Press Ready when it is still."));
                PrimaryButton.Content = Localizer.Translate("Ready");
                SecondaryButton.Content = Localizer.Translate("Back");
                break;

            case WizardStep.Settle:
                Show("Loading", Localizer.Translate("Calibrating…"),
                    Localizer.Translate("Keep still for a few seconds."));
                PrimaryButton.Visibility = Visibility.Hidden;
                SecondaryButton.Visibility = Visibility.Hidden;
                // Settle, NodReturn and Confirm sample without a button press, while LevelHold and
                // NodHold wait for Ready.
                _waiting = true;
                break;

            case WizardStep.NodHold:
                Show("TableStand", Localizer.Translate("Look at the screen"),
                    Localizer.Translate("Wear the tracker, sit as you do when you play and look at the middle of the screen. Press Ready and keep still."));
                PrimaryButton.Content = Localizer.Translate("Ready");
                break;

            case WizardStep.NodReturn:
                Show("RotateRight", Localizer.Translate("Tilt your head down"),
                    Localizer.Translate("Slowly nod down, as if looking at your keyboard, and hold it there."));
                PrimaryButton.Visibility = Visibility.Hidden;
                _waiting = true;
                break;

            case WizardStep.Confirm:
                Show("Nod", Localizer.Translate("Look back at the screen"),
                    Localizer.Translate("Raise your head and look at the middle of the screen again."));
                PrimaryButton.Visibility = Visibility.Hidden;
                _waiting = true;
                break;

            case WizardStep.Finished:
                Show("CheckCircle", Localizer.Translate("All set"),
                    Localizer.Translate("The tracker now knows which way you face."));
                PrimaryButton.Content = Localizer.Translate("Done");
                SecondaryButton.Content = Localizer.Translate("Do it again");
                break;

            case WizardStep.Failed:
                // No text is set here; Fail shows its own title and body right after calling Go.
                PrimaryButton.Content = Localizer.Translate("Try again");
                break;
        }
        UpdateDots();
    }

    private void Show(string icon, string title, string body)
    {
        IconText.Text = icon;
        TitleText.Text = title;
        Body.Text = body;
    }

    private void Fail(string title, string body)
    {
        Go(WizardStep.Failed);
        Show("AlertCircle", title, body);
    }

    private static readonly WizardStep[] VisibleSteps = { WizardStep.LevelHold, WizardStep.NodHold, WizardStep.NodReturn, WizardStep.Confirm, WizardStep.Finished };

    private void UpdateDots()
    {
        // Settle keeps the first dot lit as a continuation of LevelHold. For example, NodReturn is
        // index 2, so dots 0 to 2 take the accent brush.
        int active = _step switch
        {
            WizardStep.Intro => -1,
            WizardStep.Failed => -1,
            WizardStep.Settle => 0,
            _ => Array.IndexOf(VisibleSteps, _step),
        };
        for (int i = 0; i < StepDots.Items.Count; i++)
        {
            var dot = (Border)StepDots.Items[i];
            dot.Background = (Brush)FindResource(
                i <= active ? "AccentBrush" : "SeparatorBrush");
        }
    }

    private void Primary_Click(object sender, RoutedEventArgs e)
    {
        // LevelHold and NodHold only arm sampling and disable the button, and Tick advances the
        // step once the hold completes. Failed restarts at NodHold, reusing the earlier desk
        // calibration.
        switch (_step)
        {
            case WizardStep.Intro:
                Go(WizardStep.LevelHold);
                break;
            case WizardStep.LevelHold:
                _waiting = true;
                PrimaryButton.IsEnabled = false;
                break;
            case WizardStep.Failed:
                Go(WizardStep.NodHold);
                break;
            case WizardStep.NodHold:
                _waiting = true;
                PrimaryButton.IsEnabled = false;
                break;
            case WizardStep.Finished:
                Completed = true;
                Close();
                break;
        }
    }

    private void Secondary_Click(object sender, RoutedEventArgs e)
    {
        // Back from LevelHold returns to Intro, and Redo from Finished repeats the head steps
        // without the desk calibration. Any other step closes the window with Completed still
        // false.
        switch (_step)
        {
            case WizardStep.LevelHold: Go(WizardStep.Intro); break;
            case WizardStep.Finished: Go(WizardStep.NodHold); break;           // redo
            default: Close(); break;                        // skip/cancel
        }
    }

    private void Tick()
    {
        // Pause until the tracker is connected again.
        if (_tracker.CurrentConnectionState() != ConnectionState.Connected && _step is not WizardStep.Intro and not WizardStep.Finished)
        {
            // While the tracker is disconnected, any partial hold is discarded so that progress
            // cannot span a dropout. Intro and Finished are exempt from this pause.
            HoldHint.Text = Localizer.Translate("The tracker is not connected. Waiting for it…");
            ResetHold();
            return;
        }
        if (!_waiting) return;

        var g = _tracker.SmoothedDirection();
        // This value is compared against the degree-per-second thresholds, so it acts as the
        // current rotation rate.
        double dps = _tracker.Localizer();

        switch (_step)
        {
            case WizardStep.LevelHold:
                if (Hold(dps < TableStillDps, g, seconds: 1.5, Localizer.Translate("Keep the tracker completely still…")))
                {
                    _tracker.CurveMapper();
                    Go(WizardStep.Settle);
                }
                break;

            case WizardStep.Settle:
                // Settle advances purely on time, 3 seconds after Go, with no stillness check.
                if ((DateTime.Now - _stepStart).TotalSeconds > 3.0)
                    Go(WizardStep.NodHold);
                break;

            case WizardStep.NodHold:
                if (Hold(dps < StillDps, g, seconds: 1.5, Localizer.Translate("Keep your head still…")))
                {
                    // Dividing by _holdCount is safe here, because Hold returns true only after
                    // adding at least one sample.
                    _up0 = Vector3.Normalize(_holdSum / _holdCount);
                    Go(WizardStep.NodReturn);
                }
                break;

            case WizardStep.NodReturn:
                double spansDeg = AngleDeg(g, _up0);
                // The hold counts only while the direction is more than 18 degrees from the level
                // pose and the head is still. Dropping back or moving restarts the 1.2 s timer.
                bool liftPhase = spansDeg > MinNodDegrees && dps < StillDps;
                if (Hold(liftPhase, g, seconds: 1.2,
                    spansDeg <= MinNodDegrees ? Localizer.Translate("Tilt a little further down…") : Localizer.Translate("Hold it there…")))
                {
                    _up1 = Vector3.Normalize(_holdSum / _holdCount);
                    Go(WizardStep.Confirm);
                }
                // The 20 s limit runs from entry into NodReturn and is not reset by broken holds.
                if ((DateTime.Now - _stepStart).TotalSeconds > 20)
                    Fail(Localizer.Translate("That didn't work"), Localizer.Translate("Tilt your head further down and hold it still for a moment, then try again."));
                break;

            case WizardStep.Confirm:
                // Confirm only checks that the head came back within 10 degrees of the level pose;
                // Finish does not use the samples collected here.
                bool nod = AngleDeg(g, _up0) < 10.0 && dps < StillDps;
                if (Hold(nod, g, seconds: 1.0,
                    Localizer.Translate("Hold still…")))
                    Finish();
                break;
        }
    }

    // Accumulates a steady hold; returns true when satisfied
    private bool Hold(bool condition, Vector3 g, double seconds, string hint)
    {
        HoldTrack.Visibility = Visibility.Visible;
        if (!condition)
        {
            ResetHold();
            HoldHint.Text = hint;
            return false;
        }
        // Progress is measured in wall time from the first sample of an unbroken run, not by
        // sample count. At the 33 ms interval, a 1.5 s hold gathers about 45 samples into
        // _holdSum, and any false condition zeroes the run.
        if (_holdCount == 0) _holdStart = DateTime.Now;
        _holdSum += g;
        _holdCount++;
        double progress = (DateTime.Now - _holdStart).TotalSeconds / seconds;
        HoldFill.Width = Math.Min(progress, 1.0) * HoldTrack.ActualWidth;
        HoldHint.Text = Localizer.Translate("Keep still…");
        return progress >= 1.0;
    }

    private void ResetHold()
    {
        _holdSum = Vector3.Zero;
        _holdCount = 0;
        HoldFill.Width = 0;
    }

    private void Finish()
    {
        var d = _up0 - _up1;
        // Subtracting the nod offset's component along _up0 leaves the part perpendicular to the
        // level pose. For example, _up0 = (0,0,1) and _up1 = (0,0.5,0.866) give d = (0,-0.5,0.134)
        // and span = (0,-0.5,0), length 0.5, which normalises to (0,-1,0).
        var span = d - Vector3.Dot(d, _up0) * _up0;
        // For unit vectors the perpendicular length equals the sine of the angle between them, so
        // the 0.2 limit rejects nods smaller than about 11.5 degrees.
        if (span.Length() < 0.2f)
        {
            Fail(Localizer.Translate("Not enough movement"), Localizer.Translate("The nod was too small to tell which way is forward. Tilt your head further down and try again."));
            return;
        }
        span = Vector3.Normalize(span);
        _settings.ForwardVector = new[] { span.X, span.Y, span.Z };
        // All three inversion flags are reset together with the new vector, and the settings are
        // written to disk before the Finished screen appears.
        _settings.InvertPitch = _settings.InvertRoll = _settings.InvertYaw = false;
        _settings.SetupCompleted = true;
        _settings.Save();

        _tracker.RequestRecenter();

        Go(WizardStep.Finished);
    }

    /// <summary>
    /// Clamping keeps rounding from pushing the dot product outside [-1,1], where Math.Acos returns
    /// NaN. The result is a true angle only for unit-length inputs.
    /// </summary>
    private static double AngleDeg(Vector3 a, Vector3 b)
        => Math.Acos(Math.Clamp(Vector3.Dot(a, b), -1f, 1f)) * 180.0 / Math.PI;
}
