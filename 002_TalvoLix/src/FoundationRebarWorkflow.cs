/*
 * Creates or removes managed rebar in isolated structural foundation instances, either the
 * selected ones or all of them. Run checks that there are hosts and bar types, reads settings from
 * a dialog, and lets Build and BuildCage turn each host's bounding box into a list of RebarPlan
 * entries, each with a key. Those keys are then compared with the tags that SyncTags finds in the
 * document. Tagged rebar whose plan no longer exists is deleted, and missing plans are created,
 * both inside one transaction. Delete removes every tagged set on the chosen hosts and leaves
 * untagged rebar alone.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalvoLix;

internal sealed record FoundationSettings(
    bool Bottom, bool Top,
    RebarBarType XType, RebarBarType YType,
    double XSpacing, double YSpacing,
    double BottomCover, double TopCover, double SideCover,
    int Standard, bool Cage = false, double TieSpacing = 0);

internal static class FoundationRebarWorkflow
{
    public static Result Run(ExternalCommandData data, ref string message)
    {
        Document doc = Creation.Project(data);
        if (doc == null) return Result.Cancelled;

        FamilyInstance[] allHosts = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_StructuralFoundation)
            .WhereElementIsNotElementType().OfType<FamilyInstance>()
            .Where(RebarHostData.IsValidHost).ToArray();
        FamilyInstance[] hosts = RebarWorkflow.SelectedOrAll(data, allHosts.Cast<Element>().ToArray()).OfType<FamilyInstance>().ToArray();
        RebarBarType[] baseTypes = RebarWorkflow.Types(doc);
        if (hosts.Length == 0)
        {
            TaskDialog.Show("Foundation Reinforcement",
                "No isolated structural foundation was found. Place a rebar-capable Structural Foundation family (e.g. a footing or pile cap), then run Foundation Generator again.");
            return Result.Cancelled;
        }
        if (baseTypes.Length == 0)
        {
            TaskDialog.Show("Foundation Reinforcement",
                "This project has no Rebar Bar Types. Load or create at least one Rebar Bar Type, then run Foundation Generator again.");
            return Result.Cancelled;
        }
        // The dialog gets the first host's bounding-box width, length and depth as a sample, or
        // null if that host has no bounds.
        FoundationRebarWindow.Sample sample = hosts[0].get_BoundingBox(null) is { } sb
            ? new(sb.Max.X - sb.Min.X, sb.Max.Y - sb.Min.Y, sb.Max.Z - sb.Min.Z) : null;
        var unit = new ProjectLength(doc.GetUnits());
        var (action, settings) = FoundationRebarWindow.Show(data.Application.MainWindowHandle, unit, baseTypes, hosts.Length, sample);
        // Exceptions from Build, such as the too-small or overlap checks, and from creation end up
        // in the catch below, which logs them and returns Failed.
        try
        {
            if (action == FoundationRebarWindow.Action.Delete) return Delete(doc, hosts);
            if (action != FoundationRebarWindow.Action.Apply || settings == null) return Result.Cancelled;

            List<RebarPlan> plans = new();
            foreach (FamilyInstance x in hosts) Build(plans, x, settings);
            // Keys must be unique, because a duplicate would make two plans share one tag and one
            // of them would never be matched.
            HashSet<string> keys = plans.Select(x => x.Key).ToHashSet();
            if (keys.Count != plans.Count)
                throw new InvalidOperationException("Two foundation rebar paths have the same identity.");
            Dictionary<string, ElementId> managed = SyncTags.Find(doc, "RB:");
            // Host ids are formatted with the invariant culture so that they compare as plain text
            // against the second colon-separated field of each tag key.
            HashSet<string> ids = hosts.Select(h => h.Id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToHashSet();
            // A tag is stale only if its host was processed in this run and its key is not among
            // the new plans. Rebar on foundations outside the selection stays as it is.
            KeyValuePair<string, ElementId>[] stale = managed.Where(p =>
            {
                string[] parts = p.Key.Split(':');
                return parts.Length > 1 && ids.Contains(parts[1]) && !keys.Contains(p.Key);
            }).ToArray();
            // Plans whose key already has tagged rebar are left in place and counted as unchanged,
            // so a plan is not rebuilt even if the settings that produced it changed.
            RebarPlan[] create = plans.Where(p => !managed.ContainsKey(p.Key)).ToArray();
            if (!ChangePreview.Confirm("Foundation Reinforcement",
                $"Foundations: {hosts.Length}\nRebar sets to add: {create.Length}\nManaged rebar to remove: {stale.Length}\nUnchanged: {plans.Count - create.Length}"))
                return Result.Cancelled;

            using Transaction t = new(doc, "TalvoLix - Sync Foundation Reinforcement");
            t.Start();
            // Stale rebar is deleted before new sets are created, all within the same transaction.
            foreach (KeyValuePair<string, ElementId> p in stale) doc.Delete(p.Value);
            using BarTerminationsData terminations = new(doc);
            foreach (RebarPlan p in create)
            {
                Rebar r = Rebar.CreateFromCurves(doc, p.Style, p.Type, p.Host, p.Normal, p.Curves, terminations, true, true)
                    ?? throw new InvalidOperationException($"Revit could not create rebar in foundation {p.Host.Id.Value}.");
                // The layout is set only when the set length is longer than Revit's short-curve
                // tolerance. The cage corner bars pass 0, so each of them stays a single bar.
                if (p.SetLength > doc.Application.ShortCurveTolerance)
                    r.GetShapeDrivenAccessor().SetLayoutAsMaximumSpacing(p.Spacing, p.SetLength, true, true, true);
                SyncTags.Set(r, p.Key);
            }
            if (t.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException("Revit did not commit Foundation Reinforcement changes.");
            TaskDialog.Show("Foundation Reinforcement", $"Added: {create.Length}\nRemoved: {stale.Length}\nUnchanged: {plans.Count - create.Length}");
            return Result.Succeeded;
        }
        catch (Exception e) { message = ErrorLog.Write(e, nameof(FoundationRebarWorkflow)); return Result.Failed; }
    }

    internal static void Build(List<RebarPlan> p, FamilyInstance h, FoundationSettings s)
    {
        BoundingBoxXYZ b = h.get_BoundingBox(null)
            ?? throw new InvalidOperationException($"Foundation {h.Id.Value} has no bounds.");
        double depth = b.Max.Z - b.Min.Z;
        double dx = s.XType.BarModelDiameter, dy = s.YType.BarModelDiameter;
        // With a cage, both mats move inward by one tie diameter (dy) so that they sit inside the
        // tie loop.
        double edge = s.SideCover + (s.Cage ? dy : 0);
        // Example: depth 1.5, covers 0.25 each and dx = dy = 0.1 give 0.5 + 0.4 = 0.9, which is
        // below 1.5, so the mats fit.
        if (s.Bottom && s.Top && s.BottomCover + s.TopCover + 2 * (dx + dy) >= depth)
            throw new InvalidOperationException($"Foundation {h.Id.Value}: top and bottom mats overlap — reduce the covers or bar sizes.");
        for (int layer = 0; layer < 2; layer++)
        {
            // Layer 0 is the bottom mat and layer 1 the top mat. A layer that is switched off adds
            // no plans.
            if (layer == 0 && !s.Bottom || layer == 1 && !s.Top) continue;
            // X bars sit next to the cover. Example: Min.Z 0, bottom cover 0.25 and dx 0.1 give zx
            // = 0.30.
            double zx = layer == 0 ? b.Min.Z + s.BottomCover + dx / 2 : b.Max.Z - s.TopCover - dx / 2;
            // Y bars rest on the X bars, with centres half the sum of both diameters apart. With
            // dy 0.08 that gives zy = 0.30 + 0.09 = 0.39 at the bottom, while at the top the Y
            // bars go below the X bars.
            double zy = layer == 0 ? zx + (dx + dy) / 2 : zx - (dx + dy) / 2;
            // minX is also the position of the first Y bar, so the dy/2 inset puts that bar's
            // outer face exactly on the edge line. minY does the same for the X bars with dx/2.
            double minX = b.Min.X + edge + dy / 2, maxX = b.Max.X - edge - dy / 2;
            double minY = b.Min.Y + edge + dx / 2, maxY = b.Max.Y - edge - dx / 2;
            if (maxX <= minX || maxY <= minY || Math.Min(zx, zy) <= b.Min.Z || Math.Max(zx, zy) >= b.Max.Z)
                throw new InvalidOperationException($"Foundation {h.Id.Value} is too small for the selected cover and bars.");
            double limitX = RebarSpacing.FoundationLimit(s.XSpacing, s.Standard, depth, dx);
            double limitY = RebarSpacing.FoundationLimit(s.YSpacing, s.Standard, depth, dy);
            // X bars are distributed along +Y across maxY - minY. Y bars are distributed along +X
            // across maxX - minX.
            p.Add(RebarWorkflow.Plan(h, $"FD2:{layer}:X", RebarWorkflow.Segment(new(minX, minY, zx), new(maxX, minY, zx)), XYZ.BasisY, maxY - minY, RebarStyle.Standard, s.XType, s.SideCover, limitX));
            p.Add(RebarWorkflow.Plan(h, $"FD2:{layer}:Y", RebarWorkflow.Segment(new(minX, minY, zy), new(minX, maxY, zy)), XYZ.BasisX, maxX - minX, RebarStyle.Standard, s.YType, s.SideCover, limitY));
        }
        if (s.Cage) BuildCage(p, h, b, s);
    }

    internal static void BuildCage(List<RebarPlan> p, FamilyInstance h, BoundingBoxXYZ b, FoundationSettings s)
    {
        double dy = s.YType.BarModelDiameter, dx = s.XType.BarModelDiameter;
        if (s.TieSpacing <= 0) throw new InvalidOperationException("Enter a positive cage tie spacing.");
        double zb = b.Min.Z + s.BottomCover + dy / 2, zt = b.Max.Z - s.TopCover - dy / 2;
        // The tie is made from the Y bar type, and its centreline lies half a tie diameter inside
        // the side cover.
        double faceFromSide = s.SideCover + dy / 2;
        // The corner verticals sit inside the tie: cover, plus the full tie diameter, plus half a
        // vertical diameter.
        double verticalFromSide = s.SideCover + dy + dx / 2;
        double pMinX = b.Min.X + faceFromSide, pMaxX = b.Max.X - faceFromSide;
        double pMinY = b.Min.Y + faceFromSide, pMaxY = b.Max.Y - faceFromSide;
        double hMinX = b.Min.X + verticalFromSide, hMaxX = b.Max.X - verticalFromSide;
        double hMinY = b.Min.Y + verticalFromSide, hMaxY = b.Max.Y - verticalFromSide;
        if (hMaxX <= hMinX || hMaxY <= hMinY || zt <= zb)
            throw new InvalidOperationException($"Foundation {h.Id.Value} is too small for the selected cage cover and bars.");
        int corner = 0;
        // There are four corner bars, keyed 0 to 3 in the order (minX,minY), (minX,maxY),
        // (maxX,minY), (maxX,maxY).
        foreach (double x in new[] { hMinX, hMaxX })
            foreach (double y in new[] { hMinY, hMaxY })
                p.Add(RebarWorkflow.Plan(h, $"FD2:CG:V:{corner++}", RebarWorkflow.Segment(new(x, y, zb), new(x, y, zt)), XYZ.BasisX, 0, RebarStyle.Standard, s.XType, s.SideCover, s.TieSpacing));
        // One closed tie loop is drawn at the bottom height and repeated upward along +Z over zt -
        // zb at the tie spacing.
        p.Add(RebarWorkflow.Plan(h, "FD2:CG:T", RebarWorkflow.Loop(new(pMinX, pMinY, zb), new(pMaxX, pMinY, zb), new(pMaxX, pMaxY, zb), new(pMinX, pMaxY, zb)), XYZ.BasisZ, zt - zb, RebarStyle.StirrupTie, s.YType, s.SideCover, s.TieSpacing));
    }

    private static Result Delete(Document doc, FamilyInstance[] hosts)
    {
        HashSet<string> ids = hosts.Select(h => h.Id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToHashSet();
        // All tagged sets found under the prefix "RB:" are gathered for the chosen hosts, whatever
        // their key suffix, so a cage or a mat from any layer is removed.
        List<ElementId> managed = SyncTags.Find(doc, "RB:").Where(p =>
        {
            string[] parts = p.Key.Split(':');
            return parts.Length > 1 && ids.Contains(parts[1]);
        }).Select(p => p.Value).ToList();
        if (managed.Count == 0)
        {
            TaskDialog.Show("Foundation Reinforcement", "No BrateRix rebar was found in these foundations.");
            return Result.Succeeded;
        }
        if (!ChangePreview.Confirm("Delete Foundation Rebar",
            $"Foundations: {hosts.Length}\nManaged rebar sets to delete: {managed.Count}\n\nRebar you placed yourself is not touched."))
            return Result.Cancelled;
        using Transaction t = new(doc, "TalvoLix - Delete Foundation Rebar");
        t.Start();
        doc.Delete(managed);
        t.Commit();
        return Result.Succeeded;
    }
}
