/*
 * Places Revit Area Reinforcement in a structural floor and in every structural floor that is
 * reachable from it through edge-touching neighbours. Execute takes a seed floor from the current
 * selection or from a click, then FindContinuousFloors grows the set and GetSettings collects bar
 * types and spacings from a dialog. Execute then opens one transaction that creates reinforcement
 * in each floor, adding a 90-degree hook when the floor touches one of a different thickness.
 * Configure then sets layers and spacings according to the one-way or two-way classification from
 * AnalyzeFloor. Any exception is logged through ErrorLog, shown to the user, and returns Failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;

namespace TalvoLix;

[Transaction(TransactionMode.Manual)]
public sealed class AreaSlabReinforcementGenerator : IExternalCommand
{
    /// <summary>
    /// These are the default spacings shown in the dialog, kept in Revit internal units so
    /// ProjectLength can format them in the project's units.
    /// </summary>
    private static readonly double MainSpacing = UnitUtils.ConvertToInternalUnits(150, UnitTypeId.Millimeters);
    private static readonly double TemperatureSpacing = UnitUtils.ConvertToInternalUnits(200, UnitTypeId.Millimeters);
    /// <summary>
    /// A floor whose longest-to-shortest edge ratio is strictly above this is one-way; a ratio of
    /// exactly 2.0 counts as two-way.
    /// </summary>
    private const double OneWayRatio = 2.0;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIDocument ui = commandData.Application.ActiveUIDocument;
        Document doc = ui.Document;
        try
        {
            // Only the first selected structural floor becomes the seed; other selected floors are
            // reinforced only if they are continuous with it.
            List<Floor> selected = ui.Selection.GetElementIds().Select(doc.GetElement).OfType<Floor>().Where(IsStructuralFloor).ToList();
            Floor seed = selected.Count > 0 ? selected[0] : null;
            if (seed == null)
            {
                // A clicked element that is not a floor, or is not structural, throws here and
                // reaches the outer catch as Failed; only a cancelled pick returns Cancelled.
                try { seed = doc.GetElement(ui.Selection.PickObject(ObjectType.PointOnElement, "Click a Structural Floor to reinforce.").ElementId) as Floor ?? throw new InvalidOperationException("The selected element is not a Floor."); if (!IsStructuralFloor(seed)) throw new InvalidOperationException("The selected Floor does not have Structural enabled."); }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            }
            List<Floor> floors = FindContinuousFloors(doc, seed);
            AreaReinforcementType type = new FilteredElementCollector(doc).OfClass(typeof(AreaReinforcementType)).Cast<AreaReinforcementType>().FirstOrDefault();
            var barTypes = new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)).Cast<RebarBarType>().ToList(); if (barTypes.Count == 0) throw new InvalidOperationException("The project has no Rebar Bar Type.");
            // For bar types of 10, 13 and 16 mm, main gets 13 (|13-12|=1) and temperature gets 10
            // (|10-9|=1); on a tie, the type that comes first in collector order wins.
            RebarBarType mainDefault = FindClosestDiameter(barTypes, 12.0); RebarBarType temperatureDefault = FindClosestDiameter(barTypes, 9.0);
            // A null result means either the dialog was dismissed or its input failed to parse;
            // both end the command as Cancelled.
            AreaSlabSettings settings = GetSettings(commandData, floors, barTypes, mainDefault, temperatureDefault); if (settings == null) return Result.Cancelled;
            using (Transaction tx = new Transaction(doc, "TalvoLix - Area Slab Reinforcement"))
            {
                tx.Start();
                ElementId typeId = type?.Id ?? AreaReinforcementType.CreateDefaultAreaReinforcementType(doc);
                int oneWayCount = 0, twoWayCount = 0;
                foreach (Floor floor in floors)
                {
                    // The floor is analysed again here rather than reusing the dialog's results,
                    // and "stepped" compares it only with floors in the continuous set.
                    var (curves, direction, ratio) = AnalyzeFloor(floor); bool stepped = HasAdjacentThicknessChange(floor, floors);
                    ElementId hookId = stepped ? Find90DegreeHook(doc) : ElementId.InvalidElementId;
                    if (stepped && hookId == ElementId.InvalidElementId) throw new InvalidOperationException("A continuous floor changes thickness. Load a Standard 90-degree Rebar Hook Type before creating reinforcement.");
                    // The default main bar is only the creation bar; Configure then overwrites the
                    // per-layer bar types and spacings.
                    AreaReinforcement area = AreaReinforcement.Create(doc, floor, curves, direction, typeId, mainDefault.Id, hookId);
                    if (area == null) throw new InvalidOperationException($"Revit could not create Area Reinforcement in Floor {floor.Id.Value}.");
                    bool oneWay = ratio > OneWayRatio; Configure(area, settings, oneWay);
                    if (oneWay) oneWayCount++; else twoWayCount++;
                }
                // If Commit fails or any earlier step throws, the using block disposes the
                // transaction uncommitted, so no floor keeps reinforcement from this run.
                if (tx.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit did not commit the Area Reinforcement transaction.");
                TaskDialog.Show("Area Slab Reinforcement", $"Created Area Reinforcement in {floors.Count} floor(s).\nOne-way: {oneWayCount}\nTwo-way: {twoWayCount}");
                return Result.Succeeded;
            }
        }
        catch (Exception ex) { message = ErrorLog.Write(ex, "AreaSlabReinforcementCommand"); TaskDialog.Show("Area Slab Reinforcement", ex.Message); return Result.Failed; }
    }

    /// <summary>
    /// A missing parameter gives null, and null == 1 is false, so such floors count as
    /// non-structural.
    /// </summary>
    private static bool IsStructuralFloor(Floor floor) => floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.AsInteger() == 1;

    /// <summary>
    /// This is a breadth-first search from the seed over all structural floors. A candidate is
    /// skipped if its Id is already in result, so each floor is added once; the seed is excluded
    /// because it starts in result.
    /// </summary>
    private static List<Floor> FindContinuousFloors(Document doc, Floor seed)
    {
        List<Floor> floors = new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>().Where(IsStructuralFloor).ToList();
        var result = new List<Floor> { seed }; var queue = new Queue<Floor>(); queue.Enqueue(seed);
        while (queue.Count > 0) { Floor current = queue.Dequeue(); foreach (Floor candidate in floors.Where(f => !result.Any(x => x.Id == f.Id) && AreContinuous(current, f)).ToList()) { result.Add(candidate); queue.Enqueue(candidate); } }
        return result;
    }

    /// <summary>
    /// Two floors are continuous if their bottoms lie within 10 mm of each other and one box edge
    /// lies within 10 mm of the other's edge on one axis while the other axis overlaps. Overlap
    /// includes the tolerance, so boxes meeting only at a corner also qualify. Boxes that overlap
    /// without any near-coincident edge, such as one inside another, do not.
    /// </summary>
    private static bool AreContinuous(Floor a, Floor b)
    {
        BoundingBoxXYZ boxA = a.get_BoundingBox(null), boxB = b.get_BoundingBox(null);
        if (boxA == null || boxB == null) return false;
        double tol = UnitUtils.ConvertToInternalUnits(10.0, UnitTypeId.Millimeters);
        if (Math.Abs(boxA.Min.Z - boxB.Min.Z) > tol) return false;
        bool xOverlap = boxA.Min.X <= boxB.Max.X + tol && boxB.Min.X <= boxA.Max.X + tol, yOverlap = boxA.Min.Y <= boxB.Max.Y + tol && boxB.Min.Y <= boxA.Max.Y + tol;
        bool xTouch = Math.Abs(boxA.Max.X - boxB.Min.X) <= tol || Math.Abs(boxB.Max.X - boxA.Min.X) <= tol;
        bool yTouch = Math.Abs(boxA.Max.Y - boxB.Min.Y) <= tol || Math.Abs(boxB.Max.Y - boxA.Min.Y) <= tol;
        return (xTouch && yOverlap) || (yTouch && xOverlap);
    }

    /// <summary>
    /// Thickness here is the bounding-box height. A continuous neighbour differing by more than 1
    /// mm makes the floor "stepped".
    /// </summary>
    private static bool HasAdjacentThicknessChange(Floor floor, IEnumerable<Floor> floors)
    {
        BoundingBoxXYZ bb = floor.get_BoundingBox(null); if (bb == null) return false;
        double thickness = bb.Max.Z - bb.Min.Z, tol = UnitUtils.ConvertToInternalUnits(1.0, UnitTypeId.Millimeters);
        // get_BoundingBox on other cannot be null here, because AreContinuous already returned
        // false for a null box and && short-circuits.
        return floors.Any(other => other.Id != floor.Id && AreContinuous(floor, other) && Math.Abs((other.get_BoundingBox(null).Max.Z - other.get_BoundingBox(null).Min.Z) - thickness) > tol);
    }

    /// <summary>
    /// Only Standard-style hook types are considered. The one whose angle is nearest π/2 is taken,
    /// provided it is within 0.01 rad (about 0.57°); otherwise InvalidElementId is returned.
    /// </summary>
    private static ElementId Find90DegreeHook(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(RebarHookType)).Cast<RebarHookType>().Where(h => h.Style == RebarStyle.Standard).OrderBy(h => Math.Abs(h.HookAngle - Math.PI / 2.0)).FirstOrDefault(h => Math.Abs(h.HookAngle - Math.PI / 2.0) < 1E-2)?.Id ?? ElementId.InvalidElementId;

    private static AreaSlabSettings GetSettings(ExternalCommandData data, IReadOnlyList<Floor> floors, IReadOnlyList<RebarBarType> types, RebarBarType defaultMain, RebarBarType defaultTemperature)
    {
        // ProjectLength is built from the document's unit settings; it formats the default
        // spacings and parses the user's entries.
        var length = new ProjectLength(data.Application.ActiveUIDocument.Document.GetUnits());
        using var form = new SetupForm("Area Slab Reinforcement", 520, false);
        var main = form.Choice("Main Bar Type", types.Cast<object>()); var temperature = form.Choice("Temperature Bar Type", types.Cast<object>()); main.SelectedItem = defaultMain; temperature.SelectedItem = defaultTemperature;
        var topping = form.Check("Topping Concrete on Hollow Core / PC Slab", false);
        var oneMain = form.Input("One-way Main Spacing", length.Format(MainSpacing));
        var oneTemp = form.Input("One-way Temperature Spacing", length.Format(TemperatureSpacing));
        var two = form.Input("Two-way Spacing", length.Format(MainSpacing));
        // AnalyzeFloor runs for every floor outside the try below, so a floor with bad geometry
        // throws through to Execute's catch and fails the command.
        var classification = string.Join("; ", floors.Select(f => { var (_, _, ratio) = AnalyzeFloor(f); return $"Floor {f.Id.Value}: L/S={ratio:0.##} {(ratio > OneWayRatio ? "One-way" : "Two-way")}"; }));
        form.Note("Automatic classification: L/S > 2 = One-way; L/S ≤ 2 = Two-way. " + classification + "\nMajor direction follows the short span. Top layers are inactive.");
        form.Finish("Create");
        if (form.ShowDialog(new RevitWindow(data.Application.MainWindowHandle)) != DialogResult.OK) return null;
        // Parse errors and non-positive spacings are shown here and return null, so Execute
        // reports Cancelled rather than Failed.
        try { double a = length.Parse(oneMain.Text, "One-way Main Spacing"), b = length.Parse(oneTemp.Text, "One-way Temperature Spacing"), c = length.Parse(two.Text, "Two-way Spacing"); if (a <= 0 || b <= 0 || c <= 0) throw new ArgumentException("Spacing values must be positive."); return new AreaSlabSettings(topping.Checked, (RebarBarType)main.SelectedItem, (RebarBarType)temperature.SelectedItem, a, b, c); }
        catch (Exception ex) { TaskDialog.Show("Area Slab Reinforcement", ex.Message); return null; }
    }

    /// <summary>
    /// First() would throw on an empty sequence; Execute checks for at least one bar type before
    /// calling this.
    /// </summary>
    private static RebarBarType FindClosestDiameter(IEnumerable<RebarBarType> types, double millimeters)
    {
        double target = UnitUtils.ConvertToInternalUnits(millimeters, UnitTypeId.Millimeters);
        return types.OrderBy(type => Math.Abs(type.BarModelDiameter - target)).First();
    }

    /// <summary>
    /// The largest horizontal planar face (top or bottom) is used, and its longest loop is taken as
    /// the outer boundary. Curves at or below the short-curve tolerance are dropped. The ratio is
    /// longest edge over shortest edge: a 6000 by 2500 mm rectangle gives 2.4, which is one-way.
    /// </summary>
    private static (IList<Curve> Curves, XYZ Direction, double Ratio) AnalyzeFloor(Floor floor)
    {
        var options = new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = true };
        var planar = floor.get_Geometry(options).OfType<Solid>().Where(s => s.Volume > 0).SelectMany(s => s.Faces.OfType<PlanarFace>()).Where(f => Math.Abs(f.FaceNormal.Z) > .99).OrderByDescending(f => f.Area).FirstOrDefault() ?? throw new InvalidOperationException($"Floor {floor.Id.Value} has no horizontal planar face.");
        var curves = planar.GetEdgesAsCurveLoops().OrderByDescending(loop => loop.GetExactLength()).FirstOrDefault()?.Where(curve => curve.Length > floor.Document.Application.ShortCurveTolerance).ToList() ?? throw new InvalidOperationException($"Floor {floor.Id.Value} has no closed boundary.");
        if (curves.Count < 2) throw new InvalidOperationException($"Floor {floor.Id.Value} boundary is invalid.");
        Curve longest = curves.OrderByDescending(curve => curve.Length).First(); Curve shortest = curves.OrderBy(curve => curve.Length).First();
        if (shortest.Length <= floor.Document.Application.ShortCurveTolerance) throw new InvalidOperationException($"Floor {floor.Id.Value} has a zero short span.");
        // The shortest edge, flattened to plan, becomes the major direction passed to
        // AreaReinforcement.Create, so direction 1 runs along the short side.
        XYZ vector = shortest.GetEndPoint(1) - shortest.GetEndPoint(0); XYZ direction = new XYZ(vector.X, vector.Y, 0).Normalize();
        return (curves, direction, longest.Length / shortest.Length);
    }

    /// <summary>
    /// With topping, only the top layers are active; otherwise only the bottom layers are.
    /// Direction 1 always gets the main bar. Direction 2 gets the temperature bar when one-way, and
    /// the main bar when two-way.
    /// </summary>
    private static void Configure(AreaReinforcement area, AreaSlabSettings settings, bool oneWay)
    {
        bool topping = settings.ToppingConcrete;
        SetInteger(area, BuiltInParameter.REBAR_SYSTEM_ACTIVE_TOP_DIR_1, topping ? 1 : 0); SetInteger(area, BuiltInParameter.REBAR_SYSTEM_ACTIVE_TOP_DIR_2, topping ? 1 : 0);
        SetInteger(area, BuiltInParameter.REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_1, topping ? 0 : 1); SetInteger(area, BuiltInParameter.REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_2, topping ? 0 : 1);
        // A two-way floor uses the single two-way spacing in both directions.
        double main = oneWay ? settings.OneWayMainSpacing : settings.TwoWaySpacing; double temperature = oneWay ? settings.OneWayTemperatureSpacing : settings.TwoWaySpacing; RebarBarType minorType = oneWay ? settings.TemperatureBar : settings.MainBar;
        if (topping)
        {
            SetElementId(area, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_TOP_DIR_1, settings.MainBar.Id); SetDouble(area, BuiltInParameter.REBAR_SYSTEM_SPACING_TOP_DIR_1, main);
            SetElementId(area, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_TOP_DIR_2, minorType.Id); SetDouble(area, BuiltInParameter.REBAR_SYSTEM_SPACING_TOP_DIR_2, temperature);
        }
        else
        {
            SetElementId(area, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_1, settings.MainBar.Id); SetDouble(area, BuiltInParameter.REBAR_SYSTEM_SPACING_BOTTOM_DIR_1, main);
            SetElementId(area, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_2, minorType.Id); SetDouble(area, BuiltInParameter.REBAR_SYSTEM_SPACING_BOTTOM_DIR_2, temperature);
        }
    }

    /// <summary>
    /// Each setter throws if the parameter is missing or read-only, which aborts the whole command
    /// and rolls back every floor in the transaction.
    /// </summary>
    private static void SetInteger(Autodesk.Revit.DB.Element element, BuiltInParameter parameter, int value) { Parameter p = element.get_Parameter(parameter); if (p == null || p.IsReadOnly) throw new InvalidOperationException($"Parameter {parameter} is unavailable."); p.Set(value); }
    private static void SetDouble(Autodesk.Revit.DB.Element element, BuiltInParameter parameter, double value) { Parameter p = element.get_Parameter(parameter); if (p == null || p.IsReadOnly) throw new InvalidOperationException($"Parameter {parameter} is unavailable."); p.Set(value); }
    private static void SetElementId(Autodesk.Revit.DB.Element element, BuiltInParameter parameter, ElementId value) { Parameter p = element.get_Parameter(parameter); if (p == null || p.IsReadOnly) throw new InvalidOperationException($"Parameter {parameter} is unavailable."); p.Set(value); }
}
