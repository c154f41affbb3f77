/*
 * Checks the GameDetector frame writer and its two Decay overloads. At reads a little-endian float
 * at a byte offset, which is how the 60-byte frame is inspected: an unsigned counter at 0, a zero
 * int at 4, then nine floats from offset 12. Degrees go in and radians come out, with two of the
 * three angles negated.
 */
using System.Buffers.Binary;
using System.Numerics;
using App.Security;
using Xunit;

namespace PiHeadTracker.Tests;

public class GameDetectorTests
{
    private static float At(byte[] frame, int offset) => BinaryPrimitives.ReadSingleLittleEndian(frame.AsSpan(offset));

    [Fact]
    public void WriteFrame_PutsCounterRadiansRawAndNeckAtTheirOffsets_WithYawAndRollPositiveLeft()
    {
        var frame = new byte[60];
        GameDetector.WriteFrame(frame, 7, new HeadPose(90, -45, 30), new HeadPose(180, 10, -90), new Vector3(1, -2, 3));

        Assert.Equal(7u, BinaryPrimitives.ReadUInt32LittleEndian(frame));
        Assert.Equal(0, BinaryPrimitives.ReadInt32LittleEndian(frame.AsSpan(4)));
        // The tracker's right turn and right tilt are the block's negative yaw and roll; pitch keeps its sign.
        float[] expected = [-MathF.PI / 2, -MathF.PI / 4, -MathF.PI / 6, 1, -2, 3, -MathF.PI, MathF.PI / 18, MathF.PI / 2];
        for (int i = 0; i < expected.Length; i++) Assert.Equal(expected[i], At(frame, 12 + 4 * i), 5);
    }

    [Fact]
    public void Decay_HalvesTowardCentreAndEndsAtExactlyZero()
    {
        var pose = GameDetector.Decay(new HeadPose(40, -20, 0));
        Assert.Equal((20.0, -10.0, 0.0), (pose.Yaw(), pose.Pitch(), pose.Roll()));
        Assert.Equal(new Vector3(5, -1, 0), GameDetector.Decay(new Vector3(10, -2, 0)));

        var neck = new Vector3(100, -100, 50);
        // Twenty halvings of 100 would leave about 1e-4, so the exact-zero assertions require
        // Decay to land on zero rather than halve forever.
        for (int i = 0; i < 20; i++) { pose = GameDetector.Decay(pose); neck = GameDetector.Decay(neck); }
        Assert.Equal((0.0, 0.0, 0.0), (pose.Yaw(), pose.Pitch(), pose.Roll()));
        Assert.Equal(Vector3.Zero, neck);
    }
}
