/*
 * Cleans, builds and evaluates piecewise-cubic response curves of CurvePoint knots for a named
 * axis. GetAxisLimits gives the bounds that the presets scale and NormalizeCurve clamps to, and
 * EvaluateCurve maps a signed input through Interpolate, whose knot slopes come from Tangent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Localization;
using PiHeadTracker.Core;

namespace App.Security;

public static class CurvePresets
{
    public static (double YawRange, double PitchRange) GetAxisLimits(string axis) => axis switch
    {
        _ when axis == StringTable.Text28() => (90.0, 180.0),
        _ when axis == StringTable.Text29() => (60.0, 90.0),
        _ => (45.0, 90.0)
    };

    /// <summary>
    /// Example with the default limits (45, 90): (50,100),(10,5),(20,3) become
    /// (0,0),(10,5),(20,5),(45,90) after clamping, sorting, anchoring at the origin and lifting the
    /// dip.
    /// </summary>
    public static CurvePoint[]? NormalizeCurve(CurvePoint[]? points, string axis)
    {
        if (points == null || points.Length < 2) { return null; }
        (double maxX, double maxY) = GetAxisLimits(axis);
        // Among points whose X matches to three decimals, only the first after sorting is kept.
        List<CurvePoint> result = points.Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y))
            .Select(p => new CurvePoint(Math.Clamp(p.X, 0d, maxX), Math.Clamp(p.Y, 0d, maxY)))
            .OrderBy(p => p.X).DistinctBy(p => Math.Round(p.X, 3)).ToList();
        if (result.Count == 0 || result[0].X > 0) { result.Insert(0, new CurvePoint(0, 0)); } else { result[0] = new CurvePoint(0, 0); }
        // Points that all clamp to X = 0 leave only the origin here and give null.
        if (result.Count < 2) { return null; }
        for (int i = 1; i < result.Count; i++)
        {
            // Carrying the previous Y forward makes Y non-decreasing, so no segment slopes
            // downward.
            if (result[i].Y < result[i - 1].Y) { result[i] = result[i] with { Y = result[i - 1].Y }; }
        }
        return result.ToArray();
    }

    public static CurvePoint[] CreateLinearCurve(string axis)
    {
        double range = GetAxisLimits(axis).YawRange;
        return new[] { new CurvePoint(0, 0), new CurvePoint(range, range) };
    }

    public static CurvePoint[] CreateEaseCurve(string axis)
    {
        double range = GetAxisLimits(axis).YawRange;
        return new[] { new CurvePoint(0, 0), new CurvePoint(range * .15, range * .04), new CurvePoint(range * .5, range * .38), new CurvePoint(range, range) };
    }

    public static CurvePoint[] CreateBoundedCurve(string axis)
    {
        (double rangeX, double rangeY) = GetAxisLimits(axis);
        // X and Y scale by separate limits here, unlike the two presets above.
        return new[] { new CurvePoint(0, 0), new CurvePoint(rangeX * .2, rangeY * .25), new CurvePoint(rangeX * .5, rangeY * .7), new CurvePoint(rangeX, rangeY) };
    }

    public static double EvaluateCurve(CurvePoint[]? curve, double value)
    {
        if (curve == null || curve.Length < 2) { return value; }
        // Negative input is mirrored: -10 maps to minus the curve's value at 10.
        double mapped = Interpolate(curve, Math.Abs(value));
        return value < 0 ? -mapped : mapped;
    }

    public static double Interpolate(CurvePoint[] curve, double x)
    {
        int count = curve.Length;
        if (x <= curve[0].X) { return curve[0].Y; }
        // Beyond the last knot the last segment's line is extended, so output follows that line
        // instead of stopping at the last knot's Y.
        if (x >= curve[count - 1].X)
        {
            CurvePoint previous = curve[count - 2], last = curve[count - 1];
            double slope = last.X > previous.X ? (last.Y - previous.Y) / (last.X - previous.X) : 0;
            return last.Y + slope * (x - last.X);
        }
        int segment = 0;
        // x is below the last knot at this point, so this scan stops by the final segment.
        while (x > curve[segment + 1].X) { segment++; }
        double width = curve[segment + 1].X - curve[segment].X;
        if (width <= 1e-9) { return curve[segment + 1].Y; }
        double tangentStart = Tangent(curve, segment), tangentEnd = Tangent(curve, segment + 1);
        double t = (x - curve[segment].X) / width, t2 = t * t, t3 = t2 * t;
        return (2 * t3 - 3 * t2 + 1) * curve[segment].Y + (t3 - 2 * t2 + t) * width * tangentStart
             + (-2 * t3 + 3 * t2) * curve[segment + 1].Y + (t3 - t2) * width * tangentEnd;
    }

    private static double Tangent(CurvePoint[] curve, int index)
    {
        int count = curve.Length;
        double Slope(int i) => curve[i + 1].X > curve[i].X ? (curve[i + 1].Y - curve[i].Y) / (curve[i + 1].X - curve[i].X) : 0;
        if (index == 0) { return Slope(0); }
        if (index == count - 1) { return Slope(count - 2); }
        double left = Slope(index - 1), right = Slope(index);
        // Opposite-signed or zero neighbour slopes give a flat tangent, which also keeps the
        // division below from dividing by zero.
        if (left * right <= 0) { return 0; }
        double widthBefore = curve[index].X - curve[index - 1].X, widthAfter = curve[index + 1].X - curve[index].X;
        double weightLeft = 2 * widthAfter + widthBefore, weightRight = widthAfter + 2 * widthBefore;
        // Weighted harmonic mean: slopes 1 over width 10 and 3 over width 20 give weights 50 and
        // 40 and a tangent of 90 / 63.3 ≈ 1.42.
        return (weightLeft + weightRight) / (weightLeft / left + weightRight / right);
    }
}
