/*
 * Reads levels sorted by elevation, tagged floors and grid-based bay polygons from the document,
 * and adds small polygon helpers for centers, shape text and point tests. Floors and preferred
 * grids are found by SyncTags keys, so they rely on keys written earlier; plain grids are used
 * only as a fallback.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalvoLix;

static class ModelSetup
{
    public static Autodesk.Revit.DB.Level[] Levels(Autodesk.Revit.DB.Document doc) => new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Level)).Cast<Autodesk.Revit.DB.Level>().OrderBy(x => x.ProjectElevation).ToArray();
    /// <summary>
    /// Keeps only floors whose stored key starts with FL:; a floor without a key reads as null and
    /// is dropped.
    /// </summary>
    public static Floor[] Floors(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>().Where(x => SyncTags.Read(x)?.StartsWith("FL:") == true).ToArray();
    public static List<List<XYZ>> Bays(Autodesk.Revit.DB.Document doc) {
        var m = SyncTags.Find(doc, "GX:", "GY:");
        Autodesk.Revit.DB.Line[] Lines(string prefix) => m.Where(x => x.Key.StartsWith(prefix)).Select(x => doc.GetElement(x.Value) as Grid).OfType<Grid>().Select(g => g.Curve as Autodesk.Revit.DB.Line).OfType<Autodesk.Revit.DB.Line>().ToArray();
        var gx = Lines("GX:"); var gy = Lines("GY:");
        if (gx.Length < 2 || gy.Length < 2) {
            var ordinary = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>().Select(g => g.Curve as Autodesk.Revit.DB.Line).OfType<Autodesk.Revit.DB.Line>().ToArray();
            if (ordinary.Length < 4) return new();
            // The fallback groups straight grids parallel to the first grid and those parallel to
            // the first nearly perpendicular grid; grids at other angles are ignored.
            var dir = ordinary[0].Direction;
            var reference = ordinary.Select(l => l.Direction).FirstOrDefault(d => Math.Abs(d.DotProduct(dir)) < 0.1);
            if (reference == null) return new();
            gx = ordinary.Where(l => Math.Abs(l.Direction.DotProduct(dir)) > .999).ToArray();
            gy = ordinary.Where(l => Math.Abs(l.Direction.DotProduct(reference)) > .999).ToArray();
        }
        return gx.Length >= 2 && gy.Length >= 2 ? BayGeometry.BuildBayPolygons(gx, gy) : new();
    }
    public static XYZ Center(IReadOnlyList<XYZ> p) => new(p.Average(x => x.X), p.Average(x => x.Y), 0);
    public static string Shape(IReadOnlyList<XYZ> p) => string.Join(";", p.Select(x => $"{SyncTags.Number(x.X)},{SyncTags.Number(x.Y)}"));
    public static bool Contains(IReadOnlyList<XYZ> poly, XYZ point) {
        var inside = false;
        // Even-odd ray test toward +X: for the unit square and the point (0.5,0.5), only the x=1
        // edge is crossed, so the result is true. The first check makes the two Y values differ
        // before dividing.
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            if ((poly[i].Y > point.Y) != (poly[j].Y > point.Y) && point.X < (poly[j].X - poly[i].X) * (point.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) inside = !inside;
        return inside;
    }
}
