using System;

namespace App.Security;

/// <summary>
/// Adaptive low-pass filter whose cutoff rises with the signal's speed, so
/// slow movement is smoothed strongly and fast movement stays responsive.
/// </summary>
public sealed class LowPassFilter
{
    private double _previous;
    private double _derivative;
    private bool _initialized;

    public double MinCutoff { get; set; } = 1d;

    public double Beta { get; set; } = 0.02;

    public double DerivativeCutoff { get; set; } = 1d;

    public void Reset()
    {
        _initialized = false;
    }

    public double Filter(double value, double dt)
    {
        // The first sample, or a non-positive dt, passes through unchanged and restarts the state,
        // which also avoids dividing by zero.
        if (!_initialized || dt <= 0d)
        {
            _previous = value;
            _derivative = 0d;
            _initialized = true;
            return value;
        }

        double rate = (value - _previous) / dt;
        _derivative += Alpha(DerivativeCutoff, dt) * (rate - _derivative);

        // With MinCutoff 1 and Beta 0.02, a speed of 100 units/s raises the cutoff to 3 Hz.
        double cutoff = MinCutoff + Beta * Math.Abs(_derivative);
        _previous += Alpha(cutoff, dt) * (value - _previous);
        return _previous;
    }

    private static double Alpha(double cutoff, double dt)
    {
        double tau = 1d / (2d * Math.PI * cutoff);
        // Example: cutoff 1 Hz and dt 0.01 give tau ≈ 0.159 and alpha ≈ 0.059.
        return 1d / (1d + tau / dt);
    }
}
