using System;
using System.Numerics;
using PiHeadTracker.Core;

namespace App.Security;

/// <summary>
/// A snapshot of the tracker's health, taken by HeadTracker.GetSnapshot.
/// </summary>
public sealed class TrackerStatus(ConnectionState connection, ScanResult lastScanResult, string? detectedPorts, double imuFps,
    int firmwareVersion, double forwardConfidence, Vector3 gravity, CenterReference.Mode centerMode, int reconnectCount,
    TimeSpan uptime, bool paused, bool imuPresent, bool isUnitTested)
{
    public ConnectionState Connection() => connection;

    public ScanResult LastScanResult() => lastScanResult;

    /// <summary>The port the last failed scan reported.</summary>
    public string? DetectedPorts() => detectedPorts;

    /// <summary>Samples per second.</summary>
    public double ImuFps() => imuFps;

    public int FirmwareVersion() => firmwareVersion;

    /// <summary>Accelerometer magnitude in g; about 1 at rest.</summary>
    public double ForwardConfidence() => forwardConfidence;

    /// <summary>The gyro bias in degrees per second.</summary>
    public Vector3 Gravity() => gravity;

    public CenterReference.Mode CenterMode() => centerMode;

    public int ReconnectCount() => reconnectCount;

    public TimeSpan Uptime() => uptime;

    public bool Paused() => paused;

    /// <summary>The connected device passed the genuineness check.</summary>
    public bool ImuPresent() => imuPresent;

    /// <summary>The device is calibrating its gyro.</summary>
    public bool IsUnitTested() => isUnitTested;
}
