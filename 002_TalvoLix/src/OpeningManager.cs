/*
 * Adds floor openings, shafts between two levels, and web holes in concrete beams, routed by the
 * first dialog. The floor and shaft path centres a rectangle in a chosen Grid bay, finds the host
 * floor, and builds a text key from the request; if any element already carries that key, nothing
 * is made. The beam path takes the selected beams, or asks the user to pick some. It checks each
 * hole against the beam's edges, cuts it unless its key is already present, and can add trimmer
 * bars and ties through CreateOpeningReinforcement. Each bar gets its own key, so a rerun only
 * adds missing pieces. Errors are written to the error log and the command returns Failed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace TalvoLix;

/// <summary>
/// Creates exact floor openings and vertical shafts within a selected Grid bay.
/// Existing equivalent openings are reused, so repeated clicks cannot stack duplicates.
/// </summary>
[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public sealed class OpeningManager : IExternalCommand
{
    /// <summary>
    /// Cancels if Creation.Project yields no document; otherwise the chosen index picks the
    /// workflow (0 floor, 1 shaft, 2 beam).
    /// </summary>
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var doc = Creation.Project(data);
        if (doc is null) return Result.Cancelled;

        using var setup = new SetupForm("Opening & Shaft Manager", 440, false);
        // The branches below test SelectedIndex 1 and 2, so reordering these labels changes which
        // workflow runs.
        var mode = setup.Choice("Operation", new object[] { "Floor Opening", "Vertical Shaft", "Beam Sleeve / Opening" });
        setup.Note("Choose the host element and opening workflow.");
        setup.Finish("Next");
        if (setup.ShowDialog(new RevitWindow(data.Application.MainWindowHandle)) != System.Windows.Forms.DialogResult.OK)
            return Result.Cancelled;
        if (mode.SelectedIndex == 2)
            return CreateBeamOpenings(data, doc, ref message);
        return CreateFloorOrShaft(data, doc, mode.SelectedIndex == 1, ref message);
    }

    /// <summary>Creates a rectangular exact-hosted floor or vertical shaft opening within a selected Grid bay.</summary>
    static Result CreateFloorOrShaft(ExternalCommandData data, Document doc, bool shaft, ref string message)
    {
        // A shaft needs a bottom and a top Level, a floor opening only one, hence the Level count
        // of 2 or 1.
        var bays = ModelSetup.Bays(doc); var levels = ModelSetup.Levels(doc);
        if (bays.Count == 0 || levels.Length < (shaft ? 2 : 1))
        { TaskDialog.Show("Opening & Shaft Manager", "Create Grid bays and the required Levels first."); return Result.Cancelled; }
        var length = new ProjectLength(doc.GetUnits());
        using var setup = new SetupForm(shaft ? "Vertical Shaft" : "Floor Opening", 440, false);
        // Labels are 1-based, but the selected index is used directly on bays later, so label "Bay
        // 1" maps to bays[0].
        var bay = setup.Choice("Grid Bay", Enumerable.Range(1, bays.Count).Select(x => (object)$"Bay {x}"));
        var bottom = setup.Choice("Bottom Level", levels.Cast<object>());
        var top = shaft ? setup.Choice("Top Level", levels.Cast<object>()) : null;
        // Top starts on the second Level so that bottom and top differ by default; the guard only
        // matters when a top list exists.
        if (shaft && levels.Length > 1) top!.SelectedIndex = 1;
        // Defaults of 1200 mm are shown in project units; the text is read back through
        // length.Parse when Create is pressed.
        var width = setup.Input("Width", length.Format(length.DefaultMillimeters(1200)));
        var depth = setup.Input("Depth", length.Format(length.DefaultMillimeters(1200)));
        setup.Note("The opening is centered in the selected Grid bay. Existing matching openings are reused.");
        setup.Finish("Create");
        if (setup.ShowDialog(new RevitWindow(data.Application.MainWindowHandle)) != System.Windows.Forms.DialogResult.OK)
            return Result.Cancelled;

        try
        {
            var polygon = bays[bay.SelectedIndex]; var center = ModelSetup.Center(polygon);
            double w = length.Parse(width.Text, "Width"), d = length.Parse(depth.Text, "Depth");
            if (w <= doc.Application.ShortCurveTolerance || d <= doc.Application.ShortCurveTolerance)
                throw new ArgumentException("Width and Depth must be positive and exceed Revit tolerance.");
            // Both directions come from bay corners 0→1 and 0→3, so the rectangle follows a
            // rotated grid; the bay polygon needs at least four corners in order.
            var along = (polygon[1] - polygon[0]).Normalize(); var across = (polygon[3] - polygon[0]).Normalize();
            // Corners go round the rectangle in order, so consecutive pairs are its edges; for
            // example, 1200 by 800 gives corners at ±600 along and ±400 across from the centre.
            var profile = new[]
            {
                center - along * (w / 2) - across * (d / 2), center + along * (w / 2) - across * (d / 2),
                center + along * (w / 2) + across * (d / 2), center - along * (w / 2) + across * (d / 2)
            };
            // Every one of the four corners must pass ModelSetup.Contains for the bay.
            if (profile.Any(p => !ModelSetup.Contains(polygon, p)))
                throw new ArgumentException("Opening must fit inside its Grid bay.");
            // For a floor opening, host is just the base Level; it is only read as a real top
            // Level on the shaft path.
            Level baseLevel = (Level)bottom.SelectedItem!, host = shaft ? (Level)top!.SelectedItem! : baseLevel;
            if (shaft && host.ProjectElevation <= baseLevel.ProjectElevation)
                throw new ArgumentException("Top Level must be above Bottom Level.");
            // Takes the first floor on the base Level whose bounding box covers the bay centre in
            // X and Y; Z is not tested. A shaft also runs this lookup but does not need a floor.
            Floor? floor = ModelSetup.Floors(doc).FirstOrDefault(f => f.LevelId == baseLevel.Id &&
                f.get_BoundingBox(null) is { } bb && bb.Min.X <= center.X && bb.Max.X >= center.X &&
                bb.Min.Y <= center.Y && bb.Max.Y >= center.Y);
            if (!shaft && floor is null) throw new InvalidOperationException("No managed RC Floor was found in this bay at Bottom Level.");
            // A shaft key carries both Level ids, a floor key carries the Level and the floor id,
            // and both end with the profile's shape text, so the same request always yields the
            // same key.
            string key = $"OP:{(shaft ? "SHAFT" : "FLOOR")}:{baseLevel.Id.Value}:{(shaft ? host.Id.Value : floor!.Id.Value)}:{ModelSetup.Shape(profile)}";
            // Looks through elements tagged with the "OP:" prefix; a match ends the command as
            // Succeeded without starting a transaction.
            if (SyncTags.Find(doc, "OP:").ContainsKey(key))
            {
                TaskDialog.Show("Opening & Shaft Manager", "This opening already exists. No duplicate was created.");
                return Result.Succeeded;
            }
            // Declining the preview returns before any transaction, so the model is untouched.
            if (!ChangePreview.Confirm("Opening & Shaft Manager", $"Create: 1 {(shaft ? "vertical shaft" : "floor opening")}\nGrid bay: {bay.SelectedItem}\nBottom Level: {baseLevel.Name}\nTop Level: {(shaft ? host.Name : "host floor")}\n\nNo existing opening will be removed.")) return Result.Cancelled;
            using var tx = new Transaction(doc, "TalvoLix - Create Opening");
            tx.Start(); var curves = new CurveArray();
            // A shaft sketch sits at the bottom Level; a floor sketch sits at the floor box's
            // lowest Z, or at the Level when the floor has no box.
            double elevation = shaft ? baseLevel.ProjectElevation : floor!.get_BoundingBox(null)?.Min.Z ?? baseLevel.ProjectElevation;
            // The (i + 1) % 4 index closes the loop: for i = 3 the last edge runs from corner 3
            // back to corner 0.
            for (int i = 0; i < 4; i++)
                curves.Append(Line.CreateBound(new(profile[i].X, profile[i].Y, elevation), new(profile[(i + 1) % 4].X, profile[(i + 1) % 4].Y, elevation)));
            // The shaft overload spans from the base Level to the top Level; the floor overload
            // cuts the found floor. The tag written here is what the lookup above finds on the
            // next run.
            SyncTags.Set(shaft ? doc.Create.NewOpening(baseLevel, host, curves) : doc.Create.NewOpening(floor!, curves, false), key);
            tx.Commit();
            TaskDialog.Show("Opening & Shaft Manager", "Opening created.");
            return Result.Succeeded;
        }
        catch (Exception ex) { message = ErrorLog.Write(ex, "NewTools"); return Result.Failed; }
    }

    /// <summary>Creates selected opening form and optional ACI trimmer bars around each concrete beam opening.</summary>
    static Result CreateBeamOpenings(ExternalCommandData data, Document doc, ref string message)
    {
        var ui = data.Application.ActiveUIDocument;
        // Selected elements that are not structural framing with a straight location line are
        // dropped without notice.
        var beams = ui.Selection.GetElementIds().Select(doc.GetElement).OfType<FamilyInstance>()
            .Where(x => x.Category?.Id.Value == (long)BuiltInCategory.OST_StructuralFraming &&
                x.Location is LocationCurve { Curve: Line }).ToArray();
        if (beams.Length == 0)
        {
            try
            {
                // Used only when the selection held no usable beam; pressing Esc raises
                // OperationCanceledException, which becomes Cancelled.
                beams = ui.Selection.PickObjects(ObjectType.Element, new ConcreteBeamFilter(),
                    "Select one or more concrete beams for sleeves/openings")
                    .Select(x => doc.GetElement(x.ElementId)).OfType<FamilyInstance>().ToArray();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        }
        if (beams.Length == 0) return Result.Cancelled;

        var length = new ProjectLength(doc.GetUnits());
        using var setup = new SetupForm("Beam Sleeve / Opening", 440, false);
        var choice = setup.Choice("Type", new object[] { "Beam Opening", "Beam Sleeve" });
        var shape = setup.Choice("Shape", new object[] { "Circular", "Rectangular" });
        // A plain percentage, not a length, so it is not formatted in project units.
        var position = setup.Input("Position Along Beam", "50");
        var sill = setup.Input("From Beam Bottom", length.Format(length.DefaultMillimeters(150)));
        var diameter = setup.Input("Diameter", length.Format(length.DefaultMillimeters(150)));
        var rectWidth = setup.Input("Rectangle Width", length.Format(length.DefaultMillimeters(200)));
        var rectHeight = setup.Input("Rectangle Height", length.Format(length.DefaultMillimeters(150)));
        var reinforce = setup.Check("Automatically reinforce opening (ACI detailing)", true);
        var rebarTypes = RebarWorkflow.Types(doc);
        // The bar type list only exists when the project has rebar types; a null here is rejected
        // below when reinforcement is on.
        var rebarType = rebarTypes.Length == 0 ? null : setup.Choice("Reinforcing Bar Type", rebarTypes.Cast<object>());
        var trimmers = setup.Input("Trimmer Bars / Face", "2");
        var cover = setup.Input("Rebar Cover", length.Format(length.DefaultMillimeters(40)));
        setup.Note("Position Along Beam is a percentage from the beam start. Dimensions follow Project Units. The opening passes through the full beam width.");
        setup.Finish("Create");
        if (setup.ShowDialog(new RevitWindow(data.Application.MainWindowHandle)) != System.Windows.Forms.DialogResult.OK)
            return Result.Cancelled;

        try
        {
            // Parsed in the user's culture, so a decimal comma is accepted where the locale uses
            // one.
            if (!double.TryParse(position.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var percent))
                throw new ArgumentException("Position Along Beam must be a number from 0 to 100.");
            // For example, "50" becomes 0.5; 0 and 100 are rejected next because they put the hole
            // at a beam end.
            percent /= 100.0;
            if (percent <= 0 || percent >= 1) throw new ArgumentException("Position Along Beam must be greater than 0 and less than 100.");
            double sillValue = length.Parse(sill.Text, "From Beam Bottom");
            bool circular = shape.SelectedIndex == 0;
            double openingWidth = circular ? length.Parse(diameter.Text, "Diameter") : length.Parse(rectWidth.Text, "Rectangle Width");
            // A circle uses its diameter for both sizes, so the fit checks treat it as a square of
            // that side.
            double openingHeight = circular ? openingWidth : length.Parse(rectHeight.Text, "Rectangle Height");
            if (openingWidth <= doc.Application.ShortCurveTolerance || openingHeight <= doc.Application.ShortCurveTolerance)
                throw new ArgumentException("Opening dimensions must be positive and exceed Revit tolerance.");
            // These defaults are only placeholders; bars and cover are only used when
            // reinforcement is checked, and then both are read from the form.
            int bars = 2; double rebarCover = Creation.Millimeters(40);
            RebarBarType? selectedRebar = null;
            if (reinforce.Checked)
            {
                if (rebarType?.SelectedItem is not RebarBarType type) throw new InvalidOperationException("Load at least one Rebar Bar Type to create opening reinforcement.");
                selectedRebar = type;
                if (!int.TryParse(trimmers.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out bars) || bars < 1 || bars > 8)
                    throw new ArgumentException("Trimmer Bars / Face must be a whole number from 1 to 8.");
                rebarCover = length.Parse(cover.Text, "Rebar Cover"); if (rebarCover <= 0) throw new ArgumentException("Rebar Cover must be positive.");
            }
            if (!ChangePreview.Confirm("Beam Sleeve / Opening", $"Create: {beams.Length} {(choice.SelectedIndex == 1 ? "beam sleeve(s)" : "beam opening(s)")}\nShape: {(circular ? "Circular" : "Rectangular")}\nPosition: {percent * 100:0.##}% along each beam\n\nEvery opening is checked against its host beam edges.")) return Result.Cancelled;
            // created counts new openings, unchanged counts keys already present, rebarCreated
            // sums only newly made bars.
            int created = 0, unchanged = 0, rebarCreated = 0;
            using var tx = new Transaction(doc, "TalvoLix - Create Beam Openings");
            tx.Start();
            // Both tag maps are read once, before the loop; keys carry the beam id, so beams do
            // not share keys.
            var existing = SyncTags.Find(doc, "OP:BEAM:");
            var existingRebar = SyncTags.Find(doc, "OBR:");
            foreach (var beam in beams)
            {
                var line = (Line)((LocationCurve)beam.Location).Curve;
                var along = (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();
                var box = beam.get_BoundingBox(null) ?? throw new InvalidOperationException($"Beam {beam.Id.Value} has no bounding box.");
                // Distance is measured along the 3D axis; for example, a 6 m beam at 50% gives 3
                // m.
                double distance = line.Length * percent;
                // On a sloped beam the box spans both ends, so its bottom and top are moved to the
                // beam's at the opening: as far from the lower and upper end as the axis is there.
                double startZ = line.GetEndPoint(0).Z, endZ = line.GetEndPoint(1).Z, axisZ = startZ + along.Z * distance;
                // "From Beam Bottom" sets the hole's centre, not its lower edge. On a flat beam
                // bottom and top are the box's Min and Max Z; on a beam rising 1 m, at mid-length
                // both are raised by 0.5 m.
                double bottom = box.Min.Z + axisZ - Math.Min(startZ, endZ), top = box.Max.Z - Math.Max(startZ, endZ) + axisZ, z = bottom + sillValue;
                double clear = Creation.Millimeters(50);
                // The opening must keep 50 mm of concrete to the beam's top and bottom there. For
                // example, a 600 mm beam with a 150 mm sill and a 150 mm hole gives 75 to 225 mm,
                // which passes.
                if (z - openingHeight / 2 < bottom + clear || z + openingHeight / 2 > top - clear)
                    throw new InvalidOperationException($"Beam {beam.Id.Value}: opening does not fit vertically with 50 mm edge clearance.");
                // Example: a 6 m beam at 50% with a 150 mm hole spans 2925 to 3075 mm, inside the
                // 50 to 5950 mm allowed.
                if (distance - openingWidth / 2 < clear || distance + openingWidth / 2 > line.Length - clear)
                    throw new InvalidOperationException($"Beam {beam.Id.Value}: opening does not fit along the beam with 50 mm edge clearance.");
                // The point is first found on the beam axis at the given distance. Its Z is then
                // replaced by the sill height above the beam's bottom there, which also works for
                // sloped beams.
                var midpoint = line.GetEndPoint(0) + along * distance + XYZ.BasisZ * (z - (line.GetEndPoint(0).Z + along.Z * distance));
                string category = choice.SelectedIndex == 1 ? "SLEEVE" : "OPENING";
                // Key fields are beam id, type, shape, position, width, height and sill; changing
                // any one makes a new key, so a second opening is cut next to the first.
                string key = $"OP:BEAM:{beam.Id.Value}:{category}:{(circular ? "C" : "R")}:{SyncTags.Number(percent)}:{SyncTags.Number(openingWidth)}:{SyncTags.Number(openingHeight)}:{SyncTags.Number(sillValue)}";
                // An existing opening is counted as unchanged, but its profile and reinforcement
                // are still processed so missing bars can be added.
                bool existed = existing.ContainsKey(key);
                if (existed) unchanged++;
                var curves = new CurveArray();
                // The web hole runs through the whole beam; only horizontal and vertical clearances are checked.
                if (circular)
                {
                    double radius = openingWidth / 2.0;
                    // Two half arcs form the full circle in the vertical plane spanned by the beam
                    // axis and Z; on a sloped beam Z is first squared to the axis, as arcs need.
                    var up = (XYZ.BasisZ - along * along.Z).Normalize();
                    // Angles 0 to π and π to 2π with along as X and up as Y give two half circles
                    // that together close the loop.
                    curves.Append(Arc.Create(midpoint, radius, 0, Math.PI, along, up));
                    curves.Append(Arc.Create(midpoint, radius, Math.PI, Math.PI * 2, along, up));
                }
                else
                {
                    // These edges use world Z, so on a sloped beam the sides are vertical while
                    // the top and bottom follow the slope.
                    var bottomStart = midpoint - along * (openingWidth / 2.0) - XYZ.BasisZ * (openingHeight / 2.0);
                    var bottomEnd = midpoint + along * (openingWidth / 2.0) - XYZ.BasisZ * (openingHeight / 2.0);
                    var topEnd = midpoint + along * (openingWidth / 2.0) + XYZ.BasisZ * (openingHeight / 2.0);
                    var topStart = midpoint - along * (openingWidth / 2.0) + XYZ.BasisZ * (openingHeight / 2.0);
                    curves.Append(Line.CreateBound(bottomStart, bottomEnd));
                    curves.Append(Line.CreateBound(bottomEnd, topEnd));
                    curves.Append(Line.CreateBound(topEnd, topStart));
                    curves.Append(Line.CreateBound(topStart, bottomStart));
                }
                if (!existed)
                {
                    // The opening is cut through the beam's width from its vertical centre plane
                    // (CenterY), which holds the vertical profile built above.
                    SyncTags.Set(doc.Create.NewOpening(beam, curves, Autodesk.Revit.Creation.eRefFace.CenterY), key);
                    created++;
                }

                // Runs for unchanged openings too; bars whose keys already exist are reused, not
                // duplicated.
                if (reinforce.Checked && selectedRebar is not null)
                    rebarCreated += CreateOpeningReinforcement(doc, beam, key, midpoint, distance, openingWidth,
                        openingHeight, selectedRebar, bars, rebarCover, existingRebar);
            }
            // Commit is reached only after every beam has passed its checks; one failing beam
            // throws before this line.
            tx.Commit();
            TaskDialog.Show("Beam Sleeve / Opening", $"Openings created: {created}\nOpenings unchanged: {unchanged}\nReinforcement added: {rebarCreated}");
            return Result.Succeeded;
        }
        catch (Exception ex) { message = ErrorLog.Write(ex, "NewTools"); return Result.Failed; }
    }

    /// <summary>
    /// Adds trimmer bars and ties around one beam hole and returns how many bars were newly made;
    /// existing holds the "OBR:" tags read by the caller.
    /// </summary>
    static int CreateOpeningReinforcement(Document doc, FamilyInstance beam, string openingKey,
        XYZ center, double centerDistance, double openingWidth, double openingHeight, RebarBarType type,
        int count, double cover, IReadOnlyDictionary<string, ElementId> existing)
    {
        // Assigned inside the try before Add is first called; the local function reads it at call
        // time.
        string prefix;
        var line = (Line)((LocationCurve)beam.Location).Curve;
        var origin = line.GetEndPoint(0);
        var axis = (line.GetEndPoint(1) - origin).Normalize();
        // Looking along the beam, XYZ.BasisZ.CrossProduct(axis) is the horizontal section width axis.
        var side = XYZ.BasisZ.CrossProduct(axis).Normalize();
        var section = BeamRebarWorkflow.ReadSection(beam, origin, side);
        // On a sloped beam the section's heights span both ends, so they are moved to the beam's
        // bottom and top at the opening, as the opening's own are.
        double axisZ = origin.Z + axis.Z * centerDistance, endZ = line.GetEndPoint(1).Z;
        section = section with { MinZ = section.MinZ + axisZ - Math.Min(origin.Z, endZ), MaxZ = section.MaxZ - Math.Max(origin.Z, endZ) + axisZ };
        double barDiameter = type.BarModelDiameter, barRadius = barDiameter / 2;
        // Bar centres stay cover plus half a bar inside each face; for example, a section from
        // -150 to 150 mm with 40 mm cover and a 16 mm bar gives -102 to 102.
        double sideMin = section.SideMin + cover + barRadius, sideMax = section.SideMax - cover - barRadius;
        double minZ = section.MinZ + cover + barRadius, maxZ = section.MaxZ - cover - barRadius;
        if (sideMax <= sideMin || maxZ <= minZ)
            throw new InvalidOperationException($"Beam {beam.Id.Value}: rebar cover leaves no usable section.");

        double openingBottom = center.Z - openingHeight / 2, openingTop = center.Z + openingHeight / 2;
        // lower and upper are the bar centres just below and above the hole, cover plus half a bar
        // clear of its edges.
        double lower = openingBottom - cover - barRadius, upper = openingTop + cover + barRadius;
        if (lower <= minZ || upper >= maxZ)
            throw new InvalidOperationException($"Beam {beam.Id.Value}: insufficient concrete above or below the opening for ACI trimmer bars.");
        // The greater of 40 bar diameters and 300 mm: a 16 mm bar gives 640 mm, a 6 mm bar gives
        // 300 mm.
        double developmentLength = Math.Max(40 * barDiameter, Creation.Millimeters(300));
        // Bars run one development length past each side of the hole, clipped at the beam ends
        // less cover; for example, a centre at 3000 with a 150 mm hole and 640 mm gives 2285 to
        // 3715.
        double start = Math.Max(cover + barRadius, centerDistance - openingWidth / 2 - developmentLength);
        double end = Math.Min(line.Length - cover - barRadius, centerDistance + openingWidth / 2 + developmentLength);
        if (end - start <= doc.Application.ShortCurveTolerance)
            throw new InvalidOperationException($"Beam {beam.Id.Value}: insufficient length for opening-bar development.");

        int made = 0;
        // Shared by every bar made here and released in the finally once all bars are done.
        var terms = new BarTerminationsData(doc);
        // Returns the tagged bar when its key exists, without counting it; otherwise creates a bar
        // hosted on the beam, tags it and adds one to made.
        Rebar? Add(string role, IList<Curve> curves, XYZ normal, RebarStyle style)
        {
            string key = prefix + ":" + role;
            if (existing.ContainsKey(key)) return (Rebar)doc.GetElement(existing[key]);
            var bar = Rebar.CreateFromCurves(doc, style, type, beam, normal, curves, terms, true, true);
            if (bar is null) throw new InvalidOperationException($"Beam {beam.Id.Value}: Revit could not create opening reinforcement.");
            SyncTags.Set(bar, key); made++; return bar;
        }
        try
        {
            // The prefix holds every input that shapes the bars, so changing any of them creates a
            // new set instead of reusing the old.
            prefix = $"OBR:{beam.Id.Value}:{SyncTags.Number(centerDistance)}:{SyncTags.Number(openingWidth)}:{SyncTags.Number(openingHeight)}:{type.Id.Value}:{count}:{SyncTags.Number(cover)}";
            // Top and bottom trimmers are distributed across the beam width.
            for (int i = 0; i < count; i++)
            {
                // Offsets are spread evenly across the usable width: 3 bars over -102 to 102 sit
                // at -102, 0 and 102; a single bar sits at the centre.
                double offset = count == 1 ? (sideMin + sideMax) / 2 : sideMin + (sideMax - sideMin) * i / (count - 1);
                // Heights are those at the opening; away from it they follow a sloped beam's axis,
                // so the bars run parallel to it.
                XYZ At(double distance, double height) => origin + axis * distance + side * offset + XYZ.BasisZ * (height - origin.Z - axis.Z * centerDistance);
                Add("LOWER:" + i, RebarWorkflow.Segment(At(start, lower), At(end, lower)), side, RebarStyle.Standard);
                Add("UPPER:" + i, RebarWorkflow.Segment(At(start, upper), At(end, upper)), side, RebarStyle.Standard);
                // Vertical bars stand just outside each side of the hole and run the full usable
                // height; one pair is made at each width offset.
                double sideDistanceA = centerDistance - openingWidth / 2 - cover - barRadius;
                double sideDistanceB = centerDistance + openingWidth / 2 + cover + barRadius;
                Add($"SIDE-A:{i}", RebarWorkflow.Segment(At(sideDistanceA, minZ), At(sideDistanceA, maxZ)), side, RebarStyle.Standard);
                Add($"SIDE-B:{i}", RebarWorkflow.Segment(At(sideDistanceB, minZ), At(sideDistanceB, maxZ)), side, RebarStyle.Standard);
            }
            // The step is the smallest of pitch/4, 6 bar diameters and 150 mm, rounded down to 25
            // mm and never below 50 mm. A 600 mm section, 40 mm cover and 16 mm bar give pitch
            // 544, limits 136 and 96, so 75 mm.
            double pitch = Math.Max(section.MaxZ - section.MinZ - cover - barDiameter, (section.MaxZ - section.MinZ) * 0.5);
            double step = Math.Max(Creation.Millimeters(50), Math.Floor(Math.Min(pitch / 4, Math.Min(6 * barDiameter, Creation.Millimeters(150))) / Creation.Millimeters(25)) * Creation.Millimeters(25));
            double tieSideMin = section.SideMin + cover + barRadius, tieSideMax = section.SideMax - cover - barRadius;
            double tieMinZ = section.MinZ + cover + barRadius, tieMaxZ = section.MaxZ - cover - barRadius;
            for (int openingSide = 0; openingSide < 2; openingSide++)
                for (int i = 0; i < 3; i++)
                {
                    // Three ties on each side step outward from the hole's edge plus cover; at
                    // centre 3000, width 150, cover 40 and step 75, the left ties sit at 2885,
                    // 2810 and 2735.
                    double station = openingSide == 0 ? centerDistance - openingWidth / 2 - cover - i * step : centerDistance + openingWidth / 2 + cover + i * step;
                    XYZ P(double offset, double height) => origin + axis * station + side * offset + XYZ.BasisZ * (height - origin.Z - axis.Z * centerDistance);
                    // Ties within cover of either beam end are skipped. Loop closes the four
                    // corners, and the axis normal puts each tie in the cross-section plane.
                    if (station > cover && station < line.Length - cover)
                        Add($"TIE:{openingSide}:{i}", RebarWorkflow.Loop(P(tieSideMin, tieMinZ), P(tieSideMax, tieMinZ), P(tieSideMax, tieMaxZ), P(tieSideMin, tieMaxZ)), axis, RebarStyle.StirrupTie);
                }
            // Counts only bars made in this call, not ones reused from existing tags.
            return made;
        }
        finally { terms.Dispose(); }
    }
}
