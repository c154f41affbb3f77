/*
 * Exercises the two static CurvePresets helpers: NormalizeCurve, which turns a raw point list and
 * a name into a cleaned curve or null, and EvaluateCurve, which maps an input through such a
 * curve. The name picks the clamping limits, as the "other" and "Text28" cases show.
 */
using App.Security;
using PiHeadTracker.Core;
using Xunit;

namespace PiHeadTracker.Tests;

public class CurvePresetsTests
{
    [Fact]
    public void NormalizeCurve_CleansPoints()
    {
        // Default limits (45, 90): NaN dropped, points clamped, the X=0 point pinned to (0,0), Y made non-decreasing.
        var r = CurvePresets.NormalizeCurve([new(30, 20), new(10, 40), new(double.NaN, 5), new(100, 200), new(-5, 3)], "other");
        // Traced: (-5,3) becomes the pinned (0,0); (30,20) is raised to 40 so it does not fall
        // below (10,40); (100,200) is clamped to (45,90).
        Assert.Equal([new(0, 0), new(10, 40), new(30, 40), new(45, 90)], r!);
        // A start above X=0 gets (0,0) inserted; Text28 uses the limits (90, 180).
        r = CurvePresets.NormalizeCurve([new(10, 5), new(100, 200)], "Text28");
        Assert.Equal([new(0, 0), new(10, 5), new(90, 180)], r!);
    }

    [Fact]
    public void NormalizeCurve_TooFewPoints_ReturnsNull()
    {
        Assert.Null(CurvePresets.NormalizeCurve(null, "x"));
        Assert.Null(CurvePresets.NormalizeCurve([new(5, 5)], "x"));
        // A second point only 0.0001 past the first still yields null, so nearly coincident X
        // values do not count as two points.
        Assert.Null(CurvePresets.NormalizeCurve([new(0, 5), new(0.0001, 7)], "x"));
    }

    [Fact]
    public void NormalizeCurve_AllPointsNonFinite_ReturnsNull()
    {
        Assert.Null(CurvePresets.NormalizeCurve([new(double.NaN, 1), new(2, double.PositiveInfinity)], "x"));
    }

    [Fact]
    public void EvaluateCurve_MirrorsNegativeInputAndExtrapolatesLastSegment()
    {
        CurvePoint[] c = [new(0, 0), new(10, 10), new(20, 40)];
        Assert.Equal(-10, CurvePresets.EvaluateCurve(c, -10), 9);
        // Past X=20 the last segment's slope of 3 (30 over 10) carries on: 40 + 10·3 = 70, and -30
        // gives the mirrored -70.
        Assert.Equal(70, CurvePresets.EvaluateCurve(c, 30), 9);
        Assert.Equal(-70, CurvePresets.EvaluateCurve(c, -30), 9);
    }
}
