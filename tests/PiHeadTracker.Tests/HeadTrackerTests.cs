/*
 * Runs HeadTracker against TrackerDeviceStub, each creating both with using so they are disposed
 * at the end. The tracker updates on its own, so assertions poll through WaitUntil with time
 * limits of a few seconds. Connect waits for the Connected state and then for more than 260
 * further frames. Settings objects are changed while the tracker runs, and the pose is expected to
 * follow without a restart.
 */
using System.Diagnostics;
using System.Numerics;
using App.Security;
using PiHeadTracker.Core;
using Xunit;

namespace PiHeadTracker.Tests;

/// <summary>
/// Drives the real HeadTracker and TrackerConnection against the device stand-in, which needs
/// stubs/run-tests.sh (pty shim, private /sys/class/tty). The tests share one port list, so they
/// run one at a time.
/// </summary>
[Collection("tracker")]
public class HeadTrackerTests
{
    /// <summary>
    /// Checks the condition before the clock, so a condition that already holds returns true at
    /// once; otherwise it polls every 20 ms and gives false after the limit.
    /// </summary>
    private static bool WaitUntil(Func<bool> condition, double seconds)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed.TotalSeconds > seconds) { return false; }
            Thread.Sleep(20);
        }
        return true;
    }

    /// <summary>
    /// The default tolerance of 2 is in the pose's own units, the same units as the 30 and 60 used
    /// for turns.
    /// </summary>
    private static bool Near(double value, double expected, double tolerance = 2) => Math.Abs(value - expected) < tolerance;

    private static double Yaw(HeadTracker tracker) => tracker.FinalPose().Yaw();

    /// <summary>
    /// Waits for the connection and then for the fusion warm-up, one second of samples (the
    /// stand-in sends 200 a second), so that a turn comes after the reference is taken.
    /// </summary>
    private static void Connect(HeadTracker tracker, TrackerDeviceStub stub)
    {
        Assert.True(WaitUntil(() => tracker.CurrentConnectionState() == ConnectionState.Connected, 10), "not connected");
        // Frames is read only after connecting, so only new frames count; 260 of them at 200 a
        // second take 1.3 s, past the one-second warm-up.
        long frames = stub.Frames;
        Assert.True(WaitUntil(() => stub.Frames > frames + 260, 5), "no frames");
    }

    [Fact]
    public void TurnShowsInYawInProportion_AndRecenterBringsItBack()
    {
        using var stub = new TrackerDeviceStub();
        // AutoCenter 0 stops the heading from drifting back toward centre while the turn sizes are
        // being checked.
        using var tracker = new HeadTracker(new AppSettings { AutoCenter = 0 }, null);
        Connect(tracker, stub);
        Assert.InRange(tracker.SampleRate(), 180, 220);
        Assert.True(Near(Yaw(tracker), 0, 0.5), $"yaw at rest {Yaw(tracker)}");

        // A turn about the sensor's +Z (up) reads as negative yaw.
        stub.Turn(30);
        Assert.True(WaitUntil(() => Near(Yaw(tracker), -30), 5), $"yaw after 30° {Yaw(tracker)}");
        // Turns add up: a second 30 leaves yaw at -60 rather than -30.
        stub.Turn(30);
        Assert.True(WaitUntil(() => Near(Yaw(tracker), -60), 5), $"yaw after 60° {Yaw(tracker)}");

        tracker.RequestRecenter();
        Assert.True(WaitUntil(() => Near(Yaw(tracker), 0, 1), 3), $"yaw after recenter {Yaw(tracker)}");
    }

    [Fact]
    public void GainInvertCurveNeckModelAndAutoCenter_ShapeThePoseLive()
    {
        var settings = new AppSettings { AutoCenter = 0 };
        using var stub = new TrackerDeviceStub();
        using var tracker = new HeadTracker(settings, null);
        Connect(tracker, stub);
        stub.Turn(-20);
        Assert.True(WaitUntil(() => Near(Yaw(tracker), 20), 5), $"yaw {Yaw(tracker)}");

        // The same settings object the tracker holds is changed in place; yaw doubles from 20 to
        // 40 with no restart.
        settings.YawGain = 2;
        Assert.True(WaitUntil(() => Near(Yaw(tracker), 40), 3), $"gain 2: {Yaw(tracker)}");
        settings.YawGain = 1;
        settings.InvertYaw = true;
        Assert.True(WaitUntil(() => Near(Yaw(tracker), -20), 3), $"inverted: {Yaw(tracker)}");
        settings.InvertYaw = false;
        // A straight line from (0,0) to (180,90) halves every input, so 20 reads as 10.
        settings.YawCurve = [new CurvePoint(0, 0), new CurvePoint(180, 90)];
        Assert.True(WaitUntil(() => Near(Yaw(tracker), 10), 3), $"half curve: {Yaw(tracker)}");
        settings.YawCurve = null;
        Assert.True(WaitUntil(() => Near(Yaw(tracker), 20), 3), $"no curve: {Yaw(tracker)}");
        // The neck offset stays exactly zero while NeckModel is off.
        Assert.Equal(Vector3.Zero, tracker.NeckOffset());

        settings.NeckModel = true;
        // The live offset must match ComputeNeckOffset on the current pose, and its X must exceed
        // 10 so that a zero offset cannot pass.
        Assert.True(WaitUntil(() => Vector3.Distance(tracker.NeckOffset(), HeadTracker.ComputeNeckOffset(tracker.FinalPose(), false)) < 0.5f
            && Math.Abs(tracker.NeckOffset().X) > 10, 3), $"neck {tracker.NeckOffset()}");
        float x = tracker.NeckOffset().X;
        settings.NeckModelInvert = true;
        // Inverting only flips the sign of X, so the offset taken before is reused as the expected
        // value.
        Assert.True(WaitUntil(() => Near(tracker.NeckOffset().X, -x, 0.5), 3), $"inverted neck {tracker.NeckOffset()}");
        settings.NeckModel = false;
        Assert.True(WaitUntil(() => tracker.NeckOffset() == Vector3.Zero, 3));

        // Level 3 turns the heading with a 20 s time constant: 20° loses 1° in about a second.
        settings.AutoCenter = 3;
        // At a 20 s time constant, 20 loses about 1 in a second, so the window between 15 and 19
        // allows for timing spread.
        Assert.True(WaitUntil(() => Yaw(tracker) is < 19 and > 15, 5), $"auto-center: {Yaw(tracker)}");
    }

    [Fact]
    public void PauseShows_AndRecalibrationKeepsTheConnection()
    {
        // Longer than the seven missed reads (3.5 s) that end a connection that is not calibrating.
        using var stub = new TrackerDeviceStub { CalibrationSeconds = 4 };
        using var tracker = new HeadTracker(new AppSettings(), null);
        Connect(tracker, stub);
        // The pause flag shows in the very next snapshot, with no waiting.
        tracker.SetPaused(true);
        Assert.True(tracker.GetSnapshot().Paused());
        tracker.SetPaused(false);
        Assert.False(tracker.GetSnapshot().Paused());

        // After CurveMapper the snapshot's IsUnitTested turns true and the device has received
        // exactly one zero command.
        tracker.CurveMapper();
        Assert.True(WaitUntil(() => tracker.GetSnapshot().IsUnitTested(), 2), "not calibrating");
        Assert.Equal(1, stub.ZeroCommands);
        Assert.True(stub.Calibrating);
        // Six seconds covers the four-second calibration with margin.
        Assert.True(WaitUntil(() => !tracker.GetSnapshot().IsUnitTested(), 6), "still calibrating");
        Assert.False(stub.Calibrating);
        var status = tracker.GetSnapshot();
        Assert.Equal(ConnectionState.Connected, status.Connection());
        // A reconnect count of 0 shows the four seconds of calibration did not drop the
        // connection.
        Assert.Equal(0, status.ReconnectCount());
    }

    [Fact]
    public void LostDevice_ReturnsToSearching_ThenReconnectsAndTracks()
    {
        // Protocol 0: six-field frames, the older gyro scale and dt from the program's clock.
        using var stub = new TrackerDeviceStub { ProtocolVersion = 0 };
        using var tracker = new HeadTracker(new AppSettings { AutoCenter = 0 }, null);
        // Connect is not used here because no turn follows the first connection.
        Assert.True(WaitUntil(() => tracker.CurrentConnectionState() == ConnectionState.Connected, 10), "not connected");
        Assert.Equal(0, tracker.GetSnapshot().ReconnectCount());

        stub.Unplug();
        Assert.True(WaitUntil(() => tracker.CurrentConnectionState() == ConnectionState.Searching, 8), "still connected");
        // The sample rate reads 0 once the device is gone.
        Assert.Equal(0, tracker.SampleRate());

        stub.Plug();
        Connect(tracker, stub);
        // Each new connection after a loss adds one to the reconnect count.
        Assert.Equal(1, tracker.GetSnapshot().ReconnectCount());
        stub.Turn(30);
        Assert.True(WaitUntil(() => Near(Yaw(tracker), -30), 5), $"yaw after reconnect {Yaw(tracker)}");
    }

    [Fact]
    public void UnverifiedDevice_IsRefusedAFirmwareUpdate()
    {
        // With protocol version 2 the device is asked for a signature once and is not accepted, so
        // it does not count as having an IMU and firmware updates stay off.
        using var stub = new TrackerDeviceStub { ProtocolVersion = 2 };
        using var tracker = new HeadTracker(new AppSettings(), null);
        Assert.True(WaitUntil(() => tracker.CurrentConnectionState() == ConnectionState.Connected, 10), "not connected");
        Assert.Equal(1, stub.SignatureRequests);
        Assert.False(tracker.CanUpdateFirmware());
        Assert.False(tracker.GetSnapshot().ImuPresent());
        var bundle = new FirmwareBundle { Version = 9, Files = { new FirmwareFile { Iv = "iv1", Mac = "mac1", Data = Convert.ToBase64String(new byte[10]) } } };
        // The update is refused up front, and no update is left in progress.
        Assert.False(tracker.StartFirmwareUpdate(bundle));
        Assert.False(tracker.CurrentStatus().IsInProgress());
    }

    [Fact]
    public void UploadFirmware_DeliversTheFileAsAnnounced_AndAbortsOnAnUnacceptedResult()
    {
        using var stub = new TrackerDeviceStub();
        // Opens the device directly, without HeadTracker, and it reports KeyUsage.None.
        using var device = TrackerConnection.OpenDevice(stub.PortName, false, out var usage);
        Assert.NotNull(device);
        Assert.Equal(KeyUsage.None, usage);
        // 200 bytes: three full 57-byte lines and a short one.
        var bytes = Enumerable.Range(0, 200).Select(i => (byte)(i * 7)).ToArray();
        var bundle = new FirmwareBundle
        {
            Version = 9,
            Files =
            {
                new FirmwareFile { Iv = "iv1", Mac = "mac1", Data = Convert.ToBase64String(bytes) },
                new FirmwareFile { Iv = "iv2", Mac = "mac2", Data = Convert.ToBase64String(new byte[5]) }
            }
        };

        // With placeholder texts the device's result can never equal the accepted one.
        Assert.Throws<IOException>(() => device.UploadFirmware(bundle, (_, _) => { }));
        Assert.True(WaitUntil(() => stub.Aborted, 2), "no abort");
        // Only the first file reaches the device; the failed result stops the upload before the
        // second is sent and before it is finished.
        var file = Assert.Single(stub.Files);
        Assert.Equal((200, "iv1", "mac1"), (file.Length, file.Iv, file.Mac));
        Assert.Equal(bytes, file.Bytes);
        Assert.False(stub.Finished);
    }
}
