using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace App.Security;

/// <summary>
/// Short beeps for tracker events. Played on a background task, and any failure (no Windows,
/// no sound) is swallowed, so callers never wait or see an exception.
/// </summary>
public static class Sounds
{
    private static volatile bool _enabled;

    [DllImport("kernel32.dll")]
    private static extern bool Beep(uint frequency, uint duration);

    public static void SetEnabled(bool enabled) => _enabled = enabled;

    public static void Play(FormatKind kind)
    {
        if (!_enabled || !OperatingSystem.IsWindows()) return;
        // Pairs of frequency (Hz) and duration (ms).
        uint[] tones = kind switch
        {
            FormatKind.Empty => [880, 60],                      // recenter
            FormatKind.Single => [660, 80, 440, 120],           // paused
            FormatKind.Pair => [440, 80, 660, 120],             // resumed
            FormatKind.Triple => [523, 70, 659, 70, 784, 110],  // connected
            FormatKind.Many => [392, 120, 262, 200],            // disconnected
            _ => [],
        };
        Task.Run(() =>
        {
            try
            {
                for (var i = 0; i + 1 < tones.Length; i += 2) Beep(tones[i], tones[i + 1]);
            }
            catch { }
        });
    }
}
