/*
 * Draws and edits a response curve that maps head angle (X, 0 to maxIn) to output angle (Y, 0 to
 * maxOut), stored as knots sorted by X with the first knot pinned at (0,0). SetCurve loads the
 * knots. OnRender draws the grid, the labels, an identity reference line, the curve sampled
 * through CurvePresets.EvaluateCurve, the knots, an optional live marker and a drag readout.
 * Double-click adds a knot, dragging moves it between its neighbours, and right-click removes it.
 * Every edit goes through Changed, which repaints and raises CurveChanged, and consumers read the
 * result as a copied array through Points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using App.Security;
using PiHeadTracker.Core;

namespace PiHeadTracker;

public sealed class CurveEditor : FrameworkElement
{
    /// <summary>
    /// Gap in device-independent pixels between the control edge and the plot; left and bottom are
    /// wider to hold tick labels and the axis title.
    /// </summary>
    private const double PadL = 44, PadR = 16, PadT = 14, PadB = 34;
    private const double HandleR = 7;
    private static readonly Typeface Font = new("Segoe UI");
    /// <summary>
    /// Head angle to mark on the curve, or null to hide the marker; its sign is dropped when
    /// drawing.
    /// </summary>
    private double? _live;

    public event Action? CurveChanged;

    /// <summary>
    /// Kept sorted by X with (0,0) at index 0; drag and delete require an index above 0, so the
    /// origin can never move.
    /// </summary>
    private List<CurvePoint> _points = new();
    private double _maxIn = 90, _maxOut = 180;
    /// <summary>
    /// Index of the knot being dragged, or -1 when none is.
    /// </summary>
    private int _drag = -1;
    /// <summary>
    /// Index of the knot under the cursor, used for highlighting, or -1.
    /// </summary>
    private int _hover = -1;

    public CurveEditor()
    {
        Cursor = Cursors.Arrow;
        Focusable = false;
    }

    public CurvePoint[] Points => _points.ToArray();

    public void SetCurve(CurvePoint[] points, double maxIn, double maxOut)
    {
        // Sorting first lets the origin check look only at element 0. For example, [(30,50),(0,0)]
        // sorts to [(0,0),(30,50)] and nothing is inserted, while [(10,5)] gets (0,0) prepended.
        _points = points.OrderBy(p => p.X).ToList();
        if (_points.Count == 0 || _points[0].X != 0 || _points[0].Y != 0)
            _points.Insert(0, new CurvePoint(0, 0));
        _maxIn = maxIn; _maxOut = maxOut;
        // Old indices could point past the new list, so both are reset.
        _drag = _hover = -1;
        InvalidateVisual();
    }

    public double? LiveInput
    {
        get => _live;
        set { _live = value; InvalidateVisual(); }
    }

    // ---- geometry -----------------------------------------------------------------
    private Brush Res(string key) => (Brush)FindResource(key);

    /// <summary>
    /// The floor of 10 keeps the conversions from dividing by zero or flipping sign before the
    /// control has a real size.
    /// </summary>
    private Rect Plot => new(PadL, PadT, Math.Max(10, ActualWidth - PadL - PadR), Math.Max(10, ActualHeight - PadT - PadB));

    private Point ToScreen(double x, double y)
    {
        var r = Plot;
        // Linear map with Y flipped, and output capped at 105% of maxOut so an overshoot stays
        // just above the plot, where OnRender's clip trims it. With a plot width of 300 and maxIn
        // 90, x=45 lands 150 px right of the left edge.
        return new Point(r.Left + x / _maxIn * r.Width, r.Bottom - System.Math.Min(y, _maxOut * 1.05) / _maxOut * r.Height);
    }

    private (double x, double y) FromScreen(Point p)
    {
        var r = Plot;
        // The inverse of ToScreen without the cap, so points outside the plot give values below 0
        // or past the maxima; callers clamp them.
        return ((p.X - r.Left) / r.Width * _maxIn, (r.Bottom - p.Y) / r.Height * _maxOut);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var r = Plot;
        // The transparent fill makes the whole surface receive mouse input, not only the drawn
        // strokes.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));

        var grid = new Pen(Res("GridBrush"), 1);
        var axis = Res("DimBrush");
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        // Grid + tick labels
        for (var i = 0; i <= 6; i++)
        {
            var x = r.Left + r.Width * i / 6.0;
            var y = r.Bottom - r.Height * i / 6.0;
            dc.DrawLine(grid, new Point(x, r.Top), new Point(x, r.Bottom));
            dc.DrawLine(grid, new Point(r.Left, y), new Point(r.Right, y));
            // Six divisions give seven ticks per axis; with maxIn 90 the X labels read 0°, 15°, up
            // to 90°.
            Label(dc, $"{_maxIn * i / 6.0:0}°", new Point(x, r.Bottom + 6), axis, dpi, center: true);
            Label(dc, $"{_maxOut * i / 6.0:0}°", new Point(r.Left - 8, y - 8), axis, dpi, right: true);
        }
        Label(dc, Localizer.Translate("Head angle"), new Point(r.Right, r.Bottom + 20), axis, dpi, right: true);

        // Identity reference dash (input → same output, capped at max output)
        var dash = new Pen(axis, 1) { DashStyle = new DashStyle(new[] { 4.0, 4.0 }, 0) };
        // The y=x diagonal stops at the smaller maximum so it stays inside the plot.
        dc.DrawLine(dash, ToScreen(0, 0), ToScreen(Math.Min(_maxIn, _maxOut), Math.Min(_maxIn, _maxOut)));

        // The curve itself, sampled densely
        var pts = Points;
        var geom = new StreamGeometry();
        using (var ctx = geom.Open())
        {
            ctx.BeginFigure(ToScreen(0, CurvePresets.EvaluateCurve(pts, 0)), false, false);
            // A fixed 200 samples across 0..maxIn, however many knots there are; the shape between
            // knots comes from EvaluateCurve.
            const int steps = 200;
            for (var i = 1; i <= steps; i++)
            {
                var x = _maxIn * i / steps;
                ctx.LineTo(ToScreen(x, CurvePresets.EvaluateCurve(pts, x)), true, false);
            }
        }
        // The clip reaches 2 px beyond the plot so the 2.5 px stroke along the edges isn't cut in
        // half.
        dc.PushClip(new RectangleGeometry(new Rect(
            r.Left - 2, r.Top - 2, r.Width + 4, r.Height + 4)));
        dc.DrawGeometry(null, new Pen(Res("AccentBrush"), 2.5) { LineJoin = PenLineJoin.Round }, geom);
        dc.Pop();

        // Knots — the first knot is pinned to (0,0), so it's drawn but unmovable
        for (var i = 0; i < _points.Count; i++)
        {
            var p = ToScreen(_points[i].X, _points[i].Y);
            var fixedKnot = i == 0;
            var hot = i == _drag || i == _hover;
            dc.DrawEllipse(fixedKnot ? Res("DimBrush") : Res("PanelBrush"), new Pen(Res(fixedKnot ? "DimBrush" : "AccentBrush"), 2), p, hot ? HandleR + 2 : HandleR, hot ? HandleR + 2 : HandleR);
        }

        // Live head position
        if (_live is { } li)
        {
            // Takes the absolute angle so left and right turns map the same way; angles beyond
            // maxIn are pinned to the right edge.
            var x = Math.Min(Math.Abs(li), _maxIn);
            var y = CurvePresets.EvaluateCurve(pts, x);
            var p = ToScreen(x, y);
            var live = new Pen(Res("WarnBrush"), 1) { DashStyle = new DashStyle(new[] { 2.0, 3.0 }, 0) };
            dc.DrawLine(live, new Point(p.X, r.Bottom), p);
            dc.DrawLine(live, new Point(r.Left, p.Y), p);
            dc.DrawEllipse(Res("WarnBrush"), null, p, 5, 5);
            Label(dc, $"{Math.Abs(li):0}° → {y:0}°", new Point(p.X + 10, p.Y - 22), Res("WarnBrush"), dpi);
        }

        if (_drag > 0)
        {
            var dp = _points[_drag];
            Label(dc, $"{dp.X:0}° → {dp.Y:0}°", ToScreen(dp.X, dp.Y) + new Vector(12, 6), Res("TextBrush"), dpi);
        }
    }

    private void Label(DrawingContext dc, string text, Point at, Brush brush, double dpi, bool center = false, bool right = false)
    {
        var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Font, 11, brush, dpi);
        // center puts the text's midpoint on at.X and right puts its right edge there; otherwise
        // the left edge goes there.
        var x = center ? at.X - ft.Width / 2 : (right ? at.X - ft.Width : at.X);
        dc.DrawText(ft, new Point(x, at.Y));
    }

    // ---- interaction ----------------------------------------------------------------
    private int HitTest(Point p)
    {
        // Searches from the last knot so that where handles overlap, the knot with the higher X
        // wins; the hit radius adds 4 px of slack to the handle.
        for (var i = _points.Count - 1; i >= 0; i--)
            if ((ToScreen(_points[i].X, _points[i].Y) - p).Length <= HandleR + 4) return i;
        return -1;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var p = e.GetPosition(this);
        var hit = HitTest(p);
        // A double-click on empty space adds a knot whose Y is the curve's current value at that
        // X.
        if (e.ClickCount == 2 && hit < 0)
        {
            var (x, _) = FromScreen(p);
            // Rejects X at or below 1, at or past maxIn, or within 2 degrees of an existing knot,
            // which also leaves FindIndex below a single match.
            if (x > 1 && x < _maxIn * 1.0 && !_points.Any(q => Math.Abs(q.X - x) < 2))
            {
                var y = CurvePresets.EvaluateCurve(Points, x);
                _points.Add(new CurvePoint(x, y));
                _points.Sort((a, b) => a.X.CompareTo(b.X));
                // Finds the new knot again after sorting and starts dragging it, so the held
                // button can move it at once.
                _drag = _points.FindIndex(q => q.X == x);
                CaptureMouse();
                Changed();
            }
            return;
        }
        // A single press on a movable knot starts a drag; a press on the origin or on empty space
        // does nothing.
        if (hit > 0) { _drag = hit; CaptureMouse(); InvalidateVisual(); }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        if (_drag > 0 && e.LeftButton == MouseButtonState.Pressed)
        {
            var (x, y) = FromScreen(p);
            // Keep input monotone and outputs within sane bounds; snap to whole degrees.
            var minX = _points[_drag - 1].X + 1;
            var maxX = _drag < _points.Count - 1 ? _points[_drag + 1].X - 1 : _maxIn;
            var minY = _points[_drag - 1].Y;
            var maxY = _drag < _points.Count - 1 ? _points[_drag + 1].Y : _maxOut;
            // Math.Max guards Clamp, which throws when its minimum exceeds its maximum, as happens
            // when neighbours are only 1 degree apart.
            x = Math.Round(Math.Clamp(x, minX, Math.Max(minX, maxX)));
            y = Math.Round(Math.Clamp(y, minY, Math.Max(minY, maxY)));
            _points[_drag] = new CurvePoint(x, y);
            Changed();
            return;
        }
        var hot = HitTest(p);
        if (hot != _hover)
        {
            _hover = hot;
            // Only movable knots get the hand cursor; the pinned origin keeps the arrow.
            Cursor = hot > 0 ? Cursors.Hand : Cursors.Arrow;
            InvalidateVisual();
        }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        // Ends any drag wherever the button is released; mouse capture kept moves tracked outside
        // the control.
        _drag = -1;
        ReleaseMouseCapture();
        InvalidateVisual();
    }

    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
        var hit = HitTest(e.GetPosition(this));
        // At least the origin and one other knot always remain, and the origin itself is never
        // removable.
        if (hit > 0 && _points.Count > 2)
        {
            _points.RemoveAt(hit);
            _hover = -1;
            Changed();
        }
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        if (_hover != -1) { _hover = -1; InvalidateVisual(); }
    }

    private void Changed()
    {
        InvalidateVisual();
        // Raised for double-click adds, drags and right-click deletes; SetCurve and LiveInput only
        // repaint.
        CurveChanged?.Invoke();
    }
}
