using System.Numerics;

namespace App.Security;

/// <summary>
/// Estimates the gyro's bias, in degrees per second. While the sensor is still the rate it reads
/// is the bias, so the estimate follows it; while the sensor moves the last estimate is held.
/// </summary>
public sealed class CenterReference
{
    public enum Mode
    {
        /// <summary>No still period seen yet, so the bias is still zero.</summary>
        Learning,
        /// <summary>The sensor is still and the bias is being learned.</summary>
        Resting,
        /// <summary>The sensor moves and the learned bias is held.</summary>
        Steady
    }

    /// <summary>
    /// A sample counts as still when it is this close to the recent average rate (once a bias is
    /// learned, to that bias, so a slow turn stays a turn), and that average is no larger than a
    /// gyro's bias can be.
    /// </summary>
    private const float StillDeviation = 1.5f;
    private const float MaxBias = 5f;
    private const int StillSamples = 100;

    private Vector3 _average;
    private Vector3 _bias;
    private int _stillCount;
    private bool _started;
    private Mode _mode;

    public void Reset()
    {
        _average = _bias = Vector3.Zero;
        _stillCount = 0;
        _started = false;
        _mode = Mode.Learning;
    }

    public void Add(Vector3 rate)
    {
        _average = _started ? _average + (rate - _average) * 0.05f : rate;
        _started = true;
        Vector3 reference = _mode == Mode.Learning ? _average : _bias;
        bool still = (rate - reference).Length() < StillDeviation && _average.Length() < MaxBias;
        _stillCount = still ? _stillCount + 1 : 0;
        if (_stillCount >= StillSamples)
        {
            // The first still period takes the average at once; later ones refine it slowly.
            _bias = _mode == Mode.Learning ? _average : _bias + (_average - _bias) * 0.01f;
            _mode = Mode.Resting;
        }
        else if (_mode != Mode.Learning)
        {
            _mode = Mode.Steady;
        }
    }

    public Vector3 Bias() => _bias;

    public Mode CurrentMode() => _mode;
}
