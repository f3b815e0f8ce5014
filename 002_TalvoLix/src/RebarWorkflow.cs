/*
 * Generates and synchronizes Revit reinforcement for managed hosts. Each command gathers candidate
 * hosts and narrows them to the current selection. It reads bar type, spacing and cover from a
 * dialog, then turns each host into RebarPlan records. A plan's key encodes host id, bar type,
 * cover, spacing, host bounding box and a role. Those keys are compared with the keys already
 * stored on rebar through SyncTags: tagged rebar of the processed hosts whose key is no longer
 * planned is deleted, planned keys not yet present are created and tagged, and matching ones are
 * left alone. Run serves every kind through one shared form, while RunSlab adds per-layer bar
 * types, spacing limits, one- or two-way layouts and hooks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;

namespace TalvoLix;

/// <summary>
/// All members are static and keep no state; the document and the plan lists passed in are the only
/// shared data.
/// </summary>
internal static class RebarWorkflow
{
    /// <summary>
    /// Sorted by Name, which fixes the order in which the choice lists show the bar types.
    /// </summary>
    public static RebarBarType[] Types(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)).Cast<RebarBarType>().OrderBy(x => x.Name).ToArray();
    /// <summary>
    /// Slabs are found by model query: floors whose structural flag is 1, that have no parts and
    /// that Revit accepts as rebar hosts. Other kinds come from SyncTags entries with fixed
    /// prefixes: Column reads CL:, BeamColumn reads CL:, BX:, BY: and GB:, and any other kind reads
    /// FD:. Ids whose element is gone give null from GetElement and are dropped by OfType.
    /// </summary>
    public static Element[] Hosts(Document doc, string kind)
    {
        if (kind == "Slab") return new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>().Where(f => f.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.AsInteger() == 1).Where(f => !PartUtils.HasAssociatedParts(doc, f.Id)).Where(RebarHostData.IsValidHost).Cast<Element>().ToArray();
        string[] prefix = kind == "Column" ? ["CL:"] : kind == "BeamColumn" ? ["CL:", "BX:", "BY:", "GB:"] : ["FD:"]; return SyncTags.Find(doc, prefix).Values.Select(doc.GetElement).OfType<Element>().Where(RebarHostData.IsValidHost).ToArray();
    }
    /// <summary>
    /// Selected hosts take priority; when the selection contains none of them, every host is
    /// returned, so an unrelated selection does not block the command.
    /// </summary>
    public static Element[] SelectedOrAll(ExternalCommandData data, Element[] hosts) { var ids = data.Application.ActiveUIDocument.Selection.GetElementIds().ToHashSet(); var selected = hosts.Where(x => ids.Contains(x.Id)).ToArray(); return selected.Length == 0 ? hosts : selected; }
    /// <summary>
    /// Builds the host part of a rebar key from host id, bar type id, cover, spacing and both
    /// bounding-box corners. Because the box is included, moving or resizing a host changes the
    /// key, so the next sync deletes its old bars and creates new ones. Example shape:
    /// 123:45:cover:spacing:minX,minY,minZ:maxX,maxY,maxZ.
    /// </summary>
    public static string Signature(Element host, RebarBarType type, double cover, double spacing = 0)
    {
        string P(XYZ p) => $"{SyncTags.Number(p.X)},{SyncTags.Number(p.Y)},{SyncTags.Number(p.Z)}";
        var box = host.get_BoundingBox(null) ?? throw new InvalidOperationException($"Host {host.Id.Value} has no bounding box.");
        return $"{host.Id.Value}:{type.Id.Value}:{SyncTags.Number(cover)}:{SyncTags.Number(spacing)}:{P(box.Min)}:{P(box.Max)}";
    }
    /// <summary>
    /// Rejects an empty path or any curve not longer than Revit's short-curve tolerance. The RB:
    /// prefix makes field 1 after splitting on ':' the host id, which the sync steps use to match
    /// tagged rebar to hosts. distribution becomes SetLength; 0 means no layout is applied at
    /// creation.
    /// </summary>
    public static RebarPlan Plan(Element host, string role, IList<Curve> curves, XYZ normal, double distribution, RebarStyle style, RebarBarType type, double cover, double spacing)
    {
        if (curves.Count == 0 || curves.Any(c => c.Length <= host.Document.Application.ShortCurveTolerance)) throw new InvalidOperationException($"Rebar path is too short in host {host.Id.Value}.");
        return new RebarPlan(host, "RB:" + Signature(host, type, cover, spacing) + ":" + role, curves, normal, distribution, style, type, spacing); }
    public static IList<Curve> Segment(XYZ a, XYZ b) => [Line.CreateBound(a,b)];
    /// <summary>
    /// Closed four-edge path a→b→c→d→a, so the corners must be given in order around the rectangle.
    /// </summary>
    public static IList<Curve> Loop(XYZ a, XYZ b, XYZ c, XYZ d) => [Line.CreateBound(a,b),Line.CreateBound(b,c),Line.CreateBound(c,d),Line.CreateBound(d,a)];
    /// <summary>
    /// Reads the floor's SyncTags value as at most five ':'-separated fields, the fifth holding x,y
    /// corner pairs separated by ';' and parsed in the invariant culture, for example
    /// "0,0;6,0;6,4;0,4". Without such a value the bounding-box rectangle at z 0 is used, ordered
    /// min-min, max-min, max-max, min-max. A malformed pair or a corner count other than four
    /// throws.
    /// </summary>
    public static List<XYZ> FloorPolygon(Floor floor)
    {
        var value = SyncTags.Read(floor)?.Split(':', 5);
        if (value?.Length != 5)
        {
            var box = floor.get_BoundingBox(null) ?? throw new InvalidOperationException($"Floor {floor.Id.Value} has no usable boundary.");
            return [new(box.Min.X, box.Min.Y, 0), new(box.Max.X, box.Min.Y, 0), new(box.Max.X, box.Max.Y, 0), new(box.Min.X, box.Max.Y, 0)];
        }
        var points = value[4].Split(';').Select(p => p.Split(',')).Select(p => p.Length == 2 && double.TryParse(p[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x) && double.TryParse(p[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y) ? new XYZ(x, y, 0) : throw new InvalidOperationException($"Floor {floor.Id.Value} has an invalid bay boundary.")).ToList();
        return points.Count == 4 ? points : throw new InvalidOperationException("Only four-sided managed bay floors are supported.");
    }
    /// <summary>
    /// Adds one straight bar set per enabled layer and direction. The bar centre line sits at cover
    /// plus half the bar diameter from the top or bottom and, through OffsetConvexBoundary, from
    /// the bay edges. Only inset corners 0, 1 and 3 are read. The defaults give four plans with
    /// roles SL2:0:0, SL2:0:1, SL2:1:0 and SL2:1:1.
    /// </summary>
    public static void AddSlab(List<RebarPlan> plans, Floor floor, RebarBarType type, double cover, double spacing, int directions = 2, bool bottom = true, bool top = true, int directionOffset = 0)
    {
        var bounds = floor.get_BoundingBox(null) ?? throw new InvalidOperationException("Floor bounds unavailable.");
        double coverLine = cover + type.BarModelDiameter / 2;
        if (bounds.Max.Z - bounds.Min.Z <= 2 * coverLine) throw new InvalidOperationException($"Floor {floor.Id.Value} is thinner than twice the selected cover.");
        var inset = BayGeometry.OffsetConvexBoundary(FloorPolygon(floor), coverLine);
        // longSpan and shortSpan are just the 0-1 and 0-3 edge lengths; nothing checks which one
        // is longer.
        double longSpan = inset[1].DistanceTo(inset[0]);
        double shortSpan = inset[3].DistanceTo(inset[0]);
        if (Math.Min(longSpan, shortSpan) <= floor.Document.Application.ShortCurveTolerance) throw new InvalidOperationException("Slab cover leaves no valid bar length.");
        for (int layer = 0; layer < 2; layer++)
        {
            // Layer 0 is bottom and layer 1 is top. Either can be switched off, which lets RunSlab
            // add the two layers with different bar types.
            if (layer == 0 && !bottom || layer == 1 && !top)
                continue;
            double z = layer == 0 ? bounds.Min.Z + coverLine : bounds.Max.Z - coverLine;
            // directionOffset sets where the range starts; RunSlab passes one direction with
            // offset 1 to keep only the 0-3 bars.
            for (int direction = directionOffset; direction < directionOffset + directions; direction++)
            {
                var start = inset[0] + XYZ.BasisZ * z;
                // Direction 0 runs a bar from corner 0 to 1 and spreads it toward corner 3 over
                // shortSpan. Any other direction runs from corner 0 to 3 and spreads toward corner
                // 1 over longSpan. FloorPolygon builds corners at z 0, so adding BasisZ * z places
                // them at the layer height.
                var end = inset[direction == 0 ? 1 : 3] + XYZ.BasisZ * z;
                var normal = (inset[direction == 0 ? 3 : 1] - inset[0]).Normalize();
                double setLength = direction == 0 ? shortSpan : longSpan;
                plans.Add(Plan(floor, "SL2:" + layer + ":" + direction, Segment(start, end), normal, setLength, RebarStyle.Standard, type, cover, spacing));
            }
        }
    }
    /// <summary>
    /// Standard 0 keeps the requested spacing. Any other standard caps it at the smaller of three
    /// times the bounding-box thickness and 450 mm (457.2 mm for standard 3), with a floor of bar
    /// diameter plus 40 mm. Example: 200 mm slab, 500 mm requested, standard 1 gives limit min(600,
    /// 450) = 450, returned as 450. With 12 mm bars, a 30 mm request returns 52 mm.
    /// </summary>
    public static double SlabSpacing(double requested, int standard, Floor floor, RebarBarType type)
    {
        if (standard == 0) return requested;
        var bounds = floor.get_BoundingBox(null) ?? throw new InvalidOperationException("Floor bounds unavailable.");
        double thickness = bounds.Max.Z - bounds.Min.Z;
        double limit = standard == 3 ? Math.Min(3 * thickness, Creation.Millimeters(457.2)) : Math.Min(3 * thickness, Creation.Millimeters(450));
        return Math.Max(type.BarModelDiameter + Creation.Millimeters(40), Math.Min(requested, limit));
    }
    public static void AddBeam(List<RebarPlan> plans, FamilyInstance beam, RebarBarType type, double cover, double spacing, bool ties)
    {
        // Only beams located by a straight line get bars; any other location returns without
        // adding plans.
        if (beam.Location is not LocationCurve { Curve: Line centreLine }) return;
        var start = centreLine.GetEndPoint(0);
        var end = centreLine.GetEndPoint(1);
        var direction = (end - start).Normalize();
        // side is the horizontal perpendicular to the beam, used to shift bars across the section
        // width.
        var side = XYZ.BasisZ.CrossProduct(direction).Normalize();
        var bounds = beam.get_BoundingBox(null) ?? throw new InvalidOperationException("Beam bounds unavailable.");
        double lineCover = cover + type.BarModelDiameter / 2;
        // The width comes from the type's STRUCTURAL_SECTION_COMMON_WIDTH value. When that
        // parameter is absent, the width is 0 and the size check below throws.
        double width = beam.Symbol.get_Parameter(BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH)?.AsDouble() ?? 0;
        // Width, depth and length must each exceed twice the bar-centre cover, or no width or bar
        // length would remain.
        if (width <= 2 * lineCover || bounds.Max.Z - bounds.Min.Z <= 2 * lineCover || start.DistanceTo(end) <= 2 * lineCover) throw new InvalidOperationException($"Beam {beam.Id.Value} is too small for the selected cover and bar.");
        // Bar ends are pulled in from both centreline ends by the same cover distance.
        var a = start + direction * lineCover;
        var b = end - direction * lineCover;
        // Four corner bars are placed. l picks the side at minus or plus half the width less
        // cover, and level picks bottom or top height from the bounding box. Roles run from BM:0:0
        // to BM:1:1, each with set length 0.
        for (int l = 0; l < 2; l++)
        for (int level = 0; level < 2; level++)
        {
            double offset = (l == 0 ? -1 : 1) * (width / 2 - lineCover);
            double z = level == 0 ? bounds.Min.Z + lineCover : bounds.Max.Z - lineCover;
            plans.Add(Plan(beam, "BM:" + l + ":" + level, Segment(new XYZ(a.X+side.X*offset,a.Y+side.Y*offset,z), new XYZ(b.X+side.X*offset,b.Y+side.Y*offset,z)), XYZ.BasisZ, 0, RebarStyle.Standard, type, cover, spacing));
        }
        if (ties)
        {
            double halfWidth = width / 2 - lineCover;
            double low = bounds.Min.Z + lineCover, high = bounds.Max.Z - lineCover;
            XYZ P(double sideOffset, double z) => new(a.X + side.X * sideOffset, a.Y + side.Y * sideOffset, z);
            // The tie is a rectangle in the cross-section at end a, with the beam direction as its
            // normal, spread along a→b.
            plans.Add(Plan(beam, "BM:TIES", Loop(P(-halfWidth, low), P(halfWidth, low), P(halfWidth, high), P(-halfWidth, high)), direction, a.DistanceTo(b), RebarStyle.StirrupTieWithInternalTies, type, cover, spacing));
        }
    }
    /// <summary>
    /// Places one vertical bar at each corner of the bounding box pulled in by the bar-centre
    /// cover. i counts 0 to 3 over (minX,minY), (minX,maxY), (maxX,minY), (maxX,maxY). With ties, a
    /// rectangle at the bottom height is spread upward over top minus bottom.
    /// </summary>
    public static void AddColumn(List<RebarPlan> plans, FamilyInstance column, RebarBarType type, double cover, double spacing, bool ties)
    {
        var bounds = column.get_BoundingBox(null) ?? throw new InvalidOperationException("Column bounds unavailable.");
        double lineCover = cover + type.BarModelDiameter / 2;
        double minX = bounds.Min.X + lineCover, maxX = bounds.Max.X - lineCover;
        double minY = bounds.Min.Y + lineCover, maxY = bounds.Max.Y - lineCover;
        double bottom = bounds.Min.Z + lineCover, top = bounds.Max.Z - lineCover;
        if (maxX <= minX || maxY <= minY || top <= bottom) throw new InvalidOperationException($"Column {column.Id.Value} is too small for the selected cover and bar.");
        int i = 0;
        foreach (var x in new[] { minX, maxX })
        foreach (var y in new[] { minY, maxY })
            plans.Add(Plan(column, "CL:" + (i++), Segment(new(x, y, bottom), new(x, y, top)), XYZ.BasisX, 0, RebarStyle.Standard, type, cover, spacing));
        if (ties) plans.Add(Plan(column, "CL:TIES", Loop(new(minX, minY, bottom), new(maxX, minY, bottom), new(maxX, maxY, bottom), new(minX, maxY, bottom)), XYZ.BasisZ, top - bottom, RebarStyle.StirrupTieWithInternalTies, type, cover, spacing));
    }
    /// <summary>
    /// Builds one bottom layer of two sets. FD:X bars run along X on the minY edge and spread along
    /// Y. FD:Y bars run along Y on the minX edge and spread along X. Each set spreads over the
    /// inset extent.
    /// </summary>
    public static void AddFoundation(List<RebarPlan> plans, FamilyInstance foundation, RebarBarType type, double cover, double spacing)
    {
        var bounds = foundation.get_BoundingBox(null) ?? throw new InvalidOperationException("Foundation bounds unavailable.");
        double lineCover = cover + type.BarModelDiameter / 2;
        double minX = bounds.Min.X + lineCover, maxX = bounds.Max.X - lineCover;
        double minY = bounds.Min.Y + lineCover, maxY = bounds.Max.Y - lineCover;
        double z = bounds.Min.Z + lineCover;
        if (maxX <= minX || maxY <= minY || bounds.Max.Z - bounds.Min.Z <= 2 * lineCover) throw new InvalidOperationException($"Foundation {foundation.Id.Value} is too small for the selected cover and bar.");
        plans.Add(Plan(foundation, "FD:X", Segment(new(minX, minY, z), new(maxX, minY, z)), XYZ.BasisY, maxY - minY, RebarStyle.Standard, type, cover, spacing));
        plans.Add(Plan(foundation, "FD:Y", Segment(new(minX, minY, z), new(minX, maxY, z)), XYZ.BasisX, maxX - minX, RebarStyle.Standard, type, cover, spacing));
    }
    /// <summary>
    /// kind selects the hosts, dialog title, default spacing and cover, the ties option and which
    /// Add method fills the plans.
    /// </summary>
    public static Result Run(ExternalCommandData data, string kind, ref string message)
    {
        var doc = Creation.Project(data);
        if (doc is null) return Result.Cancelled;
        var hosts = SelectedOrAll(data, Hosts(doc, kind));
        var rebarTypes = Types(doc);
        var hookTypes = new FilteredElementCollector(doc).OfClass(typeof(RebarHookType)).Cast<RebarHookType>().ToArray();
        // Stops before the form when nothing could be reinforced.
        if (hosts.Length == 0 || rebarTypes.Length == 0)
        {
            TaskDialog.Show("TalvoLix", "No valid managed " + kind + " rebar hosts or Rebar Bar Types were found.");
            return Result.Cancelled;
        }
        var length = new ProjectLength(doc.GetUnits());
        using var form = new SetupForm(kind == "Slab" ? "Slab Reinforcement" : kind == "Column" ? "Column Rebar" : "Foundation Reinforcement", 440, false);
        var type = form.Choice("Bar Type", rebarTypes.Cast<object>());
        // Defaults are 150 mm spacing for BeamColumn and 200 mm otherwise, and 75 mm cover for
        // Foundation and 40 mm otherwise, shown in project units.
        var spacingBox = form.Input("Spacing", length.Format(length.DefaultMillimeters(kind == "BeamColumn" ? 150 : 200)));
        var coverBox = form.Input("Concrete Cover", length.Format(length.DefaultMillimeters(kind == "Foundation" ? 75 : 40)));
        CheckField? ties = kind == "Column" ? form.Check("Create column ties", true) : null;
        form.Note($"{hosts.Length} compatible host(s). If structural hosts are selected, only those are processed. Existing untagged reinforcement is untouched.");
        form.Finish("Preview");
        // The dialog is parented to Revit's main window; any result but OK cancels without
        // changes.
        if (form.ShowDialog(new RevitWindow(data.Application.MainWindowHandle)) != DialogResult.OK)
            return Result.Cancelled;
        try
        {
            // Input is checked before any plan is built: a positive bar diameter, at least one
            // loaded Rebar Shape, and positive spacing and cover.
            var barType = (RebarBarType)type.SelectedItem!;
            double spacing = length.Parse(spacingBox.Text, "Spacing"), cover = length.Parse(coverBox.Text, "Concrete Cover");
            if (barType.BarModelDiameter <= 0)
                throw new ArgumentException("Choose a Rebar Bar Type with a valid bar diameter.");
            if (new FilteredElementCollector(doc).OfClass(typeof(RebarShape)).GetElementCount() == 0)
                throw new InvalidOperationException("Load at least one Rebar Shape into the Project Template before generating bars.");
            if (spacing <= 0 || cover <= 0)
                throw new ArgumentException("Spacing and Concrete Cover must be positive.");
            var plans = new List<RebarPlan>();
            foreach (var host in hosts)
            {
                if (kind == "Slab" && host is Floor floor) AddSlab(plans, floor, barType, cover, spacing);
                else if (kind == "Foundation" && host is FamilyInstance foundation) AddFoundation(plans, foundation, barType, cover, spacing);
                else if (kind == "Column" && host is FamilyInstance member)
                {
                    // Under Column, structural-column instances get column bars and any other
                    // family instance is treated as a beam; the ties checkbox feeds both.
                    if (member.Category?.Id.Value == (long)BuiltInCategory.OST_StructuralColumns)
                        AddColumn(plans, member, barType, cover, spacing, ties?.Checked ?? false);
                    else AddBeam(plans, member, barType, cover, spacing, ties?.Checked ?? false);
                }
            }
            if (plans.Count == 0)
                throw new InvalidOperationException("No reinforcement paths could be generated for these hosts.");
            // Keys are the only link between a plan and its tagged rebar, so two equal keys would
            // let one existing bar stand for two plans.
            var keys = plans.Select(p => p.Key).ToHashSet(StringComparer.Ordinal);
            if (keys.Count != plans.Count)
                throw new InvalidOperationException("Two reinforcement plans have the same key.");
            // managed maps each RB: tag to its rebar id. Managed accepts a key whose second ':'
            // field is a processed host id, so tagged rebar of other hosts is never deleted.
            var managed = SyncTags.Find(doc, "RB:");
            var hostIds = hosts.Select(h => h.Id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToHashSet();
            bool Managed(string key) => key.Split(':').Length > 1 && hostIds.Contains(key.Split(':')[1]);
            var delete = managed.Where(p => Managed(p.Key) && !keys.Contains(p.Key)).ToArray();
            // Plans whose key already exists are kept as they are, so the unchanged count is plans
            // minus added.
            var add = plans.Where(p => !managed.ContainsKey(p.Key)).ToArray();
            var preview = new TaskDialog("TalvoLix | Model Change Preview") { MainInstruction = kind + " reinforcement", MainContent = $"Hosts: {hosts.Length}\nAdd rebar sets/bars: {add.Length}\nRemove managed rebar: {delete.Length}\nKeep unchanged: {plans.Count - add.Length}\n\nOnly reinforcement tagged by TalvoLix can be removed.", CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No };
            if (preview.Show() != TaskDialogResult.Yes)
                return Result.Cancelled;
            // Deletion runs before creation inside one transaction. An exception skips Commit and
            // reaches the catch, which logs it through ErrorLog and returns Failed.
            using var transaction = new Transaction(doc, "TalvoLix - Sync " + kind + " Reinforcement");
            transaction.Start();
            foreach (var entry in delete)
                doc.Delete(entry.Value);
            using var data2 = new BarTerminationsData(doc);
            foreach (var plan in add)
            {
                // A null result means no shape matched and becomes an exception. The two true
                // flags let Revit reuse a matching shape or create one.
                var rebar = Rebar.CreateFromCurves(doc, plan.Style, plan.Type, plan.Host, plan.Normal, plan.Curves, data2, true, true) ?? throw new InvalidOperationException($"Revit could not match a rebar shape for host {plan.Host.Id.Value}.");
                // Only sets whose length exceeds the tolerance get a maximum-spacing layout; plans
                // with 0 keep their created layout. The tag is written last so the next run
                // recognises the bar.
                if (plan.SetLength > doc.Application.ShortCurveTolerance) rebar.GetShapeDrivenAccessor().SetLayoutAsMaximumSpacing(plan.Spacing, plan.SetLength, true, true, true);
                SyncTags.Set(rebar, plan.Key);
            }
            if (transaction.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException("Revit did not commit the reinforcement transaction.");
            TaskDialog.Show("TalvoLix", $"Reinforcement synchronized. Added: {add.Length}; removed: {delete.Length}; unchanged: {plans.Count - add.Length}.");
            return Result.Succeeded;
        }
        catch (Exception ex) { message = ErrorLog.Write(ex, "ReinforcementTools"); return Result.Failed; }
    }
    /// <summary>
    /// Floors come from the selection when it holds structural floors, or else from one picked
    /// point. The dialog supplies separate bottom and top bar types and spacings, a spacing
    /// standard, a layout system and hooks.
    /// </summary>
    public static Result RunSlab(ExternalCommandData data, ref string message)
    {
        var doc = Creation.Project(data);
        if (doc is null) return Result.Cancelled;
        var structural = Hosts(doc, "Slab").OfType<Floor>().ToArray();
        var selected = data.Application.ActiveUIDocument.Selection.GetElementIds().Select(doc.GetElement).OfType<Floor>().Where(f => structural.Any(x => x.Id == f.Id)).ToArray();
        Floor[] floors;
        // Cancelling the pick returns Cancelled. Picking a non-structural floor throws outside the
        // later catch, so that exception leaves RunSlab.
        if (selected.Length > 0) floors = selected;
        else try { var reference = data.Application.ActiveUIDocument.Selection.PickObject(Autodesk.Revit.UI.Selection.ObjectType.PointOnElement, "Click a point on one Structural Floor to reinforce."); if (doc.GetElement(reference.ElementId) is not Floor floor || !structural.Any(x => x.Id == floor.Id)) throw new InvalidOperationException("Select a Floor with Structural enabled."); floors = [floor]; }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        var types = Types(doc);
        var hooks = new FilteredElementCollector(doc).OfClass(typeof(RebarHookType)).Cast<RebarHookType>().ToArray();
        if (floors.Length == 0 || types.Length == 0) { TaskDialog.Show("TalvoLix", "Select a Structural Floor and ensure the project contains a Rebar Bar Type."); return Result.Cancelled; }
        using var dialog = new SlabRebarDialog(new ProjectLength(doc.GetUnits()), types, hooks, floors.Length);
        // A missing Settings object counts as cancel.
        if (dialog.ShowDialog(new RevitWindow(data.Application.MainWindowHandle)) != DialogResult.OK || dialog.Settings is null) return Result.Cancelled;
        try
        {
            var settings = dialog.Settings;
            if (settings.BottomType.BarModelDiameter <= 0 || settings.TopType.BarModelDiameter <= 0) throw new ArgumentException("Choose Rebar Bar Types with valid diameters.");
            if (new FilteredElementCollector(doc).OfClass(typeof(RebarShape)).GetElementCount() == 0) throw new InvalidOperationException("Load at least one Rebar Shape into the Project Template before generating bars.");
            // System indexes the four names shown in the preview, so it runs 0 to 3; 0 and 1 give
            // one direction, 2 and 3 give both.
            int system = settings.System;
            var plans = new List<RebarPlan>();
            foreach (var floor in floors)
            {
                // Direction 0 runs from corner 0 to 1 and direction 1 from corner 0 to 3. 1-way X
                // keeps the one running nearer to X, 1-way Y the other; 2-way and wire mesh run
                // both.
                var corners = FloorPolygon(floor);
                bool zeroAlongX = Math.Abs(corners[1].X - corners[0].X) >= Math.Abs(corners[1].Y - corners[0].Y);
                int directions = system < 2 ? 1 : 2;
                // Example: system 1 (1-way Y) on a floor whose 0-1 edge runs along X. zeroAlongX
                // is true and system == 0 is false, so they differ and offset 1 keeps only the 0-3
                // bars.
                int offset = system < 2 && (system == 0) != zeroAlongX ? 1 : 0;
                // Bottom and top use separate calls so each layer gets its own bar type and
                // limited spacing; the layer number in the role keeps their keys apart.
                if (settings.Bottom) AddSlab(plans, floor, settings.BottomType, settings.Cover, SlabSpacing(settings.BottomSpacing, settings.Standard, floor, settings.BottomType), directions, true, false, offset);
                if (settings.Top) AddSlab(plans, floor, settings.TopType, settings.Cover, SlabSpacing(settings.TopSpacing, settings.Standard, floor, settings.TopType), directions, false, true, offset);
            }
            if (plans.Count == 0) throw new InvalidOperationException("No reinforcement paths could be generated for the selected Structural Floors.");
            // Hook ids, or -1 for none, are appended to every key, so changing hooks replaces the
            // floor's bars; with copies each record under the new key.
            string hooksKey = $":HK:{settings.StartHook?.Id.Value ?? -1}:{settings.EndHook?.Id.Value ?? -1}";
            plans = plans.Select(p => p with { Key = p.Key + hooksKey }).ToList();
            var keys = plans.Select(p => p.Key).ToHashSet(StringComparer.Ordinal);
            // Same add and delete comparison as Run, limited to the floors being processed.
            var managed = SyncTags.Find(doc, "RB:");
            var hostIds = floors.Select(h => h.Id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToHashSet();
            bool Managed(string key) => key.Split(':').Length > 1 && hostIds.Contains(key.Split(':')[1]);
            var delete = managed.Where(p => Managed(p.Key) && !keys.Contains(p.Key)).ToArray();
            var add = plans.Where(p => !managed.ContainsKey(p.Key)).ToArray();
            var preview = new TaskDialog("TalvoLix | Slab Rebar Preview") { MainInstruction = "Slab reinforcement", MainContent = $"Structural Floors: {floors.Length}\nSystem: {new[]{"1-way X","1-way Y","2-way","PC Wiremesh"}[system]}\nAdd rebar sets: {add.Length}\nRemove managed rebar: {delete.Length}\nKeep unchanged: {plans.Count-add.Length}", CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No };
            if (preview.Show() != TaskDialogResult.Yes) return Result.Cancelled;
            using var transaction = new Transaction(doc, "TalvoLix - Sync Slab Reinforcement");
            transaction.Start();
            foreach (var entry in delete) doc.Delete(entry.Value);
            using var data2 = new BarTerminationsData(doc);
            // The chosen hooks apply to every bar created in this run; InvalidElementId leaves
            // that end without a hook.
            data2.HookTypeIdAtStart = settings.StartHook?.Id ?? ElementId.InvalidElementId;
            data2.HookTypeIdAtEnd = settings.EndHook?.Id ?? ElementId.InvalidElementId;
            foreach (var plan in add)
            {
                var rebar = Rebar.CreateFromCurves(doc, plan.Style, plan.Type, plan.Host, plan.Normal, plan.Curves, data2, true, true) ?? throw new InvalidOperationException("Revit could not match a rebar shape for floor " + plan.Host.Id.Value + ".");
                if (plan.SetLength > doc.Application.ShortCurveTolerance)
                    rebar.GetShapeDrivenAccessor().SetLayoutAsMaximumSpacing(plan.Spacing, plan.SetLength, true, true, true);
                SyncTags.Set(rebar, plan.Key);
            }
            if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit did not commit the slab reinforcement transaction.");
            TaskDialog.Show("TalvoLix", $"Slab reinforcement synchronized. Added: {add.Length}; removed: {delete.Length}; unchanged: {plans.Count-add.Length}.");
            return Result.Succeeded;
        }
        catch (Exception ex) { message = ErrorLog.Write(ex, "ReinforcementTools"); return Result.Failed; }
    }
}
