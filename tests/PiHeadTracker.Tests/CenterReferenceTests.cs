/*
 * Checks that CenterReference reports zero bias while it is learning, takes the average of
 * identical still samples as its bias on the hundredth sample, keeps that bias through a
 * constant-rate turn, and returns to learning with zero bias on Reset.
 */
using System.Numerics;
using App.Security;
using Xunit;

namespace PiHeadTracker.Tests;

public class CenterReferenceTests
{
    [Fact]
    public void LearnsTheBiasWhileStill_AndHoldsItWhileMoving()
    {
        var center = new CenterReference();
        center.Reset();
        var bias = new Vector3(1f, -0.5f, 0.25f);
        // Ninety-nine identical samples are not yet enough, so the mode stays Learning and the
        // bias still reads exactly zero.
        for (int i = 0; i < 99; i++) center.Add(bias);
        Assert.Equal(CenterReference.Mode.Learning, center.CurrentMode());
        Assert.Equal(Vector3.Zero, center.Bias());

        center.Add(bias);
        Assert.Equal(CenterReference.Mode.Resting, center.CurrentMode());
        Assert.True(Vector3.Distance(bias, center.Bias()) < 1e-4f);

        // A steady turn is no rest, however slow and smooth: the learned bias is held.
        for (int i = 0; i < 300; i++) center.Add(bias + new Vector3(0, 0, 3));
        Assert.Equal(CenterReference.Mode.Steady, center.CurrentMode());
        Assert.True(Vector3.Distance(bias, center.Bias()) < 1e-4f);

        center.Reset();
        Assert.Equal(CenterReference.Mode.Learning, center.CurrentMode());
        Assert.Equal(Vector3.Zero, center.Bias());
    }
}
