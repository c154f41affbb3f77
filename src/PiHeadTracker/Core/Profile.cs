/*
 * Holds a named, per-game set of input tuning: CaptureFrom saves the current AppSettings values
 * and ApplyTo writes them back, both covering the same inversion, gain, smoothing and curve
 * values.
 */
using System.Text.Json.Serialization;

namespace PiHeadTracker.Core;

/// <summary>
/// Knot of a response curve; CurvePresets treats X as input magnitude and Y as output.
/// </summary>
public readonly record struct CurvePoint(double X, double Y);

public sealed class Profile
{
    public const string DefaultName = "Varsayılan";

    public int GameId { get; set; }
    public string? GameName { get; set; }
    public string Name { get; set; } = DefaultName;
    /// <summary>
    /// Derived from Name and left out of JSON, so renaming a profile away from DefaultName also
    /// stops it being the default.
    /// </summary>
    [JsonIgnore]
    public bool IsDefault => Name == DefaultName;

    public void CaptureFrom(AppSettings s)
    {
        InvertYaw = s.InvertYaw; InvertPitch = s.InvertPitch; InvertRoll = s.InvertRoll;
        YawGain = s.YawGain; PitchGain = s.PitchGain; RollGain = s.RollGain; Smoothing = s.Smoothing;
        YawCurve = s.YawCurve; PitchCurve = s.PitchCurve; RollCurve = s.RollCurve;
    }

    public void ApplyTo(AppSettings s)
    {
        s.InvertYaw = InvertYaw; s.InvertPitch = InvertPitch; s.InvertRoll = InvertRoll;
        s.YawGain = YawGain; s.PitchGain = PitchGain; s.RollGain = RollGain; s.Smoothing = Smoothing;
        s.YawCurve = YawCurve; s.PitchCurve = PitchCurve; s.RollCurve = RollCurve;
    }

    public bool InvertYaw { get; set; }
    public bool InvertPitch { get; set; }
    public bool InvertRoll { get; set; }
    public double YawGain { get; set; } = 1;
    public double PitchGain { get; set; } = 1;
    public double RollGain { get; set; } = 1;
    public double Smoothing { get; set; } = 0.5;
    /// <summary>
    /// Null curves leave input unchanged in CurvePresets.EvaluateCurve.
    /// </summary>
    public CurvePoint[]? YawCurve { get; set; }
    public CurvePoint[]? PitchCurve { get; set; }
    public CurvePoint[]? RollCurve { get; set; }
}
