using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace BrateRix.RebarStudio.UI.ColumnRebar;

/// <summary>
/// Builds a real-time 3D mesh of a column and its rebar cage from the current
/// view-model values. No Revit or document access: everything is derived from the
/// picked dimensions and bar choices, so the preview updates on every change.
/// </summary>
public static class RebarPreviewBuilder
{
    /// <summary>Model units are metres (internally all math converts to metres).</summary>
    private const double U = 0.001; // millimetres to metres

    private const int Sides = 8; // polygon facets per bar

    private static readonly Material MainMat = Mat(Color.FromRgb(0xF7, 0x67, 0x07));
    private static readonly Material StirMat = Mat(Color.FromRgb(0x33, 0x9A, 0xF0));
    private static readonly Material TieMat = Mat(Color.FromRgb(0x74, 0xC0, 0xFC));
    private static readonly Material DowelMat = Mat(Color.FromRgb(0x37, 0xB2, 0x4D));
    private static readonly Material EdgeMat = Mat(Color.FromRgb(0xAE, 0xB7, 0xC4), false);
    private static readonly Material ConcreteMat = Glass(Color.FromArgb(0x2A, 0xC9, 0xD0, 0xDB));
    private static readonly Material FootingMat = Glass(Color.FromArgb(0x1C, 0x8C, 0x96, 0xA6));

    public static Model3DGroup Build(ColumnRebarViewModel vm)
    {
        var group = new Model3DGroup();
        double cw = vm.ColumnWidthMm;
        double cd = vm.ColumnDepthMm;
        double ch = vm.ColumnHeightMm;
        double fd = vm.FootingDepthMm;
        var main = vm.MainBar;
        var hoop = vm.StirrupBar;
        var dowel = vm.DowelBar;
        // Without all three bar choices, nothing can be placed, so an empty group is returned.
        if (main is null || hoop is null || dowel is null) return group;

        // Bar centres sit in from the face by cover, the full hoop diameter and half the main bar.
        // For example, cover 40, hoop 10 and main 20 give 60, so a 400 mm wide column has halfX =
        // 140.
        double barInset = vm.CoverMm + hoop.DiameterMm + main.DiameterMm / 2.0;
        double halfX = cw / 2.0 - barInset;
        double halfY = cd / 2.0 - barInset;

        // Bar positions around the section (matching the geometry the generator creates).
        var pos = new List<(double X, double Y)>();
        for (int i = 0; i < vm.BarsOnXFaces; i++)
        {
            // X-face bars include both corners and are evenly spaced. For example, 3 bars with
            // halfX 140 sit at -140, 0 and 140.
            double x = -halfX + 2.0 * halfX * i / (vm.BarsOnXFaces - 1);
            pos.Add((x, -halfY));
            pos.Add((x, halfY));
        }
        for (int j = 1; j <= vm.BarsOnYFaces; j++)
        {
            // Y-face bars skip the corners, which the X faces already placed, so N bars split the
            // side into N+1 gaps. For example, 2 bars with halfY 140 sit at about -46.7 and 46.7.
            double y = -halfY + 2.0 * halfY * j / (vm.BarsOnYFaces + 1);
            pos.Add((-halfX, y));
            pos.Add((halfX, y));
        }

        // ---- Vertical main bars (with top / bottom L hooks) ----
        if (vm.ShowMain)
        {
            var mesh = new MeshGeometry3D();
            double r = main.DiameterMm / 2.0;
            foreach (var (x, y) in pos)
            {
                var path = new List<Point3D>();
                // The hook runs 12 bar diameters toward the section centre, 40 mm in from the
                // column end.
                if (vm.BottomHook != "None") path.Add(Inward(x, y, 12.0 * main.DiameterMm, 40));
                path.Add(P(x, y, 40));
                path.Add(P(x, y, ch - 40));
                if (vm.TopHook != "None") path.Add(Inward(x, y, 12.0 * main.DiameterMm, ch - 40));
                AddPolyline(mesh, path, r * U);
            }

            group.Children.Add(Geo(mesh, MainMat));
        }

        // ---- Perimeter hoops plus inner ties at each level ----
        if (vm.ShowStirrups)
        {
            var hoopMesh = new MeshGeometry3D();
            var tieMesh = new MeshGeometry3D();
            double r = hoop.DiameterMm / 2.0;
            double hx = cw / 2.0 - vm.CoverMm - r;
            double hy = cd / 2.0 - vm.CoverMm - r;
            // These are the X-face bar positions without the two corners, using the same formula
            // as the bar layout so the ties line up with real bars.
            var innerX = Enumerable.Range(1, Math.Max(0, vm.BarsOnXFaces - 2)).Select(i => -halfX + 2.0 * halfX * i / (vm.BarsOnXFaces - 1)).ToList();
            var innerY = Enumerable.Range(1, vm.BarsOnYFaces).Select(j => -halfY + 2.0 * halfY * j / (vm.BarsOnYFaces + 1)).ToList();

            foreach (double z in vm.StirrupLevels())
            {
                AddPolyline(hoopMesh, new List<Point3D>
                {
                    P(-hx, -hy, z), P(hx, -hy, z), P(hx, hy, z), P(-hx, hy, z)
                }, r * U, closed: true);
                // This depends on the enum order: every shape declared at or after HoopYTies also
                // gets the X-direction ties.
                if (vm.StirrupShape >= StirrupShape.HoopYTies)
                    foreach (double x in innerX)
                        AddPolyline(tieMesh, new List<Point3D> { P(x, -hy, z + 2 * r), P(x, hy, z + 2 * r) }, r * U);
                if (vm.StirrupShape == StirrupShape.HoopXYTies)
                    foreach (double y in innerY)
                        AddPolyline(tieMesh, new List<Point3D> { P(-hx, y, z + 4 * r), P(hx, y, z + 4 * r) }, r * U);
            }

            group.Children.Add(Geo(hoopMesh, StirMat));
            if (tieMesh.Positions.Count > 0) group.Children.Add(Geo(tieMesh, TieMat));
        }

        // ---- Dowels below the column with 260 mm hooks ----
        if (vm.ShowDowels && vm.CreateDowels)
        {
            var mesh = new MeshGeometry3D();
            double r = dowel.DiameterMm / 2.0;
            // Dowels stop 75 mm above the footing bottom.
            double zEnd = -fd + 75.0;
            foreach (var (x, y) in pos)
            {
                // Each dowel is pulled toward the section centre by main radius + dowel radius + 2
                // mm so it sits beside its main bar instead of inside it. For example, main 20 and
                // dowel 16 give 10 + 8 + 2 = 20 mm.
                var (mx, my) = Shift(x, y, -(main.DiameterMm / 2.0 + r + 2.0));
                var path = new List<Point3D>();
                if (vm.DowelShape == DowelShape.LBend)
                {
                    var (ix, iy) = Shift(mx, my, 260.0);
                    path.Add(P(ix, iy, zEnd));
                }
                path.Add(P(mx, my, zEnd));
                // Dowels rise to the lap length above the column base at z = 0.
                path.Add(P(mx, my, vm.LapLengthMm));
                AddPolyline(mesh, path, r * U);
            }

            group.Children.Add(Geo(mesh, DowelMat));
        }

        // ---- Column concrete and footing outlines ----
        if (vm.ShowConcrete)
        {
            var outline = new MeshGeometry3D();
            AddBoxEdges(outline, -cw / 2, cw / 2, -cd / 2, cd / 2, 0, ch, 2.5);
            group.Children.Add(Geo(outline, EdgeMat));
        }

        if (vm.ShowFooting)
            group.Children.Add(Box(-750, 750, -850, 850, -fd, 0, FootingMat));

        // Translucent boxes are added after the opaque bars and outline, because WPF blends
        // transparency in draw order and earlier geometry must already be there to show through.
        if (vm.ShowConcrete)
            group.Children.Add(Box(-cw / 2.0, cw / 2.0, -cd / 2.0, cd / 2.0, 0, ch, ConcreteMat));

        // Freezing makes the group immutable, so it can be handed to the view without copying.
        group.Freeze();
        return group;
    }

    /// <summary>
    /// A ground-plane reference: a coarse 500mm reference grid drawn below the footing
    /// (located relative to the footing depth) so the 3D view has a stable sense of
    /// scale and position. Distinct, desaturated lines so it never reads as geometry.
    /// </summary>
    public static Model3D Grid(double footingDepthMm)
    {
        var mesh = new MeshGeometry3D();
        double half = 1500.0; // 3000 square ref grid, plenty for a 600 column
        // The grid sits 1 mm below the footing underside to avoid z-fighting with that face.
        double z = -footingDepthMm - 1.0;
        for (double v = -half; v <= half; v += 500)
        {
            AddPolyline(mesh, new List<Point3D> { P(v, -half, z), P(v, half, z) }, 0.0025);
            AddPolyline(mesh, new List<Point3D> { P(-half, v, z), P(half, v, z) }, 0.0025);
        }

        var g = Geo(mesh, Mat(Color.FromRgb(0x3A, 0x42, 0x4F), false));
        g.Freeze();
        return g;
    }

    // ---------------- math and mesh helpers ----------------

    private static Point3D P(double x, double y, double z) => new(x * U, y * U, z * U);

    private static (double X, double Y) Shift(double x, double y, double outward)
    {
        double m = Math.Sqrt(x * x + y * y);
        // A point at the section centre has no outward direction, so it is returned unchanged
        // instead of dividing by zero.
        return m < 1e-6 ? (x, y) : (x + x / m * outward, y + y / m * outward);
    }

    private static Point3D Inward(double x, double y, double len, double z)
    {
        var p = Shift(x, y, -len);
        return P(p.X, p.Y, z);
    }

    private static Material Mat(Color c, bool specular = true)
    {
        var g = new MaterialGroup();
        g.Children.Add(new DiffuseMaterial(new SolidColorBrush(c)));
        if (specular) g.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromArgb(0x60, 0xFF, 0xFF, 0xFF)), 40));
        g.Freeze();
        return g;
    }

    private static Material Glass(Color c)
    {
        var m = new DiffuseMaterial(new SolidColorBrush(c));
        m.Freeze();
        return m;
    }

    private static GeometryModel3D Geo(MeshGeometry3D m, Material mat)
    {
        m.Freeze();
        // The back material makes every face visible from either side, so triangle winding does
        // not matter.
        return new GeometryModel3D(m, mat) { BackMaterial = mat };
    }

    /// <summary>A translucent concrete/footing block, drawn as a flat box.</summary>
    private static GeometryModel3D Box(double x0, double x1, double y0, double y1, double z0, double z1, Material mat)
    {
        var m = new MeshGeometry3D();
        var v = new[]
        {
            P(x0, y0, z0), P(x1, y0, z0), P(x1, y1, z0), P(x0, y1, z0),
            P(x0, y0, z1), P(x1, y0, z1), P(x1, y1, z1), P(x0, y1, z1)
        };
        int[][] faces =
        {
            new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 },
            new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 }
        };
        foreach (var f in faces)
        {
            // Each face gets its own four vertices, so faces don't share normals and the box
            // shades flat.
            int b = m.Positions.Count;
            foreach (int i in f) m.Positions.Add(v[i]);
            m.TriangleIndices.Add(b); m.TriangleIndices.Add(b + 1); m.TriangleIndices.Add(b + 2);
            m.TriangleIndices.Add(b); m.TriangleIndices.Add(b + 2); m.TriangleIndices.Add(b + 3);
        }

        return Geo(m, mat);
    }

    /// <summary>Wireframe-style outline: the edge lines of a box.</summary>
    private static void AddBoxEdges(MeshGeometry3D m, double x0, double x1, double y0, double y1, double z0, double z1, double rMm)
    {
        double r = rMm * U;
        // top and bottom rings
        AddPolyline(m, new List<Point3D> { P(x0, y0, z0), P(x1, y0, z0), P(x1, y1, z0), P(x0, y1, z0) }, r, closed: true);
        AddPolyline(m, new List<Point3D> { P(x0, y0, z1), P(x1, y0, z1), P(x1, y1, z1), P(x0, y1, z1) }, r, closed: true);
        // four verticals
        foreach (var (px, py) in new[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) })
            AddPolyline(m, new List<Point3D> { P(px, py, z0), P(px, py, z1) }, r, closed: false);
    }

    /// <summary>
    /// A polyline (open or closed) rendered as an octagonal cylinder of radius <paramref name="r"/>
    /// along every segment. At joints the cylinders overlap, which gives the mitred,
    /// continuous-bar-with-a-bend look.
    /// </summary>
    private static void AddPolyline(MeshGeometry3D m, IList<Point3D> pts, double r, bool closed = false)
    {
        int n = pts.Count;
        // Fewer than two points form no segment and add nothing.
        if (n < 2) return;
        for (int i = 0; i < (closed ? n : n - 1); i++)
            AddCylinder(m, pts[i], pts[(i + 1) % n], r);
        // round off the bend corners with small bent-elbow cylinders between segments
        for (int i = closed ? 0 : 1; i < (closed ? n : n - 1); i++)
        {
            var a = pts[(i - 1 + n) % n];
            var b = pts[i];
            var d = b - a;
            if (d.Length < 1e-9) continue;
            d.Normalize();
            // The elbow is 2% wider than the bar so it covers the seam where two segment cylinders
            // meet.
            AddCylinder(m, b - d * r, b + d * r, r * 1.02);
        }
    }

    private static void AddCylinder(MeshGeometry3D m, Point3D a, Point3D b, double r)
    {
        var axis = b - a;
        if (axis.Length < 1e-9) return;
        axis.Normalize();
        // The reference axis is switched when the bar is near vertical; otherwise the cross
        // product would approach zero and the ring basis would collapse.
        var ref1 = Math.Abs(axis.Z) < 0.9 ? new Vector3D(0, 0, 1) : new Vector3D(1, 0, 0);
        var n1 = Vector3D.CrossProduct(axis, ref1);
        n1.Normalize();
        var n2 = Vector3D.CrossProduct(axis, n1);
        int baseIdx = m.Positions.Count;
        for (int i = 0; i < Sides; i++)
        {
            double ang = 2 * Math.PI * i / Sides;
            var radial = n1 * Math.Cos(ang) + n2 * Math.Sin(ang);
            m.Positions.Add(a + radial * r);
            m.Normals.Add(radial);
            m.Positions.Add(b + radial * r);
            m.Normals.Add(radial);
        }

        for (int i = 0; i < Sides; i++)
        {
            // The modulo wraps the last facet back to the first ring vertex to close the tube.
            int i0 = baseIdx + 2 * i, i1 = baseIdx + 2 * ((i + 1) % Sides);
            m.TriangleIndices.Add(i0); m.TriangleIndices.Add(i1); m.TriangleIndices.Add(i0 + 1);
            m.TriangleIndices.Add(i1); m.TriangleIndices.Add(i1 + 1); m.TriangleIndices.Add(i0 + 1);
        }
    }
}
