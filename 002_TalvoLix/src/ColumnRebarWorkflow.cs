/*
 * Creates, rebuilds and deletes the reinforcement of rectangular concrete columns in a Revit
 * model. Run drives the interactive path: it gathers columns, shows the dialog, groups columns
 * into stacked runs in continuous mode, turns each column into bar plans through
 * BuildContinuousRun and Build, and syncs the model with those plans inside one transaction. Every
 * bar made here gets a text tag starting with "CR:". The sync compares these tags with the plans'
 * keys: matching bars stay, missing ones are created, and tagged bars of the same columns that no
 * plan names are deleted. Apply and DeleteManaged do the same sync and removal with no dialog or
 * transaction of their own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using DialogResult = System.Windows.Forms.DialogResult;

namespace TalvoLix;

internal static class ColumnRebarWorkflow
{
  /// <summary>
  /// Returns Cancelled on any user cancel, and Failed, with the logged text in message, when an
  /// exception escapes the sync.
  /// </summary>
  public static Result Run(ExternalCommandData data, ref string message)
  {
    Document doc = Creation.Project(data);
    if (doc == null)
      return Result.Cancelled;
    UIDocument uidoc = data.Application.ActiveUIDocument;
    // Only selected structural columns that Revit accepts as rebar hosts are kept; other selected
    // elements are dropped without notice.
    FamilyInstance[] preselected = uidoc.Selection.GetElementIds()
        .Select(doc.GetElement)
        .OfType<FamilyInstance>()
        .Where(c => c.Category?.Id.Value == (long)BuiltInCategory.OST_StructuralColumns)
        .Where(RebarHostData.IsValidHost)
        .ToArray();
    // With nothing usable selected, the user picks one column; pressing Escape raises
    // OperationCanceledException, which maps to Cancelled.
    if (preselected.Length == 0)
    {
      try
      {
        Reference picked = uidoc.Selection.PickObject(ObjectType.Element,
            new ConcreteColumnFilter(), "Select Column to Reinforce");
        if (doc.GetElement(picked.ElementId) is not FamilyInstance one)
          return Result.Cancelled;
        preselected = new[] { one };
      }
      catch (Autodesk.Revit.Exceptions.OperationCanceledException)
      {
        return Result.Cancelled;
      }
    }
    RebarBarType[] types = RebarWorkflow.Types(doc);
    // Hook types are sorted by name so the dialog lists them in a stable order.
    RebarHookType[] hooks = new FilteredElementCollector(doc).OfClass(typeof(RebarHookType)).Cast<RebarHookType>()
        .OrderBy(h => h.Name).ToArray();
    // The dialog needs at least one bar type to offer, so the command stops before showing it.
    if (types.Length == 0)
    {
      TaskDialog.Show("Column Rebar", "Load at least one Rebar Bar Type into the project.");
      return Result.Cancelled;
    }
    using ColumnRebarDialog dialog = new(new ProjectLength(doc.GetUnits()), types, hooks, preselected.Length,
        preselected.Length == 1 ? Height(preselected[0]) : null);
    // The dialog gets project units for length display and, only when one column is chosen, that
    // column's height (null otherwise); it is parented to the Revit main window.
    DialogResult result = dialog.ShowDialog(new RevitWindow(data.Application.MainWindowHandle));
    if (result == DialogResult.Cancel)
      return Result.Cancelled;
    try
    {
      // Abort with DeleteRequested means the user asked to remove managed rebar instead of
      // applying settings; any other Abort falls through to the Cancelled check below.
      if (result == DialogResult.Abort && dialog.DeleteRequested)
        return Delete(doc, preselected, ref message);
      if (result != DialogResult.OK || dialog.Settings == null)
        return Result.Cancelled;
      if (new FilteredElementCollector(doc).OfClass(typeof(RebarShape)).GetElementCount() == 0)
        throw new InvalidOperationException("Load at least one Rebar Shape before applying Column Rebar.");
      // Continuous mode widens the selection to whole stacks of columns; otherwise each column is
      // its own run and gets no laps.
      List<FamilyInstance[]> runs = dialog.Settings.MemberMode == RebarMemberMode.Continuous
          ? FindContinuousRuns(doc, preselected)
          : preselected.Select(column => new[] { column }).ToList();
      // From here on the column list is the widened set, so the preview count and the stale search
      // include stacked columns the user did not select.
      preselected = runs.SelectMany(r => r).DistinctBy(c => c.Id.Value).ToArray();
      List<ColumnBarPlan> plans = [];
      foreach (FamilyInstance[] run in runs)
        BuildContinuousRun(plans, run, dialog.Settings);
      // Keys are compared ordinally; two plans with one key would give two bars the same tag, so
      // the sync refuses to run.
      HashSet<string> keys = plans.Select(plan => plan.Key).ToHashSet(StringComparer.Ordinal);
      if (keys.Count != plans.Count)
        throw new InvalidOperationException("Two column rebar paths have the same identity.");
      Dictionary<string, ElementId> managed = SyncTags.Find(doc, "CR:", "RB:");
      HashSet<string> hostIds = preselected.Select(c => c.Id.Value.ToString(CultureInfo.InvariantCulture)).ToHashSet();
      // A tag is stale when its second colon-separated field equals the id of one of these columns
      // and no current plan has that exact key. Example: with columns 101 and 202, a tag
      // "CR:101:..." missing from the plans is stale, while "CR:303:..." is left alone.
      ElementId[] stale = managed.Where(pair => pair.Key.Split(':').Length > 1 && hostIds.Contains(pair.Key.Split(':')[1])
          && !keys.Contains(pair.Key)).Select(p => p.Value).ToArray();
      // Plans whose key already exists count as unchanged and are neither recreated nor edited.
      ColumnBarPlan[] changes = plans.Where(x => !managed.ContainsKey(x.Key)).ToArray();
      if (!ChangePreview.Confirm("Column Rebar",
          $"Columns: {preselected.Length}\nRebar sets/bars to add: {changes.Length}\nManaged rebar to remove: {stale.Length}\n" +
          $"Unchanged: {plans.Count - changes.Length}\n\nUntagged reinforcement is untouched."))
        return Result.Cancelled;
      using Transaction transaction = new(doc, "TalvoLix - Sync Column Rebar");
      transaction.Start();
      // Deletion repeats the stale test used for the preview, so the number shown matches what is
      // removed.
      foreach (var pair in managed.Where(pair => pair.Key.Split(':').Length > 1
          && hostIds.Contains(pair.Key.Split(':')[1]) && !keys.Contains(pair.Key)))
        doc.Delete(pair.Value);
      List<ElementId> created = new();
      foreach (ColumnBarPlan plan in plans.Where(x => !managed.ContainsKey(x.Key)))
      {
        using BarTerminationsData terminations = new(doc);
        // An orientation is set only at the start, where main-bar base hooks sit; the end hook
        // keeps Revit's default orientation.
        if (plan.StartHook != null)
        {
          terminations.HookTypeIdAtStart = plan.StartHook.Id;
          terminations.TerminationOrientationAtStart = plan.StartOrientation;
        }
        if (plan.EndHook != null)
          terminations.HookTypeIdAtEnd = plan.EndHook.Id;
        // Both flags let Revit reuse a matching shape or create a new one; a null result throws,
        // which abandons the whole sync through the catch below.
        Rebar rebar = Rebar.CreateFromCurves(doc, plan.Style, plan.Type, plan.Host, plan.Normal,
            plan.Curves, terminations, true, true) ?? throw new InvalidOperationException(
            $"Revit could not create the selected rebar shape in column {plan.Host.Id.Value}.");
        // Plans built with a zero set length stay single bars; tie sets, whose set length is the
        // zone height, get a maximum-spacing layout that always includes the last bar and includes
        // the first only when the plan says so.
        if (plan.SetLength > doc.Application.ShortCurveTolerance)
          rebar.GetShapeDrivenAccessor().SetLayoutAsMaximumSpacing(plan.Spacing, plan.SetLength, true, plan.IncludeFirst, true);
        SyncTags.Set(rebar, plan.Key);
        created.Add(rebar.Id);
      }
      // Unchanged managed bars are added so the final selection shows all managed reinforcement of
      // the columns, not only the new bars.
      created.AddRange(plans.Where(p => managed.ContainsKey(p.Key)).Select(p => managed[p.Key]));
      // In a 3D view, bars are made visible through the concrete; a bar the view refuses is
      // skipped instead of failing the sync.
      if (doc.ActiveView is View3D active3D)
        foreach (ElementId id in created)
          if (doc.GetElement(id) is Rebar rebar)
          {
            try { rebar.SetUnobscuredInView(active3D, true); } catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
          }
      // A commit that does not report Committed is treated as a failure and reported through the
      // catch.
      if (transaction.Commit() != TransactionStatus.Committed)
        throw new InvalidOperationException("Revit did not commit Column Rebar changes.");
      if (created.Count > 0)
      {
        uidoc.Selection.SetElementIds(created);
        uidoc.ShowElements(created);
      }
      TaskDialog.Show("Column Rebar", $"Added: {changes.Length}\nRemoved: {stale.Length}\nUnchanged: {plans.Count - changes.Length}");
      return Result.Succeeded;
    }
    catch (Exception ex)
    {
      // Any failure, including Build's errors for unsuitable columns, goes to the error log, and
      // the returned text becomes the command's message.
      message = ErrorLog.Write(ex, nameof(ColumnRebarWorkflow));
      return Result.Failed;
    }
  }

  /// <summary>
  /// Same planning and sync as Run but without preview, dialog or transaction, so the caller must
  /// have a transaction open because elements are deleted and created here. Unlike Run it sets no
  /// 3D visibility and selects nothing.
  /// </summary>
  public static void Apply(Document doc, IEnumerable<FamilyInstance> selected, ColumnRebarSettings settings)
  {
    if (new FilteredElementCollector(doc).OfClass(typeof(RebarShape)).GetElementCount() == 0)
      throw new InvalidOperationException("Load at least one Rebar Shape before applying Column Rebar.");
    List<FamilyInstance[]> runs = settings.MemberMode == RebarMemberMode.Continuous
        ? FindContinuousRuns(doc, selected)
        : selected.Select(column => new[] { column }).ToList();
    FamilyInstance[] columns = runs.SelectMany(run => run).DistinctBy(column => column.Id.Value).ToArray();
    List<ColumnBarPlan> plans = [];
    foreach (FamilyInstance[] run in runs)
      BuildContinuousRun(plans, run, settings);
    HashSet<string> keys = plans.Select(plan => plan.Key).ToHashSet(StringComparer.Ordinal);
    if (keys.Count != plans.Count)
      throw new InvalidOperationException("Two column rebar paths have the same identity.");
    Dictionary<string, ElementId> managed = SyncTags.Find(doc, "CR:", "RB:");
    HashSet<string> hostIds = columns.Select(column => column.Id.Value.ToString(CultureInfo.InvariantCulture)).ToHashSet();
    foreach (var pair in managed.Where(pair => pair.Key.Split(':') is { Length: > 1 } &&
        hostIds.Contains(pair.Key.Split(':')[1]) && !keys.Contains(pair.Key)))
      doc.Delete(pair.Value);
    foreach (ColumnBarPlan plan in plans.Where(plan => !managed.ContainsKey(plan.Key)))
    {
      using BarTerminationsData terminations = new(doc);
      if (plan.StartHook != null)
      {
        terminations.HookTypeIdAtStart = plan.StartHook.Id;
        terminations.TerminationOrientationAtStart = plan.StartOrientation;
      }
      if (plan.EndHook != null)
        terminations.HookTypeIdAtEnd = plan.EndHook.Id;
      Rebar rebar = Rebar.CreateFromCurves(doc, plan.Style, plan.Type, plan.Host, plan.Normal,
          plan.Curves, terminations, true, true) ?? throw new InvalidOperationException(
          $"Revit could not create the selected rebar shape in column {plan.Host.Id.Value}.");
      if (plan.SetLength > doc.Application.ShortCurveTolerance)
        rebar.GetShapeDrivenAccessor().SetLayoutAsMaximumSpacing(plan.Spacing, plan.SetLength, true, plan.IncludeFirst, true);
      SyncTags.Set(rebar, plan.Key);
    }
  }

  /// <summary>
  /// Removes every managed bar whose tag names one of the given columns, whatever its role; the
  /// caller must have a transaction open. doc.Delete is called only when something was found.
  /// </summary>
  public static void DeleteManaged(Document doc, IEnumerable<FamilyInstance> columns)
  {
    HashSet<string> hostIds = columns.Select(column => column.Id.Value.ToString(CultureInfo.InvariantCulture)).ToHashSet();
    ElementId[] ids = SyncTags.Find(doc, "CR:", "RB:").Where(pair => pair.Key.Split(':').Length > 1 &&
        hostIds.Contains(pair.Key.Split(':')[1])).Select(pair => pair.Value).ToArray();
    if (ids.Length != 0)
      doc.Delete(ids);
  }

  /// <summary>
  /// Height of the column's model bounding box, or 0 when Revit gives no bounds; used only to
  /// prefill the dialog.
  /// </summary>
  private static double Height(FamilyInstance c)
  {
    BoundingBoxXYZ bounds = c.get_BoundingBox(null);
    return bounds == null ? 0 : bounds.Max.Z - bounds.Min.Z;
  }

  /// <summary>
  /// Groups selected columns into vertical stacks: for each selected column not yet in a run, every
  /// host column in the model whose bounding-box centre lies within the tolerance in plan is
  /// collected, ordered bottom to top by the box's lowest Z.
  /// </summary>
  private static List<FamilyInstance[]> FindContinuousRuns(Document doc, IEnumerable<FamilyInstance> selected)
  {
    // Centres within 25 mm in both X and Y count as one stack; Z is ignored, so columns on every
    // level at that position join.
    double tolerance = Creation.Millimeters(25);
    FamilyInstance[] all = new FilteredElementCollector(doc)
        .OfCategory(BuiltInCategory.OST_StructuralColumns)
        .WhereElementIsNotElementType()
        .OfType<FamilyInstance>()
        .Where(RebarHostData.IsValidHost)
        .ToArray();
    List<FamilyInstance[]> runs = new();
    HashSet<long> assigned = new();
    foreach (FamilyInstance start in selected)
    {
      // A selected column already placed in an earlier run is skipped, so selecting two columns of
      // one stack yields one run.
      if (!assigned.Add(start.Id.Value))
        continue;
      BoundingBoxXYZ bounds = start.get_BoundingBox(null);
      // Without bounds there is no position to compare, so the column forms a run alone.
      if (bounds == null)
      {
        runs.Add(new[] { start });
        continue;
      }
      var centre = (bounds.Min + bounds.Max) / 2.0;
      FamilyInstance[] ordered = all.Where(c =>
      {
        BoundingBoxXYZ other = c.get_BoundingBox(null);
        if (other == null)
          return false;
        var otherCentre = (other.Min + other.Max) / 2.0;
        return Math.Abs(otherCentre.X - centre.X) <= tolerance
            && Math.Abs(otherCentre.Y - centre.Y) <= tolerance;
      }).OrderBy(c => c.get_BoundingBox(null).Min.Z).ToArray();
      // Every found column is marked, so a later selected column of the same stack does not start
      // a second run.
      foreach (FamilyInstance column in ordered)
        assigned.Add(column.Id.Value);
      // If no host column matches, the start column alone is used.
      runs.Add(ordered.Length == 0 ? new[] { start } : ordered);
    }
    return runs;
  }

  /// <summary>
  /// Splits a run into per-column plans with laps of 40 main-bar diameters at the joints. Example
  /// with three stacked columns and 20 mm main bars: the lap is 800 mm; the bottom column gets 0
  /// below and 800 above with base hooks, the middle gets 800 at both ends without hooks, and the
  /// top gets 800 below and 0 above.
  /// </summary>
  private static void BuildContinuousRun(List<ColumnBarPlan> plans, FamilyInstance[] run, ColumnRebarSettings s)
  {
    double lap = 40.0 * s.MainType.BarModelDiameter;
    for (int i = 0; i < run.Length; i++)
      Build(plans, run[i], s, i > 0 ? lap : 0, i < run.Length - 1 ? lap : 0, i == 0);
  }

  /// <summary>
  /// Interactive removal of all managed rebar on the columns, with its own preview and transaction;
  /// errors are logged as in Run.
  /// </summary>
  private static Result Delete(Document doc, FamilyInstance[] columns, ref string message)
  {
    try
    {
      HashSet<string> ids = columns.Select(c => c.Id.Value.ToString(CultureInfo.InvariantCulture)).ToHashSet();
      ElementId[] managed = SyncTags.Find(doc, "CR:", "RB:")
          .Where(x => x.Key.Split(':') is { Length: > 1 } parts && ids.Contains(parts[1])).Select(x => x.Value).ToArray();
      // Finding nothing is reported as success, not as a cancel.
      if (managed.Length == 0)
      {
        TaskDialog.Show("Column Rebar", "No TalvoLix rebar was found on these columns.");
        return Result.Succeeded;
      }
      if (!ChangePreview.Confirm("Delete Column Rebar", $"Selected columns: {columns.Length}\n" +
          $"Managed rebar elements to delete: {managed.Length}\n\nUntagged reinforcement is untouched."))
        return Result.Cancelled;
      using Transaction transaction = new(doc, "TalvoLix - Delete Column Rebar");
      transaction.Start();
      doc.Delete(managed.ToList());
      transaction.Commit();
      TaskDialog.Show("Column Rebar", $"Deleted {managed.Length} managed rebar element(s).");
      return Result.Succeeded;
    }
    catch (Exception ex)
    {
      message = ErrorLog.Write(ex, nameof(ColumnRebarWorkflow));
      return Result.Failed;
    }
  }

  /// <summary>
  /// Plans main bars, optional middle bars, stirrup zones and optional dowels for one orthogonal
  /// rectangular column and appends them to plans. All geometry comes from the axis-aligned
  /// bounding box, the laps stretch only the main bars, and baseHooks decides whether main bars get
  /// the bottom hook.
  /// </summary>
  private static void Build(List<ColumnBarPlan> plans, FamilyInstance c, ColumnRebarSettings s,
      double lowerLap = 0, double upperLap = 0, bool baseHooks = true)
  {
    BoundingBoxXYZ box = c.get_BoundingBox(null) ?? throw new InvalidOperationException(
        $"Column {c.Id.Value} has no bounds.");

    // sin(2θ) is zero only at multiples of 90°, where the bounding box still matches the section:
    // 90° gives sin 180° = 0 and passes, while 45° gives 1 and is rejected.
    if (c.Location is LocationPoint columnPoint
        && Math.Abs(Math.Sin(2.0 * columnPoint.Rotation)) > 1.0e-4)
      throw new InvalidOperationException(
          $"Column {c.Id.Value} is rotated. This dialog currently supports orthogonal rectangular columns.");

    double effectiveCover = s.Cover;
    // Main bars and ties each sit at cover plus half their own diameter, so these margins locate
    // bar centrelines.
    double mainMargin = effectiveCover + s.MainType.BarModelDiameter / 2;
    double tieMargin = effectiveCover + s.StirrupType.BarModelDiameter / 2;

    double xMin = box.Min.X + mainMargin;
    double xMax = box.Max.X - mainMargin;
    double yMin = box.Min.Y + mainMargin;
    double yMax = box.Max.Y - mainMargin;
    // Main bars run past the box by the lap lengths, so the main bars of stacked columns overlap
    // at each joint.
    double zBottom = box.Min.Z + mainMargin - lowerLap;
    double zTop = box.Max.Z - mainMargin + upperLap;
    if (xMax <= xMin || yMax <= yMin || zTop <= zBottom)
      throw new InvalidOperationException(
          $"Column {c.Id.Value} is too small for the selected cover and main bars.");

    // Points come in pairs: first BarsX positions along X, corners included, each at yMin then
    // yMax; then BarsY inner positions along Y, corners excluded, each at xMin then xMax. Example:
    // BarsX 3 and BarsY 1 give six points on the yMin and yMax faces and two at the middle of the
    // xMin and xMax faces, eight bars in all.
    var pts = new List<XYZ>();
    for (int i = 0; i < s.BarsX; i++)
    {
      double x = xMin + (xMax - xMin) * i / (s.BarsX - 1);
      pts.Add(new XYZ(x, yMin, 0));
      pts.Add(new XYZ(x, yMax, 0));
    }
    for (int i = 0; i < s.BarsY; i++)
    {
      double y = yMin + (yMax - yMin) * (i + 1) / (s.BarsY + 1);
      pts.Add(new XYZ(xMin, y, 0));
      pts.Add(new XYZ(xMax, y, 0));
    }
    if (pts.Count < 4)
      throw new InvalidOperationException("At least four main bars are required.");
    // Centre spacing must be at least one main diameter plus 10 mm, leaving 10 mm clear; with 20
    // mm bars it must reach 30 mm in each direction that has bars.
    double clearMinimum = s.MainType.BarModelDiameter + Creation.Millimeters(10);
    bool fits = (xMax - xMin) / (s.BarsX - 1) >= clearMinimum
        && (s.BarsY == 0 || (yMax - yMin) / (s.BarsY + 1) >= clearMinimum);
    if (!fits)
      throw new InvalidOperationException(
          $"Column {c.Id.Value}: the selected main bars do not fit with 10 mm clear spacing.");
    for (int i = 0; i < pts.Count; i++)
    {
      XYZ p = pts[i];
      // Only the first column of a run hooks its main bars at the base; upper columns lap instead.
      var hook = baseHooks ? s.MainBottom : null;
      bool topSide = i >= 2 * s.BarsX;
      // The choice flips at index 2*BarsX, where the xMin/xMax points begin: in the first group
      // even (yMin) points get Left and odd (yMax) get Right, in the second group even (xMin) get
      // Right and odd (xMax) get Left.
      var orientation = (i % 2 == 0) != topSide
          ? RebarTerminationOrientation.Left : RebarTerminationOrientation.Right;
      // The point index, bar counts and laps are in the key, so changing the layout or a lap
      // replaces every main bar.
      plans.Add(new ColumnBarPlan(c, Tag(s.MainType, $"MAIN:{i}:{s.BarsX}:{s.BarsY}:BASE{baseHooks}:{SyncTags.Number(lowerLap)}:{SyncTags.Number(upperLap)}", hook, null),
          RebarWorkflow.Segment(new XYZ(p.X, p.Y, zBottom),
              new XYZ(p.X, p.Y, zTop)), XYZ.BasisX, RebarStyle.Standard, s.MainType, hook, null, 0, 0, orientation));
    }

    // Ties use their own margin, and their height stays inside the column box, without the laps.
    double stirrupMarginXMin = box.Min.X + tieMargin;
    double stirrupMarginXMax = box.Max.X - tieMargin;
    double stirrupMarginYMin = box.Min.Y + tieMargin;
    double stirrupMarginYMax = box.Max.Y - tieMargin;
    double stirrupZMin = box.Min.Z + tieMargin;
    double stirrupZMax = box.Max.Z - tieMargin;
    if (stirrupMarginXMax <= stirrupMarginXMin || stirrupMarginYMax <= stirrupMarginYMin
        || stirrupZMax <= stirrupZMin)
      throw new InvalidOperationException(
          $"Column {c.Id.Value} is too small for stirrups.");
    double zone = stirrupZMax - stirrupZMin;
    var zoneHeights = new double[s.ZoneCount];
    // Zone values are either absolute lengths that must sum to the tie height within 2 mm, or
    // ratios scaled to it. Example: a 3000 mm tie height with ratios 1, 2, 1 gives zones of 750,
    // 1500 and 750 mm.
    if (s.ZoneLengths)
    {
      for (int i = 0; i < s.ZoneCount; i++)
        zoneHeights[i] = s.Zones[i];
      if (Math.Abs(zoneHeights.Sum() - zone) > Creation.Millimeters(2))
        throw new InvalidOperationException($"Stirrup zone lengths for column {c.Id.Value} must add up to "
            + $"{new ProjectLength(c.Document.GetUnits()).Format(zone)}.");
    }
    else
    {
      double ratioTotal = s.Zones.Take(s.ZoneCount).Sum();
      for (int i = 0; i < s.ZoneCount; i++)
        zoneHeights[i] = zone * s.Zones[i] / ratioTotal;
    }
    // In two-leg mode, MiddleBars vertical bars of the stirrup type are spread evenly across X at
    // mid-depth, edges excluded; two bars land at one third and two thirds of the width.
    if (s.StirrupMode == 1 && s.MiddleBars > 0)
    {
      for (int i = 0; i < s.MiddleBars; i++)
      {
        double x = stirrupMarginXMin + (stirrupMarginXMax - stirrupMarginXMin) * (i + 1) / (s.MiddleBars + 1);
        plans.Add(new ColumnBarPlan(c, Tag(s.StirrupType, $"MID:{i}:{s.MiddleBars}"), RebarWorkflow.Segment(
            new XYZ(x, (stirrupMarginYMin + stirrupMarginYMax) / 2, stirrupZMin),
            new XYZ(x, (stirrupMarginYMin + stirrupMarginYMax) / 2, stirrupZMax)), XYZ.BasisX,
            RebarStyle.Standard, s.StirrupType, null, null, 0, 0, RebarTerminationOrientation.Left));
      }
    }
    double z = 0;
    double barDiameter = s.MainType.BarModelDiameter;
    // When no standard limits are returned, the user spacings serve as limits.
    IReadOnlyList<double> tieLimits = RebarSpacing.ColumnTieLimits(
        s.DistributionStandard, box.Max.X - box.Min.X, box.Max.Y - box.Min.Y, barDiameter) ?? s.Spacings;
    for (int zoneIndex = 0; zoneIndex < s.ZoneCount; zoneIndex++)
    {
      double height = zoneHeights[zoneIndex];
      // Spacing is capped by the standard's limit only for standards 1 and 2.
      double spacing = s.DistributionStandard is 1 or 2
          ? Math.Min(s.Spacings[zoneIndex], tieLimits[zoneIndex])
          : s.Spacings[zoneIndex];
      if (height <= c.Document.Application.ShortCurveTolerance)
        throw new InvalidOperationException($"Stirrup zone {zoneIndex + 1} is shorter than Revit tolerance.");
      // z accumulates zone heights, so each zone's first tie sits where the zone below ends.
      double loopZ = stirrupZMin + z;
      int legs = s.StirrupMode == 0 ? 1 : 2;
      // Two-leg mode splits the tie into two overlapping loops; the overlap is OverlapFactor
      // stirrup diameters plus 100 mm and must stay narrower than the tie width.
      double overlap = s.StirrupMode == 1
          ? s.OverlapFactor * s.StirrupType.BarModelDiameter + Creation.Millimeters(100) : 0;
      if (overlap >= stirrupMarginXMax - stirrupMarginXMin)
        throw new InvalidOperationException(
            $"Column {c.Id.Value}: stirrup overlap exceeds section width.");
      for (int leg = 0; leg < legs; leg++)
      {
        // Leg 0 runs from the left margin to past the middle and leg 1 from before the middle to
        // the right margin, centred so they share exactly the overlap. Example: margins 0 and 400
        // mm with a 180 mm overlap give 0–290 and 110–400.
        double r0 = legs == 1 ? stirrupMarginXMin : leg == 0 ? stirrupMarginXMin
            : (stirrupMarginXMin + stirrupMarginXMax - overlap) / 2;
        double r1 = legs == 1 ? stirrupMarginXMax : leg == 0
            ? (stirrupMarginXMin + stirrupMarginXMax + overlap) / 2 : stirrupMarginXMax;
        // Zone offset, height and spacing are in the key, so editing any zone replaces its tie
        // sets. Zones after the first leave out their first tie, which the zone below already
        // has at that height.
        plans.Add(new ColumnBarPlan(c, Tag(s.StirrupType, $"ST:{zoneIndex}:{leg}:{s.StirrupMode}:{s.OverlapFactor}:{SyncTags.Number(z)}:{SyncTags.Number(height)}:{SyncTags.Number(spacing)}",
          s.StirrupStart, s.StirrupEnd),
            RebarWorkflow.Loop(new XYZ(r0, stirrupMarginYMin, loopZ), new XYZ(r1, stirrupMarginYMin, loopZ),
                new XYZ(r1, stirrupMarginYMax, loopZ), new XYZ(r0, stirrupMarginYMax, loopZ)), XYZ.BasisZ,
            RebarStyle.StirrupTie, s.StirrupType, s.StirrupStart, s.StirrupEnd, height, spacing,
            RebarTerminationOrientation.Left, zoneIndex == 0));
      }
      z += height;
    }
    if (!s.Dowels)
      return;
    // Dowels are centred on the base of the column box and extend the dowel length both below and
    // above it, one at each main bar position.
    double dowelLength = s.DowelOverlapFactor * s.DowelType.BarModelDiameter + Creation.Millimeters(480);
    double levelZ = box.Min.Z;
    for (int i = 0; i < pts.Count; i++)
    {
      XYZ p = pts[i];
      XYZ lowerEnd = new(p.X, p.Y, levelZ - dowelLength);
      XYZ upperEnd = new(p.X, p.Y, levelZ + dowelLength);
      IList<Curve> curves;
      if (s.DowelMode == 0)
      {
        curves = RebarWorkflow.Segment(lowerEnd, upperEnd);
      }
      else
      {
        // Bent dowels gain a horizontal leg at the bottom, pointing in X toward the section
        // centre; its length is the smaller of a third of the dowel length and a quarter of the
        // smaller section size.
        double bend = Math.Min(dowelLength / 3, Math.Min(xMax - xMin, yMax - yMin) / 4);
        double sign = p.X < (xMin + xMax) / 2 ? bend : -bend;
        XYZ entry = new(p.X + sign, p.Y, levelZ - dowelLength);
        curves = new List<Curve>
        {
          Line.CreateBound(entry, lowerEnd),
          Line.CreateBound(lowerEnd, upperEnd)
        };
      }
      // Every dowel curve lies in a plane of constant Y, which matches the BasisY normal.
      plans.Add(new ColumnBarPlan(c, Tag(s.DowelType, $"DOWEL:{i}:{s.DowelMode}:{s.DowelOverlapFactor}"), curves,
          XYZ.BasisY, RebarStyle.Standard, s.DowelType, null, null, 0, 0,
          RebarTerminationOrientation.Left));
    }

    // Keys hold "CR:", a signature built from the column, bar type and cover, the role, and the
    // hook ids (0 when absent); changing any of these leaves the existing key unmatched, so a new
    // bar is planned.
    string Tag(RebarBarType type, string role, RebarHookType h0 = null, RebarHookType h1 = null)
        => $"CR:{RebarWorkflow.Signature(c, type, effectiveCover, 0)}:{role}:H{h0?.Id.Value ?? 0}:{h1?.Id.Value ?? 0}";
  }
}
