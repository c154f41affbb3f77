/*
 * Keeps one axis name as shared state that picks which settings array the editor loads, which
 * array Store writes and which pose component feeds the live marker on each frame. Editor edits
 * and presets both go through Store and then the callback. A preset also reloads the editor so it
 * shows the new points.
 */
using System.Windows.Media;
using App.Security;
using PiHeadTracker.Core;

namespace PiHeadTracker;

// Edits the response curve of whichever axis is selected, showing the live
// input of that axis while the tracker is connected. Every change is stored
// in settings and saved at once; a preset replaces the current axis's curve.
public partial class CurveWindow
{
    private readonly HeadTracker _tracker;
    private readonly AppSettings _settings;
    private readonly Action _saved;
    /// <summary>
    /// Axis key: any value other than "yaw" or "pitch" is treated as roll by Current, Store and
    /// OnRender alike.
    /// </summary>
    private string _axis = "yaw";

    public CurveWindow(HeadTracker tracker, AppSettings settings, Action saved)
    {
        _tracker = tracker;
        _settings = settings;
        _saved = saved;
        InitializeComponent();
        Localizer.Localize(this);
        Editor.CurveChanged += () => Store(Editor.Points);
        LoadAxis();
        // Rendering fires once per rendered frame. The handler is detached on close so the static
        // event stops calling into this window.
        CompositionTarget.Rendering += OnRender;
        Closed += (_, _) => CompositionTarget.Rendering -= OnRender;
    }

    private CurvePoint[] Current => _axis switch
    {
        "yaw" => _settings.YawCurve,
        "pitch" => _settings.PitchCurve,
        _ => _settings.RollCurve,
    };

    private void LoadAxis()
    {
        var (min, max) = CurvePresets.GetAxisLimits(_axis);
        // A null stored curve falls back to a linear curve for the axis, and the axis limits set
        // the editor's range.
        Editor.SetCurve(Current ?? CurvePresets.CreateLinearCurve(_axis), min, max);
    }

    private void Store(CurvePoint[] points)
    {
        switch (_axis)
        {
            case "yaw": _settings.YawCurve = points; break;
            case "pitch": _settings.PitchCurve = points; break;
            default: _settings.RollCurve = points; break;
        }
        _saved();
    }

    private void OnRender(object? sender, EventArgs e)
    {
        // Any state other than Connected clears the live input to null.
        if (_tracker.CurrentConnectionState() != ConnectionState.Connected)
        {
            Editor.LiveInput = null;
            return;
        }
        var pose = _tracker.CurvedPose();
        Editor.LiveInput = _axis switch
        {
            "yaw" => pose.Yaw(),
            "pitch" => pose.Pitch(),
            _ => pose.Roll(),
        };
    }

    private void Axis_Checked(object sender, System.Windows.RoutedEventArgs e)
    {
        if (Editor is null) return; // fires during InitializeComponent
        _axis = (string)((System.Windows.Controls.RadioButton)sender).Tag;
        LoadAxis();
    }

    private void Preset_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        CurvePoint[] points = (string)((System.Windows.Controls.Button)sender).Tag switch
        {
            "wider" => CurvePresets.CreateBoundedCurve(_axis),
            "tighter" => CurvePresets.CreateEaseCurve(_axis),
            _ => CurvePresets.CreateLinearCurve(_axis),
        };
        Store(points);
        LoadAxis();
    }

    private void Close_Click(object sender, System.Windows.RoutedEventArgs e) => Close();
}
