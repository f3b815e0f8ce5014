/*
 * Two Revit commands inspect pipe, duct, conduit and cable tray instances. The clash command reads
 * a clearance and finds structural elements whose model bounding boxes come within that gap of
 * each route. It tests each candidate for solid intersection, selects the affected routes and
 * reports them. On request it passes the hard clashes to ClashOpenings.Create inside one
 * transaction. The endpoint command counts unconnected end connectors on each route and selects
 * the routes that have any, reusing the category list, element query and label defined on the
 * clash command.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace TalvoLix;

/// <summary>Checks MEP routes against structural elements in the active Revit model.</summary>
[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public sealed class MepClashCheckCmd : IExternalCommand
{
    internal static readonly BuiltInCategory[] MepCategories =
    [
        BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_DuctCurves,
        BuiltInCategory.OST_Conduit, BuiltInCategory.OST_CableTray,
    ];

    internal static readonly BuiltInCategory[] StructureCategories =
    [
        BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming,
        BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_Floors,
    ];

    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var doc = Creation.Project(data);
        if (doc is null) return Result.Cancelled;
        var length = new ProjectLength(doc.GetUnits());

        using var form = new SetupForm("MEP Clash Check", 440, generalTool: false);
        var gap = form.Input("Required Clearance", length.Format(length.DefaultMillimeters(50)));
        form.Note("Checks Pipe, Duct, Conduit and Cable Tray against structural columns, framing and floors. Matching MEP elements are selected after the check.");
        form.Finish("Check");
        if (form.ShowDialog(new RevitWindow(data.Application.MainWindowHandle)) != System.Windows.Forms.DialogResult.OK) return Result.Cancelled;

        try
        {
            // The text is parsed in the project's length units. Zero is allowed and means only
            // touching or intersecting boxes become candidates.
            var clearance = length.Parse(gap.Text, "Required Clearance");
            if (clearance < 0) throw new ArgumentException("Required Clearance cannot be negative.");

            // get_BoundingBox(null) asks for the model-space box. Elements without one cannot be
            // screened, so they are left out of both the check and the reported counts.
            var mep = Elements(doc, MepCategories).Select(x => (x, Box: x.get_BoundingBox(null)))
                .Where(x => x.Box is not null).ToArray();
            // Sorting by Min.X lets the inner scan stop early: once a structure box starts to the
            // right of the route's widened X range, every later box does too.
            var structure = Elements(doc, StructureCategories).Select(x => (x, Box: x.get_BoundingBox(null)))
                .Where(x => x.Box is not null).OrderBy(x => x.Box!.Min.X).ToArray();

            var hard = new Dictionary<ElementId, List<Element>>();
            var soft = new Dictionary<ElementId, List<Element>>();

            foreach (var (route, routeBox) in mep)
            {
                // For a route spanning X 10 to 12 with clearance 0.5, the window is 9.5 to 12.5.
                // TakeWhile stops at the first box with Min.X above 12.5, and Where drops boxes
                // ending before 9.5 or missing the route on Y or Z.
                var minX = routeBox!.Min.X - clearance;
                var maxX = routeBox.Max.X + clearance;
                var candidates = structure.TakeWhile(x => x.Box!.Min.X <= maxX)
                    .Where(x => x.Box!.Max.X >= minX && Overlaps(routeBox, x.Box, clearance)).ToArray();
                if (candidates.Length == 0) continue;

                // Candidates that pass the box test are split: a solid intersection makes a hard
                // clash, anything else only a clearance warning.
                var intersectsRoute = new ElementIntersectsElementFilter(route);
                foreach (var (host, _) in candidates)
                {
                    bool hardClash;
                    // If Revit throws while testing a pair, the pair is treated as not
                    // intersecting, so it still lands in the soft map as a warning.
                    try { hardClash = intersectsRoute.PassesFilter(host); }
                    catch (Autodesk.Revit.Exceptions.ApplicationException) { hardClash = false; }
                    var map = hardClash ? hard : soft;
                    // Each map keys routes by id and collects every host for that route. A route
                    // can enter both maps until the cleanup below.
                    if (!map.TryGetValue(route.Id, out var hosts)) map[route.Id] = hosts = [];
                    hosts.Add(host);
                }
            }

            // A route with a real clash is reported as a clash only.
            foreach (var routeId in hard.Keys) soft.Remove(routeId);

            // Because soft no longer shares keys with hard, the combined selection holds each
            // route once.
            data.Application.ActiveUIDocument.Selection
                .SetElementIds([.. hard.Keys, .. soft.Keys]);

            // Only the first six routes and the first two hosts of each are listed; the counts in
            // the summary still cover all of them.
            string Listing(Dictionary<ElementId, List<Element>> clashes) =>
                string.Join("\n", clashes.Take(6).Select(x => Describe(doc.GetElement(x.Key))
                    + " → " + string.Join(", ", x.Value.Take(2).Select(Describe))));
            var summary = $"MEP routes checked: {mep.Length}\nStructural elements checked: {structure.Length}\nRequired clearance: {length.Format(clearance)}\n\n"
                + $"Hard clashes (geometry intersects): {hard.Count}\nClearance warnings (closer than the required gap, box-based): {soft.Count}"
                + (hard.Count + soft.Count is 0
                    ? "\n\nNo clash was found."
                    : (hard.Count > 0 ? "\n\nHard clashes:\n" + Listing(hard) : "")
                    + (soft.Count > 0 ? "\n\nClearance warnings:\n" + Listing(soft) : "")
                    + "\n\nAll listed MEP routes are selected.");

            // Openings use the user's clearance but never less than 25 mm.
            var openingClearance = System.Math.Max(clearance, Creation.Millimeters(25));
            // && binds tighter than ||, so a host counts when it is a floor accepted by
            // ClashOpenings.IsStructural, or any structural framing; columns and foundations are
            // not counted. The sum counts route-host pairs, not routes.
            var crossings = hard.Sum(x => x.Value.Count(h => h is Floor f && ClashOpenings.IsStructural(f) || h.Category?.Id.Value == (long)BuiltInCategory.OST_StructuralFraming));
            var dialog = new TaskDialog("MEP Clash Check")
            {
                MainInstruction = hard.Count + soft.Count is 0 ? "No clash found" : $"{hard.Count} hard clash(es), {soft.Count} clearance warning(s)",
                MainContent = summary,
                CommonButtons = TaskDialogCommonButtons.Close,
            };
            // The openings link appears only when at least one such pair exists.
            if (crossings > 0) dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                $"Create sleeves / openings for {crossings} beam and floor clash(es)",
                "Round routes get a round sleeve, ducts and trays a rectangular opening, each with the " + length.Format(openingClearance)
                + " clearance. You confirm before anything is created.");
            var choice = dialog.Show();
            if (choice is TaskDialogResult.CommandLink1)
            {
                // Declining the preview ends the command as succeeded with nothing changed.
                if (!ChangePreview.Confirm("Clash → Openings",
                    $"Beam / floor clashes to open: {crossings}\nClearance around each route: {length.Format(openingClearance)}\n\nSleeves keep 50 mm from beam edges; clashes that do not fit are listed afterwards. Columns are never cut."))
                    return Result.Succeeded;
                using var transaction = new Transaction(doc, "TalvoLix - Openings for MEP clashes");
                transaction.Start();
                // The whole hard map is passed, not only the pairs counted in crossings.
                var outcome = ClashOpenings.Create(doc, hard, openingClearance);
                // A failed commit is turned into an exception so the catch below logs it and
                // returns Failed.
                if (transaction.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("Revit could not create the openings.");
                // At most ten skipped entries are printed, followed by how many more remain.
                TaskDialog.Show("Clash → Openings", $"Openings created: {outcome.Created}\nAlready created earlier: {outcome.Existing}\nSkipped: {outcome.Skipped.Count}"
                    + (outcome.Skipped.Count == 0 ? "" : "\n\n" + string.Join("\n", outcome.Skipped.Take(10))
                    + (outcome.Skipped.Count > 10 ? $"\n… {outcome.Skipped.Count - 10} more" : "")));
            }
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Any error, including unparsable or negative clearance text, is written by
            // ErrorLog.Write, and its return value becomes Revit's failure message.
            message = ErrorLog.Write(ex, "MepWorks");
            return Result.Failed;
        }
    }

    /// <summary>
    /// Runs one collector per category, instances only, and concatenates the results in the order
    /// of the category list.
    /// </summary>
    internal static IEnumerable<Element> Elements(Document doc, IEnumerable<BuiltInCategory> categories) =>
        categories.SelectMany(category => new FilteredElementCollector(doc).OfCategory(category)
            .WhereElementIsNotElementType().ToElements());

    /// <summary>
    /// Box a is widened by gap on every side of all three axes. Comparisons are inclusive, so boxes
    /// that only touch count as overlapping.
    /// </summary>
    private static bool Overlaps(BoundingBoxXYZ a, BoundingBoxXYZ b, double gap) =>
        a.Min.X - gap <= b.Max.X && a.Max.X + gap >= b.Min.X && a.Min.Y - gap <= b.Max.Y && a.Max.Y + gap >= b.Min.Y && a.Min.Z - gap <= b.Max.Z && a.Max.Z + gap >= b.Min.Z;

    /// <summary>
    /// Label used in the dialogs: category name, or the runtime type name when there is no
    /// category, followed by the element id.
    /// </summary>
    internal static string Describe(Element element) =>
        $"{element.Category?.Name ?? element.GetType().Name} #{element.Id.Value}";
}

/// <summary>Finds MEP routes whose connectors are still open.</summary>
[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public sealed class MepEndpointCheckCmd : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var doc = Creation.Project(data);
        if (doc is null) return Result.Cancelled;

        try
        {
            // Only MEPCurve instances from the shared categories are checked; OfType drops
            // anything else.
            var routes = MepClashCheckCmd.Elements(doc, MepClashCheckCmd.MepCategories).OfType<MEPCurve>().ToArray();
            var open = new Dictionary<ElementId, int>();
            foreach (var route in routes)
            {
                // Only End connectors that report no connection are counted; a pipe joined at one
                // end and free at the other yields 1.
                var count = route.ConnectorManager.Connectors.Cast<Connector>()
                    .Count(connector => connector.ConnectorType == ConnectorType.End
                        && !connector.IsConnected);
                if (count > 0) open[route.Id] = count;
            }
            // The selection is replaced even when no route is open, which clears it.
            data.Application.ActiveUIDocument.Selection.SetElementIds(open.Keys.ToList());
            var listing = string.Join("\n", open.Take(10).Select(x => MepClashCheckCmd.Describe(doc.GetElement(x.Key))
                + $": {x.Value} open endpoint(s)"));
            TaskDialog.Show("MEP Endpoint Check",
                $"MEP routes checked: {routes.Length}\nRoutes with open endpoints: {open.Count}"
                + (listing == "" ? "\n\nNo open endpoints were found." : "\n\nSelected routes:\n" + listing));
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ErrorLog.Write(ex, "MepWorks");
            return Result.Failed;
        }
    }
}
