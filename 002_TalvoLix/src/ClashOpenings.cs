using Autodesk.Revit.DB;

namespace TalvoLix;

/// <summary>
/// Openings for hard MEP clashes: a round sleeve for a pipe or conduit, a rectangular opening for a
/// duct or cable tray, cut only through structural framing and structural floors; columns and
/// foundations are never cut. Each opening is tagged "OP:MEP:{route}:{host}", so a later run finds it
/// again instead of cutting a second one.
/// </summary>
static class ClashOpenings
{
    public sealed record Outcome(int Created, int Existing, List<string> Skipped);

    public static bool IsStructural(Floor floor) => floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.AsInteger() == 1;

    /// <summary>
    /// Needs an open transaction. The clearance is added on every side of the route; beam openings
    /// also keep 50 mm from the beam's ends, top and bottom, and those that do not fit are listed in
    /// Skipped with the reason.
    /// </summary>
    public static Outcome Create(Document doc, Dictionary<ElementId, List<Element>> hardClashes, double clearance)
    {
        var existing = SyncTags.Find(doc, "OP:MEP:");
        var skipped = new List<string>();
        int created = 0, found = 0;
        double edge = Creation.Millimeters(50);
        foreach (var clash in hardClashes)
        {
            var route = doc.GetElement(clash.Key);
            foreach (var host in clash.Value)
            {
                bool floor = host is Floor f && IsStructural(f);
                if (!floor && host.Category?.Id.Value != (long)BuiltInCategory.OST_StructuralFraming) continue;
                string key = $"OP:MEP:{clash.Key.Value}:{host.Id.Value}";
                if (existing.ContainsKey(key)) { found++; continue; }
                string name = MepClashCheckCmd.Describe(route) + " → " + MepClashCheckCmd.Describe(host) + ": ";
                if (route is not MEPCurve mep || (mep.Location as LocationCurve)?.Curve is not Line path)
                { skipped.Add(name + "the route is not a straight run"); continue; }
                bool round = route.Category?.Id.Value is (long)BuiltInCategory.OST_PipeCurves or (long)BuiltInCategory.OST_Conduit;
                var size = OpeningFit.Size(round, round ? mep.Diameter : mep.Width, round ? mep.Diameter : mep.Height, clearance);
                var box = host.get_BoundingBox(null)!;
                double[] P(XYZ v) => new[] { v.X, v.Y, v.Z };

                Opening opening;
                if (floor)
                {
                    // The route crosses the slab at its mid-depth; the sketch sits at the slab's
                    // underside, in plan.
                    var t = OpeningFit.LinePlane(P(path.Origin), P(path.Direction), new[] { 0, 0, (box.Min.Z + box.Max.Z) / 2 }, new[] { 0.0, 0, 1 });
                    if (t is null) { skipped.Add(name + "the route runs inside the floor"); continue; }
                    var at = path.Origin + path.Direction * t.Value;
                    var center = new XYZ(at.X, at.Y, box.Min.Z);
                    opening = doc.Create.NewOpening(host, Profile(center, XYZ.BasisX, XYZ.BasisY, size), false);
                }
                else
                {
                    if ((host.Location as LocationCurve)?.Curve is not Line beam) { skipped.Add(name + "the beam is not straight"); continue; }
                    var along = beam.Direction; var side = XYZ.BasisZ.CrossProduct(along).Normalize();
                    // The route must pass through the beam's web, crossing its vertical centre plane.
                    var t = OpeningFit.LinePlane(P(path.Origin), P(path.Direction), P(beam.Origin), P(side));
                    if (t is null) { skipped.Add(name + "the route does not cross the beam's web"); continue; }
                    var at = path.Origin + path.Direction * t.Value;
                    double distance = (at - beam.Origin).DotProduct(along);
                    if (!OpeningFit.Fits(distance, size.WidthFt, 0, beam.Length, edge) || !OpeningFit.Fits(at.Z, size.HeightFt, box.Min.Z, box.Max.Z, edge))
                    { skipped.Add(name + "the opening does not fit with 50 mm from the beam edges"); continue; }
                    // Drawn in the vertical plane of the beam axis and Z, as beam openings are, and
                    // cut through the beam's width from that plane (CenterY).
                    opening = doc.Create.NewOpening(host, Profile(at, along, XYZ.BasisZ, size), Autodesk.Revit.Creation.eRefFace.CenterY);
                }
                SyncTags.Set(opening, key);
                created++;
            }
        }
        return new Outcome(created, found, skipped);
    }

    /// <summary>
    /// A circle (two half arcs) or a rectangle centred on the point, in the plane of u and v; the
    /// circle's second axis is v squared to u (Z to a sloped beam's axis), as arcs need.
    /// </summary>
    static CurveArray Profile(XYZ center, XYZ u, XYZ v, (bool IsRound, double WidthFt, double HeightFt) size)
    {
        var curves = new CurveArray();
        if (size.IsRound)
        {
            var w = (v - u * u.DotProduct(v)).Normalize();
            curves.Append(Arc.Create(center, size.WidthFt / 2, 0, Math.PI, u, w));
            curves.Append(Arc.Create(center, size.WidthFt / 2, Math.PI, Math.PI * 2, u, w));
            return curves;
        }
        var a = u * (size.WidthFt / 2); var b = v * (size.HeightFt / 2);
        var corners = new[] { center - a - b, center + a - b, center + a + b, center - a + b };
        for (int i = 0; i < 4; i++) curves.Append(Line.CreateBound(corners[i], corners[(i + 1) % 4]));
        return curves;
    }
}
