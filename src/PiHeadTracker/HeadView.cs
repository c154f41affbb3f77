using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace PiHeadTracker;

// A head built from triangle meshes rather than imported geometry: an
// ellipsoid is its unit sphere scaled by three axis radii, and the headband
// and floor ring are swept circles.
//
// Pitch is negated and roll negated when posed. WPF's Z axis is toward the
// camera, so a rotation about +X would pitch the wrong way and one about +Z
// would roll it the wrong way.
public sealed class HeadView : Viewport3D
{
    private readonly AxisAngleRotation3D _yaw =
        new(new Vector3D(0, 1, 0), 0);
    private readonly AxisAngleRotation3D _pitch =
        new(new Vector3D(1, 0, 0), 0);
    private readonly AxisAngleRotation3D _roll =
        new(new Vector3D(0, 0, 1), 0);

    public HeadView()
    {
        ClipToBounds = true;
        IsHitTestVisible = false;

        // The look direction runs from the eye toward a point slightly below the origin, at 1.5 -
        // 1.62 = -0.12, so the head sits a little above centre.
        Camera = new PerspectiveCamera(new Point3D(0, 1.5, 8.2),
            new Vector3D(0, -1.62, -8.2), new Vector3D(0, 1, 0), 30);

        var lights = new Model3DGroup();
        lights.Children.Add(new AmbientLight(Color.FromRgb(80, 86, 96)));
        lights.Children.Add(new DirectionalLight(
            Color.FromRgb(232, 236, 240), new Vector3D(-0.5, -0.6, -1)));
        lights.Children.Add(new DirectionalLight(
            Color.FromRgb(48, 96, 112), new Vector3D(0.8, 0.1, -0.4)));
        Children.Add(new ModelVisual3D { Content = lights });

        Model3DGroup head = BuildHead();
        var posed = new Transform3DGroup();
        // Transforms in a group apply in order: roll, then pitch, then yaw, each about a fixed
        // world axis. Reordering changes the combined pose.
        posed.Children.Add(new RotateTransform3D(_roll));
        posed.Children.Add(new RotateTransform3D(_pitch));
        posed.Children.Add(new RotateTransform3D(_yaw));
        head.Transform = posed;
        Children.Add(new ModelVisual3D { Content = head });

        // The floor ring gets its own visual without the posed transform, so it never turns.
        Children.Add(new ModelVisual3D { Content = BuildFloorRing() });
    }

    public void SetPose(double yaw, double pitch, double roll)
    {
        _yaw.Angle = yaw;
        // Negating here is what the class comment's sign convention depends on; the rotations
        // themselves use positive axes.
        _pitch.Angle = -pitch;
        _roll.Angle = -roll;
    }

    // MARK: Geometry

    private static Model3DGroup BuildHead()
    {
        Material skin = Material(Color.FromRgb(91, 102, 117), 0.25);
        Material dark = Material(Color.FromRgb(28, 34, 43), 0.4);
        var eyeLens = new MaterialGroup();
        eyeLens.Children.Add(new DiffuseMaterial(
            new SolidColorBrush(Color.FromRgb(34, 211, 238))));
        eyeLens.Children.Add(new EmissiveMaterial(
            new SolidColorBrush(Color.FromArgb(96, 34, 211, 238))));
        eyeLens.Children.Add(new SpecularMaterial(Brushes.White, 40));

        var head = new Model3DGroup();
        head.Children.Add(Ellipsoid(new Point3D(0, 0, 0), new Vector3D(0.8, 0.98, 0.92), skin));
        head.Children.Add(Ellipsoid(new Point3D(0, -0.98, -0.18), new Vector3D(0.32, 0.38, 0.32), skin));
        head.Children.Add(Ellipsoid(new Point3D(0, -0.06, 0.88), new Vector3D(0.08, 0.13, 0.19), skin));
        head.Children.Add(Ellipsoid(new Point3D(-0.27, 0.18, 0.79), new Vector3D(0.09, 0.06, 0.05), dark));
        head.Children.Add(Ellipsoid(new Point3D(0.27, 0.18, 0.79), new Vector3D(0.09, 0.06, 0.05), dark));
        head.Children.Add(Ellipsoid(new Point3D(-0.84, -0.02, 0), new Vector3D(0.16, 0.34, 0.3), dark));
        head.Children.Add(Ellipsoid(new Point3D(0.84, -0.02, 0), new Vector3D(0.16, 0.34, 0.3), dark));
        head.Children.Add(Ellipsoid(new Point3D(-0.95, -0.02, 0), new Vector3D(0.05, 0.26, 0.23), eyeLens));
        head.Children.Add(Ellipsoid(new Point3D(0.95, -0.02, 0), new Vector3D(0.05, 0.26, 0.23), eyeLens));
        // A headband arching over the top of the head between the ear pieces.
        head.Children.Add(Arc(0.9, 0.06, 8, 172, 1.18, 0, dark));
        // A small box on top of the head.
        head.Children.Add(Box(new Point3D(0, 1.1, 0), new Vector3D(0.3, 0.1, 0.22), eyeLens));
        return head;
    }

    // A thin horizontal ring below the head. It is not posed, so it stays
    // still as a reference while the head turns. Translucent so it does not
    // crowd the image.
    private static Model3D BuildFloorRing()
    {
        var mat = new DiffuseMaterial(new SolidColorBrush(Color.FromArgb(80, 42, 49, 60)));
        // From 0 to 360 degrees the first and last rings land in the same place, so the loop
        // closes without a seam gap.
        var ring = Arc(1.5, 0.015, 0, 360, 1, 0, mat, flat: true);
        ring.Transform = new TranslateTransform3D(0, -1.45, 0);
        return ring;
    }

    private static Material Material(Color c, double specular)
    {
        var group = new MaterialGroup();
        group.Children.Add(new DiffuseMaterial(new SolidColorBrush(c)));
        group.Children.Add(new SpecularMaterial(
            new SolidColorBrush(Color.FromArgb((byte)(255 * specular), 255, 255, 255)), 25));
        return group;
    }

    // An ellipsoid as a lat/long grid. The normal at a point is the unit
    // sphere direction divided by the radii, normalized.
    private static GeometryModel3D Ellipsoid(Point3D c, Vector3D r,
        Material mat, int slices = 36, int stacks = 24)
    {
        var g = new MeshGeometry3D();
        for (int stack = 0; stack <= stacks; stack++)
        {
            // phi runs from 0 at the top pole (y = +r.Y) to π at the bottom. Each row has slices +
            // 1 vertices, so the last one duplicates the first at 2π.
            double phi = Math.PI * stack / stacks;
            for (int slice = 0; slice <= slices; slice++)
            {
                double theta = 2 * Math.PI * slice / slices;
                var sphere = new Vector3D(
                    Math.Sin(phi) * Math.Sin(theta),
                    Math.Cos(phi),
                    Math.Sin(phi) * Math.Cos(theta));
                g.Positions.Add(new Point3D(
                    c.X + r.X * sphere.X,
                    c.Y + r.Y * sphere.Y,
                    c.Z + r.Z * sphere.Z));
                // Dividing by the radii gives the gradient direction of the ellipsoid surface.
                // Radii of zero would give infinite or NaN normals.
                var normal = new Vector3D(sphere.X / r.X, sphere.Y / r.Y, sphere.Z / r.Z);
                normal.Normalize();
                g.Normals.Add(normal);
            }
        }
        for (int stack = 0; stack < stacks; stack++)
        {
            for (int slice = 0; slice < slices; slice++)
            {
                // The row stride is slices + 1 because of the duplicated seam vertex; b is the
                // same column one row further down.
                int a = stack * (slices + 1) + slice;
                int b = a + slices + 1;
                g.TriangleIndices.Add(a);
                g.TriangleIndices.Add(b);
                g.TriangleIndices.Add(a + 1);
                g.TriangleIndices.Add(a + 1);
                g.TriangleIndices.Add(b);
                g.TriangleIndices.Add(b + 1);
            }
        }
        g.Freeze();
        return new GeometryModel3D(g, mat);
    }

    // An arc of radius `radius` from `from` to `to` degrees, stretched by
    // `scaleY` and lifted by `offsetY`, swept into a tube of radius `tube`.
    // The ends are left open and the back faces are drawn as well.
    private static GeometryModel3D Arc(double radius, double tube,
        double from, double to, double scaleY, double offsetY,
        Material mat, bool flat = false, int segments = 64, int sides = 12)
    {
        var g = new MeshGeometry3D();
        for (int i = 0; i <= segments; i++)
        {
            // Angles go in as degrees and are converted to radians here; i runs to segments
            // inclusive, so segments + 1 rings are built.
            double angle = (from + (to - from) * i / segments) * Math.PI / 180;
            var centre = new Vector3D(
                radius * Math.Cos(angle),
                radius * Math.Sin(angle) * scaleY + offsetY,
                0);
            var radial = new Vector3D(Math.Cos(angle), Math.Sin(angle), 0);
            var depth = new Vector3D(0, 0, 1);
            for (int side = 0; side <= sides; side++)
            {
                double phi = 2 * Math.PI * side / sides;
                // Each tube cross-section lies in the plane of the radial direction and Z. This
                // matches the circle's true normal only when scaleY is 1, so the headband's
                // normals are approximate.
                Vector3D around = radial * Math.Cos(phi) + depth * Math.Sin(phi);
                Vector3D p = centre + around * tube;
                if (flat)
                {
                    // The circle lies in a flat plane for the floor ring,
                    // which rests horizontal in world space.
                    p = new Vector3D(p.X, p.Z, p.Y);
                    around = new Vector3D(around.X, around.Z, around.Y);
                }
                g.Positions.Add(new Point3D(p.X, p.Y, p.Z));
                g.Normals.Add(around);
            }
        }
        for (int i = 0; i < segments; i++)
        {
            for (int side = 0; side < sides; side++)
            {
                int a = i * (sides + 1) + side;
                int b = a + sides + 1;
                g.TriangleIndices.Add(a);
                g.TriangleIndices.Add(a + 1);
                g.TriangleIndices.Add(b);
                g.TriangleIndices.Add(a + 1);
                g.TriangleIndices.Add(b + 1);
                g.TriangleIndices.Add(b);
            }
        }
        g.Freeze();
        // Setting BackMaterial makes faces seen from behind render too, so the winding order of
        // the tube does not matter.
        return new GeometryModel3D(g, mat) { BackMaterial = mat };
    }

    private static GeometryModel3D Box(Point3D c, Vector3D size, Material mat)
    {
        var g = new MeshGeometry3D();
        double hx = size.X / 2, hy = size.Y / 2, hz = size.Z / 2;
        Vector3D[] faces =
        [
            new(0, 0, 1), new(0, 0, -1), new(1, 0, 0),
            new(-1, 0, 0), new(0, 1, 0), new(0, -1, 0)
        ];
        // Each face: its outward normal followed by two half-side vectors
        // lying in the face's plane.
        foreach (var (normal, tangent, tangent2) in new[]
        {
            (faces[0], new Vector3D(hx, 0, 0), new Vector3D(0, hy, 0)),
            (faces[1], new Vector3D(-hx, 0, 0), new Vector3D(0, hy, 0)),
            (faces[2], new Vector3D(0, 0, -hz), new Vector3D(0, hy, 0)),
            (faces[3], new Vector3D(0, 0, hz), new Vector3D(0, hy, 0)),
            (faces[4], new Vector3D(hx, 0, 0), new Vector3D(0, 0, -hz)),
            (faces[5], new Vector3D(hx, 0, 0), new Vector3D(0, 0, hz))
        })
        {
            // The face centre is the box centre pushed out by half the size along the normal; 0.1
            // tall puts the top face at y = 1.15.
            Vector3D centre = (Vector3D)c + new Vector3D(
                normal.X * hx, normal.Y * hy, normal.Z * hz);
            int start = g.Positions.Count;
            foreach (var (u, v) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
            {
                g.Positions.Add((Point3D)(centre + tangent * u + tangent2 * v));
                g.Normals.Add(normal);
            }
            // Two triangles, 0-1-2 and 0-2-3, cover the quad whose corners run in (u, v) order.
            foreach (int i in new[] { 0, 1, 2, 0, 2, 3 })
            {
                g.TriangleIndices.Add(start + i);
            }
        }
        g.Freeze();
        return new GeometryModel3D(g, mat);
    }
}
