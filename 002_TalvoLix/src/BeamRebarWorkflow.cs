/*
 * Builds beam reinforcement as a list of bar plans and brings tagged rebar in the document in line
 * with that list. Run collects the selected or picked beams and grows them into collinear runs
 * joined end to end or through columns. It shows the settings dialog and then deletes managed bars
 * or goes through plan building. That stage builds main bars per run or per beam, adds support and
 * midspan bars, stirrups, merged support bars, lap doglegs and a clearance check. Each plan
 * carries a text key that encodes its geometry and settings, so bars whose key already exists are
 * kept, tagged bars of these beams with no matching key are deleted, and only new keys are
 * created. Apply repeats the same pipeline without any dialog or transaction of its own.
 * Structural columns are found by bounding box and decide where bars may run and where stirrups
 * must stop.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.Globalization;
 
namespace TalvoLix;
 
/// <summary>
/// Holds the beam rebar command and its geometry helpers; the helpers share no state and pass
/// results only through the plans list and the return values.
/// </summary>
internal static class BeamRebarWorkflow
{
    /// <summary>
    /// Entry point for the command: returns Cancelled whenever the user backs out, Failed with a
    /// logged message on any exception after the dialog, and Succeeded after a committed sync or
    /// delete.
    /// </summary>
    public static Result Run(ExternalCommandData data, ref string message)
    {
        // A null document from Creation.Project ends the command as cancelled before anything else
        // is read.
        var document = Creation.Project(data);
        if (document == null) return Result.Cancelled;
        var uidoc = data.Application.ActiveUIDocument;
        // Keeps only pre-selected structural framing instances that Revit accepts as rebar hosts;
        // other selected elements are silently ignored.
        var beams = uidoc.Selection.GetElementIds()
            .Select(document.GetElement)
            .OfType<FamilyInstance>()
            .Where(b => b.Category?.Id.Value == (long)BuiltInCategory.OST_StructuralFraming)
            .Where(RebarHostData.IsValidHost)
            .ToArray();
        // With no usable pre-selection the user picks one beam through ConcreteBeamFilter;
        // pressing Escape raises OperationCanceledException, which is turned into Cancelled.
        if (beams.Length == 0)
        {
            try
            {
                var pick = uidoc.Selection.PickObject(ObjectType.Element,
                    new ConcreteBeamFilter(), "Select Beam to Reinforce");
                // A pick that does not resolve to a family instance also cancels instead of
                // failing.
                if (document.GetElement(pick.ElementId) is not FamilyInstance beam)
                    return Result.Cancelled;
                beams = new[] { beam };
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        }
        // The original selection is kept apart because non-continuous member mode later discards
        // the connected groups and rebuilds one group per seed beam.
        var seedBeams = beams;
        // Each seed grows into a list of collinear beams; a seed already absorbed into an earlier
        // group adds no group of its own, so the group count can be smaller than the selection.
        var groups = ConnectedBeamGroups(document, beams);
        // Flattened list of every beam in every group, deduplicated by id, used for the preview,
        // the delete path and the ownership check.
        beams = groups.SelectMany(g => g).DistinctBy(b => b.Id.Value).ToArray();
        // Bar types come from RebarWorkflow; the first one supplies the bar diameter used in the
        // preview insets below.
        var types = RebarWorkflow.Types(document);
        // Hook types are sorted by name so the dialog lists them in a stable order.
        var hooks = new FilteredElementCollector(document).OfClass(typeof(RebarHookType)).Cast<RebarHookType>()
            .OrderBy(x => x.Name).ToArray();
        // An empty bar type list stops here, because both the preview and every plan need a bar
        // diameter.
        if (beams.Length == 0 || types.Length == 0)
        {
            TaskDialog.Show("Beam Rebar", "Load at least one Rebar Bar Type to reinforce the selected beam.");
            return Result.Cancelled;
        }
        // A side length is offered to the dialog only for a single straight beam whose stirrup
        // zone forms exactly one clear span; otherwise the value stays null.
        double? suggestedSideLength = null;
        if (beams.Length == 1 && (beams[0].Location as LocationCurve)?.Curve is Line suggestionAxis)
        {
            try
            {
                var suggestionOrigin = suggestionAxis.GetEndPoint(0);
                var suggestionBeamAxis = (suggestionAxis.GetEndPoint(1) - suggestionOrigin).Normalize();
                // Z cross the unit axis is the horizontal unit vector perpendicular to the beam,
                // pointing left of the axis in plan; every transverse offset in this file is
                // measured along it.
                var suggestionSide = XYZ.BasisZ.CrossProduct(suggestionBeamAxis).Normalize();
                var suggestionSection = ReadSection(beams[0], suggestionOrigin, suggestionSide);
                // Inset of 40 mm plus half the first bar type's diameter; for example a 12 mm bar
                // gives 46 mm, so a 5000 mm beam with no columns has one clear span from 46 to
                // 4954, a side length of 4908.
                var suggestionInset = Creation.Millimeters(40) + types[0].BarModelDiameter / 2;
                var clearSpans = ClearStirrupSpans(beams[0], suggestionOrigin,
                    suggestionBeamAxis, suggestionSide, suggestionSection,
                    suggestionInset, suggestionAxis.Length);
                // With columns at both ends and none in between the single span lies between the
                // column faces; an interior column yields two spans and no suggestion.
                if (clearSpans.Count == 1)
                    suggestedSideLength = clearSpans[0].To - clearSpans[0].From;
            }
            catch (InvalidOperationException)
            {
                // The dialog will report a detailed beam-geometry error when applying.
            }
        }
        // One preview row per beam, carrying the 1-based number of its group so the dialog can
        // show which beams form one run.
        var previewInfo = new List<BeamPreviewInfo>();
        for (int i = 0; i < groups.Count; i++)
        {
            foreach (var beam in groups[i])
            {
                // Width, depth, length and span count stay zero when the beam is not a straight
                // line or its section cannot be read.
                double width = 0, depth = 0, length = 0;
                int clearSpans = 0;
                if (beam.Location is LocationCurve loc && loc.Curve is Line geomAxis)
                {
                    length = geomAxis.Length;
                    try
                    {
                        var origin = geomAxis.GetEndPoint(0);
                        var axis = (geomAxis.GetEndPoint(1) - origin).Normalize();
                        var side = XYZ.BasisZ.CrossProduct(axis).Normalize();
                        var section = ReadSection(beam, origin, side);
                        // Width is the spread of the section along the side vector and depth the
                        // spread of elevations, both in internal units.
                        width = section.SideMax - section.SideMin;
                        depth = section.MaxZ - section.MinZ;
                        var inset = Creation.Millimeters(40) + types[0].BarModelDiameter / 2;
                        // Only the number of clear spans is shown, computed with the same 40 mm
                        // plus half-bar inset as the suggestion above.
                        clearSpans = ClearStirrupSpans(beam, origin, axis, side, section, inset, length).Count;
                    }
                    catch (InvalidOperationException)
                    {
                        // The dialog will report a detailed geometry error when applying.
                    }
                }
                previewInfo.Add(new BeamPreviewInfo(beam.Id.Value, beam.Symbol.Name,
                    width, depth, length, clearSpans, i + 1));
            }
        }
        // Lengths shown in the dialog and in later messages are formatted in the project's own
        // length units.
        var units = new ProjectLength(document.GetUnits());
        // The dialog returns the chosen action and, for apply, the settings; the window handle
        // parents it to the Revit main window.
        var (choice, settings) = BeamRebarSettingsWindow.Show(data.Application.MainWindowHandle,
            units, types, hooks, previewInfo, groups.Count, suggestedSideLength);
        if (choice == BeamRebarSettingsWindow.Action.Cancel) return Result.Cancelled;
        try
        {
            // Deletion works on the expanded beam list, so managed bars on every beam of the
            // connected runs are offered for removal.
            if (choice == BeamRebarSettingsWindow.Action.Delete)
                return DeleteManaged(document, beams, ref message);
            // A missing settings object is treated as a cancel rather than an error.
            if (settings == null) return Result.Cancelled;
            // In any mode other than Continuous each original seed forms its own group, so beams
            // reached only through connection are neither built nor reconciled.
            if (settings.MemberMode != RebarMemberMode.Continuous)
                groups = seedBeams.Select(beam => new List<FamilyInstance> { beam }).ToList();
            // Recomputed after the mode change so the ownership check below matches the beams that
            // actually get plans.
            beams = groups.SelectMany(group => group).DistinctBy(beam => beam.Id.Value).ToArray();
            // At least one RebarShape must be loaded before any plan is turned into a bar; the
            // check runs before planning so no geometry work is wasted.
            if (new FilteredElementCollector(document).OfClass(typeof(RebarShape))
                .GetElementCount() == 0)
                throw new InvalidOperationException("Load at least one Rebar Shape before applying Beam Rebar.");
            // Plans accumulate in order across all groups; later passes replace entries in place,
            // remove some and append others, and AutoBend depends on that order.
            var plans = new List<BeamBarPlan>();
            // Counters only feed the confirmation text: continuous runs built, and multi-beam
            // groups that fell back to per-beam bars lapping at supports.
            int continuousRuns = 0, separateRuns = 0;
            foreach (var group in groups)
            {
                // A continuous run is tried only for groups of two or more beams; it returns false
                // when the beam sections differ by more than 5 mm.
                bool built = group.Count > 1 && BuildContinuousMain(plans, group, settings);
                // Single-beam groups count toward neither counter.
                if (group.Count > 1) { if (built) continuousRuns++; else separateRuns++; }
                // Each beam always gets its stirrups and additional bars; its own main bars are
                // added only when it stands alone or the continuous run was not built.
                foreach (var b in group)
                    Build(plans, b, settings, group.Count == 1 || !built);
                // Support top bars of neighbouring beams in a multi-beam group are joined into
                // longer bars after every beam of that group has been planned.
                if (group.Count > 1)
                    MergeInteriorSupportBars(plans, group, settings);
            }
            // Doglegs are added before the clearance check, so laps the bend resolves no longer
            // trip that check.
            if (settings.AutoBendOverlaps)
                AutoBendLongitudinalLaps(plans, document, settings);
            // Throws on any remaining parallel bars that overlap along their length and sit closer
            // than half their two diameters plus 5 mm.
            ValidateLongitudinalClearance(plans, document);
            // An empty plan list means every bar group and stirrups were switched off.
            if (plans.Count == 0) throw new InvalidOperationException("Enable at least one main rebar group or stirrups.");
            foreach (var plan in plans)
            {
                // Each hook is checked against the bar type's permitted hooks before the
                // transaction starts, so a bad pairing never leaves a half-built set.
                if (plan.StartHook != null && !plan.Type.GetHookPermission(plan.StartHook.Id))
                    throw new InvalidOperationException($"Hook {plan.StartHook.Name} is not permitted for Bar Type {plan.Type.Name}. Select a compatible hook or None.");
                if (plan.EndHook != null && !plan.Type.GetHookPermission(plan.EndHook.Id))
                    throw new InvalidOperationException($"Hook {plan.EndHook.Name} is not permitted for Bar Type {plan.Type.Name}. Select a compatible hook or None.");
            }
            // Keys are the sync identity; two plans with one key could not both be matched to
            // existing bars, so a duplicate aborts the apply.
            var keys = plans.Select(p => p.Key).ToHashSet(StringComparer.Ordinal);
            if (keys.Count != plans.Count) throw new InvalidOperationException("Two beam rebar paths have the same identity.");
            // Existing tagged rebar whose key starts with either prefix, as a map from key to
            // element id.
            var managed = SyncTags.Find(document, "BR:", "RB:");
            // Only reconcile selected beams. This leaves floor, wall and area
            // reinforcement untouched even when it uses TalvoLix tags.
            var hostIds = beams.Select(b => b.Id.Value.ToString(CultureInfo.InvariantCulture)).ToHashSet();
            // A key counts as owned by the selection when its second colon-separated field is one
            // of the selected beam ids; keys with no colon are never owned.
            bool ManagedByThisBeam(string key)
            {
                var parts = key.Split(':');
                return parts.Length > 1 && hostIds.Contains(parts[1]);
            }
            // Tagged bars of these beams whose key no longer appears in the plans are stale and
            // will be deleted.
            var toDelete = managed.Where(p => ManagedByThisBeam(p.Key) && !keys.Contains(p.Key)).ToArray();
            // Only plans without an existing bar under the same key are created; a matching bar is
            // left exactly as it is.
            var toAdd = plans.Where(p => !managed.ContainsKey(p.Key)).ToArray();
            // The confirmation shows counts before anything is changed; declining returns
            // Cancelled with the document untouched.
            if (!ChangePreview.Confirm("Beam Rebar",
                $"Beams: {beams.Length}\nContinuous main-bar runs: {continuousRuns}\nRuns using support laps: {separateRuns}\nRebar sets/bars to add: {toAdd.Length}\nManaged rebar to remove: {toDelete.Length}\nUnchanged: {plans.Count - toAdd.Length}\n" + $"Longitudinal bars pass through supports. Stirrups are kept outside structural columns with {new ProjectLength(document.GetUnits()).Format(Creation.Millimeters(20))} clearance. Untagged reinforcement is untouched."))
                return Result.Cancelled;
            using var tx = new Transaction(document, "TalvoLix - Sync Beam Rebar");
            tx.Start();
            // Stale bars are deleted before creation inside the same transaction, so a failure
            // rolls both back together.
            foreach (var bar in toDelete) document.Delete(bar.Value);
            var addedIds = new List<ElementId>();
            foreach (var plan in toAdd)
            {
                // A fresh terminations object per bar, disposed at the end of each iteration;
                // hooks and orientations are set only for the ends that have a hook.
                using var ends = new BarTerminationsData(document);
                if (plan.StartHook != null)
                {
                    ends.HookTypeIdAtStart = plan.StartHook.Id;
                    ends.TerminationOrientationAtStart = plan.StartOrientation;
                }
                if (plan.EndHook != null)
                {
                    ends.HookTypeIdAtEnd = plan.EndHook.Id;
                    ends.TerminationOrientationAtEnd = plan.EndOrientation;
                }
                // Creation returning null is raised as an error naming the host beam, which rolls
                // back the whole transaction.
                var bar = Rebar.CreateFromCurves(document, plan.Style, plan.Type, plan.Host,
                    plan.Normal, plan.Curves, ends, true, true)
                    ?? throw new InvalidOperationException($"Revit could not create the selected bar shape in beam {plan.Host.Id.Value}.");
                // Only stirrup plans carry a set length; longitudinal bars have zero and stay
                // single bars. The set is laid out at maximum spacing over the zone, bars on the
                // normal side, last bar included, and the first bar only for the first zone, so
                // adjacent zones do not double a bar at their shared boundary.
                if (plan.SetLength > document.Application.ShortCurveTolerance)
                    bar.GetShapeDrivenAccessor().SetLayoutAsMaximumSpacing(plan.Spacing, plan.SetLength, true, plan.IncludeFirst, true);
                // The tag stores the key so the next run can recognise this bar.
                SyncTags.Set(bar, plan.Key);
                addedIds.Add(bar.Id);
            }
            // Kept bars are added to the list as well, so selection and zoom cover the whole
            // current reinforcement, not only the new bars.
            addedIds.AddRange(plans.Where(p => managed.ContainsKey(p.Key)).Select(p => managed[p.Key]));
            // In a 3D view every bar is set unobscured; a bar that refuses raises an exception
            // that is swallowed so display settings never block the sync.
            if (document.ActiveView is View3D view3D)
            {
                foreach (var id in addedIds)
                {
                    if (document.GetElement(id) is Rebar added)
                    {
                        try { added.SetUnobscuredInView(view3D, true); }
                        catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
                    }
                }
            }
            // A commit that does not report Committed is treated as a failure.
            if (tx.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException("Revit did not commit Beam Rebar changes.");
            // Selecting and showing the bars happens after the commit, when their ids are final.
            if (addedIds.Count > 0)
            {
                uidoc.Selection.SetElementIds(addedIds);
                uidoc.ShowElements(addedIds);
            }
            TaskDialog.Show("Beam Rebar", $"Added: {toAdd.Length}\nRemoved: {toDelete.Length}\nUnchanged: {plans.Count - toAdd.Length}");
            return Result.Succeeded;
        }
        catch (Exception ex) { message = ErrorLog.Write(ex, nameof(BeamRebarWorkflow)); return Result.Failed; }
    }
 
    /// <summary>
    /// Runs the same sync as Run with no prompts, confirmation or transaction, so the caller must
    /// already have a transaction open for the deletes and creations; every problem is raised as an
    /// exception.
    /// </summary>
    public static void Apply(Document doc, IEnumerable<FamilyInstance> selectedBeams,
        BeamRebarSettings settings)
    {
        // Unlike Run, the selection is filtered only by host validity, not by framing category,
        // and an empty result throws instead of prompting.
        var beams = selectedBeams.Where(RebarHostData.IsValidHost).ToArray();
        if (beams.Length == 0) throw new InvalidOperationException("Select at least one structural beam.");
        var groups = ConnectedBeamGroups(doc, beams);
        // Non-continuous mode rebuilds the groups from the filtered selection, dropping beams
        // reached only through connection.
        if (settings.MemberMode != RebarMemberMode.Continuous)
            groups = beams.Select(beam => new List<FamilyInstance> { beam }).ToList();
        beams = groups.SelectMany(group => group).DistinctBy(beam => beam.Id.Value).ToArray();
        if (new FilteredElementCollector(doc).OfClass(typeof(RebarShape)).GetElementCount() == 0)
            throw new InvalidOperationException("Load at least one Rebar Shape before applying Beam Rebar.");
        var plans = new List<BeamBarPlan>();
        foreach (var group in groups)
        {
            // Same group handling as Run, without the run counters.
            bool built = group.Count > 1 && BuildContinuousMain(plans, group, settings);
            foreach (var b in group) Build(plans, b, settings, group.Count == 1 || !built);
            if (group.Count > 1)
                MergeInteriorSupportBars(plans, group, settings);
        }
        // Order matters as in Run: doglegs first, then the clearance check that they are meant to
        // satisfy.
        if (settings.AutoBendOverlaps)
            AutoBendLongitudinalLaps(plans, doc, settings);
        ValidateLongitudinalClearance(plans, doc);
        if (plans.Count == 0) throw new InvalidOperationException("Enable at least one main rebar group or stirrups.");
        // Hook permission errors here omit the hint text shown in the interactive path.
        foreach (var plan in plans)
        {
            if (plan.StartHook != null && !plan.Type.GetHookPermission(plan.StartHook.Id))
                throw new InvalidOperationException($"Hook {plan.StartHook.Name} is not permitted for Bar Type {plan.Type.Name}.");
            if (plan.EndHook != null && !plan.Type.GetHookPermission(plan.EndHook.Id))
                throw new InvalidOperationException($"Hook {plan.EndHook.Name} is not permitted for Bar Type {plan.Type.Name}.");
        }
        // Duplicate keys abort before any element is touched.
        var keys = plans.Select(plan => plan.Key).ToHashSet(StringComparer.Ordinal);
        if (keys.Count != plans.Count) throw new InvalidOperationException("Two beam rebar paths have the same identity.");
        // Existing tagged bars keyed by their sync key, restricted below to the beams being
        // applied.
        var managed = SyncTags.Find(doc, "BR:", "RB:");
        var hostIds = beams.Select(beam => beam.Id.Value.ToString(CultureInfo.InvariantCulture)).ToHashSet();
        // Same ownership rule as in Run: the second colon-separated key field must be one of the
        // applied beam ids.
        bool ManagedByThisBeam(string key) { var parts = key.Split(':'); return parts.Length > 1 && hostIds.Contains(parts[1]); }
        // Stale owned bars are deleted before new ones are created.
        foreach (var bar in managed.Where(pair => ManagedByThisBeam(pair.Key) && !keys.Contains(pair.Key)).ToArray())
            doc.Delete(bar.Value);
        // Plans whose key already has a bar are skipped, leaving that bar unchanged.
        foreach (var plan in plans.Where(plan => !managed.ContainsKey(plan.Key)))
        {
            using var ends = new BarTerminationsData(doc);
            if (plan.StartHook != null)
            {
                ends.HookTypeIdAtStart = plan.StartHook.Id;
                ends.TerminationOrientationAtStart = plan.StartOrientation;
            }
            if (plan.EndHook != null)
            {
                ends.HookTypeIdAtEnd = plan.EndHook.Id;
                ends.TerminationOrientationAtEnd = plan.EndOrientation;
            }
            // Creation mirrors Run exactly, including the null check naming the host.
            var bar = Rebar.CreateFromCurves(doc, plan.Style, plan.Type, plan.Host,
                plan.Normal, plan.Curves, ends, true, true)
                ?? throw new InvalidOperationException($"Revit could not create the selected bar shape in beam {plan.Host.Id.Value}.");
            // Only stirrup plans get a set layout; longitudinal plans stay single bars.
            if (plan.SetLength > doc.Application.ShortCurveTolerance)
                bar.GetShapeDrivenAccessor().SetLayoutAsMaximumSpacing(plan.Spacing, plan.SetLength, true, plan.IncludeFirst, true);
            SyncTags.Set(bar, plan.Key);
        }
    }
 
    /// <summary>
    /// Deletes every tagged beam rebar whose key names one of the given beams; an empty result
    /// reports and returns Succeeded without opening a transaction.
    /// </summary>
    private static Result DeleteManaged(Document doc, FamilyInstance[] beams, ref string message)
    {
        try
        {
            // Beam ids as invariant strings, matched against the second field of each key as in
            // the sync paths.
            var ids = beams.Select(b => b.Id.Value.ToString(CultureInfo.InvariantCulture)).ToHashSet();
            var toDelete = SyncTags.Find(doc, "BR:", "RB:").Where(x =>
            {
                var parts = x.Key.Split(':');
                return parts.Length > 1 && ids.Contains(parts[1]);
            }).Select(x => x.Value).ToArray();
            // Nothing to delete is reported as a success.
            if (toDelete.Length == 0)
            {
                TaskDialog.Show("Beam Rebar", "No TalvoLix beam rebar was found on the selected beams.");
                return Result.Succeeded;
            }
            // The user confirms the count first; declining leaves the document untouched.
            if (!ChangePreview.Confirm("Delete Beam Rebar",
                $"Selected beams: {beams.Length}\nManaged rebar sets/bars to delete: {toDelete.Length}\n\nUntagged reinforcement is untouched."))
                return Result.Cancelled;
            using var tx = new Transaction(doc, "TalvoLix - Delete Beam Rebar");
            tx.Start();
            // All matched bars go in one Delete call inside the transaction.
            doc.Delete(toDelete.ToList());
            tx.Commit();
            TaskDialog.Show("Beam Rebar", $"Deleted {toDelete.Length} managed rebar element(s).");
            return Result.Succeeded;
        }
        catch (Exception ex) { message = ErrorLog.Write(ex, nameof(BeamRebarWorkflow)); return Result.Failed; }
    }
 
    /// <summary>
    /// Section extents of a beam: SideMin and SideMax are offsets along the side vector from the
    /// origin passed to ReadSection, MinZ and MaxZ are absolute elevations.
    /// </summary>
    internal sealed record BeamSection(double SideMin, double SideMax, double MinZ, double MaxZ);
 
    /// <summary>
    /// Measures the section by projecting every solid edge endpoint onto the side vector and onto
    /// Z, so the result depends on the origin and side passed in; callers in one run pass the same
    /// frame so their sections compare directly.
    /// </summary>
    internal static BeamSection ReadSection(
        FamilyInstance beam, XYZ origin, XYZ side)
    {
        var samples = new List<XYZ>();
        // Fine detail level without references gives the fullest solid geometry for sampling.
        var geometry = beam.get_Geometry(new Options
        {
            ComputeReferences = false,
            IncludeNonVisibleObjects = false,
            DetailLevel = ViewDetailLevel.Fine
        });
        // Walks geometry recursively, descending into family instances and sampling both endpoints
        // of every edge of non-empty solids.
        void Collect(GeometryElement? element)
        {
            if (element == null) return;
            foreach (var item in element)
            {
                // Solids with volume at or below 1e-9 are skipped.
                if (item is Solid solid && solid.Volume > 1e-9)
                {
                    foreach (Edge edge in solid.Edges)
                    {
                        var curve = edge.AsCurve();
                        samples.Add(curve.GetEndPoint(0));
                        samples.Add(curve.GetEndPoint(1));
                    }
                }
                else if (item is GeometryInstance instance)
                {
                    // Instance geometry is returned already placed in model coordinates, so nested
                    // samples share the frame of the top-level ones.
                    Collect(instance.GetInstanceGeometry());
                }
            }
        }
        Collect(geometry);
        if (samples.Count > 0)
        {
            // Signed distance of each sample from the origin along the side direction; the minimum
            // and maximum give the side faces.
            var offsets = samples.Select(p => side.DotProduct(p - origin)).ToArray();
            var left = offsets.Min();
            var right = offsets.Max();
            var bottom = samples.Min(p => p.Z);
            var top = samples.Max(p => p.Z);
            // Both the width and the height must exceed Revit's short curve tolerance, otherwise
            // the parametric fallback is tried.
            if (right - left > beam.Document.Application.ShortCurveTolerance
                && top - bottom > beam.Document.Application.ShortCurveTolerance)
                return new BeamSection(left, right, bottom, top);
        }
        // Fall back to the parametric section when the representation
        // exposes no usable edge solids.
        const BuiltInParameter SectionWidthParameter = (BuiltInParameter)(-1005502);
        // Section parameter is read from the type first, then from the instance.
        var widthParameter = beam.Symbol.get_Parameter(SectionWidthParameter)
            ?? beam.get_Parameter(SectionWidthParameter);
        // A missing parameter yields zero, which sends the lookup on to the named parameters.
        double width = widthParameter?.AsDouble() ?? 0;
        if (width <= 0)
        {
            // Width is a type parameter (e.g. "b") on typical structural
            // concrete beam families. Fall back to it when the section
            // shape parameter is missing or zero. Instance first, then
            // type, both as lengths in project units.
            foreach (var name in new[] { "b", "B", "Width", "width", "w" })
            {
                // Names are tried in the listed order; the first double parameter with a positive
                // value wins.
                var parameter = beam.LookupParameter(name)
                    ?? beam.Symbol.LookupParameter(name);
                if (parameter != null
                    && parameter.StorageType == StorageType.Double
                    && parameter.AsDouble() > 0)
                {
                    width = parameter.AsDouble();
                    break;
                }
            }
        }
        // The fallback section is centred on the location line, with the vertical extent taken
        // from the beam's model bounding box.
        var box = beam.get_BoundingBox(null);
        if (width > 0 && box != null)
            return new BeamSection(-width / 2, width / 2, box.Min.Z, box.Max.Z);
        // With neither samples nor a positive width, the beam cannot be reinforced and the error
        // reaches the user.
        throw new InvalidOperationException(
            $"Beam {beam.Id.Value} has no usable solid section or width parameter. " +
            "Use a solid rectangular structural framing family.");
    }
 
    /// <summary>
    /// Breadth-first search from each seed over all horizontal straight host beams, adding a beam
    /// when it is parallel, collinear in plan, at the same level, and either meets an end of the
    /// current beam or is joined to it through a column. Overlapping beams are not chained.
    /// </summary>
    private static List<List<FamilyInstance>> ConnectedBeamGroups(Document doc, FamilyInstance[] seeds)
    {
        // 30 mm tolerance for lateral offset, level difference, end gaps and overlap.
        var tolerance = Creation.Millimeters(30);
        // Candidate beams: framing instances that are rebar hosts with a straight, horizontal
        // location line, where the unit direction's Z component is below 0.0001.
        var allBeams = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_StructuralFraming)
            .WhereElementIsNotElementType()
            .OfType<FamilyInstance>()
            .Where(RebarHostData.IsValidHost)
            .Where(b => (b.Location as LocationCurve)?.Curve is Line l
                && Math.Abs((l.GetEndPoint(1) - l.GetEndPoint(0)).Normalize().Z) < 0.0001)
            .ToArray();
        // Every structural column instance, used only through its bounding box.
        var columns = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_StructuralColumns)
            .WhereElementIsNotElementType().ToArray();
        // Two nearby ends count as joined when they are at most 1500 mm apart and their midpoint
        // lies inside some column's bounding box grown by 30 mm on every side.
        bool JoinedAtColumn(XYZ p, XYZ q)
        {
            if (p.DistanceTo(q) > Creation.Millimeters(1500)) return false;
            var mid = (p + q) / 2;
            foreach (var column in columns)
            {
                var box = column.get_BoundingBox(null);
                if (box != null
                    && mid.Z >= box.Min.Z - tolerance && mid.Z <= box.Max.Z + tolerance
                    && mid.X >= box.Min.X - tolerance && mid.X <= box.Max.X + tolerance
                    && mid.Y >= box.Min.Y - tolerance && mid.Y <= box.Max.Y + tolerance)
                    return true;
            }
            return false;
        }
        // The assigned set spans all groups, so a beam joins at most one group.
        var groups = new List<List<FamilyInstance>>();
        var assigned = new HashSet<long>();
        foreach (var seed in seeds)
        {
            // A seed already reached from an earlier seed is skipped rather than opening a second
            // group.
            if (!assigned.Add(seed.Id.Value)) continue;
            var group = new List<FamilyInstance> { seed };
            var queue = new Queue<FamilyInstance>();
            queue.Enqueue(seed);
            while (queue.Count > 0)
            {
                // Curved or non-line beams in the queue add no neighbours.
                if (queue.Dequeue().Location is not LocationCurve loc || loc.Curve is not Line axis) continue;
                var p0 = axis.GetEndPoint(0); var p1 = axis.GetEndPoint(1);
                var axisDir = (p1 - p0).Normalize();
                foreach (var beam in allBeams)
                {
                    // Beams already placed in any group are never reconsidered.
                    if (assigned.Contains(beam.Id.Value)) continue;
                    if (beam.Location is not LocationCurve loc2 || loc2.Curve is not Line other) continue;
                    var q0 = other.GetEndPoint(0); var q1 = other.GetEndPoint(1);
                    var dir = (q1 - q0).Normalize();
                    // Parallel means the directions' dot product is at least 0.9999 in absolute
                    // value, so opposite drawing directions still qualify.
                    if (Math.Abs(axisDir.DotProduct(dir)) < 0.9999) continue;
                    // For a horizontal unit axis the Z component of this cross product is the
                    // signed plan distance of the other beam's start from this beam's line; its
                    // end is checked the same way next.
                    var lateral = (q0 - p0).CrossProduct(axisDir).Z;
                    if (Math.Abs(lateral) > tolerance) continue;
                    if (Math.Abs((q1 - p0).CrossProduct(axisDir).Z) > tolerance) continue;
                    // Both ends of the other beam must lie within 30 mm of this beam's start
                    // elevation.
                    if (Math.Abs(q0.Z - p0.Z) > tolerance || Math.Abs(q1.Z - p0.Z) > tolerance) continue;
                    // The closest pair among the four end combinations decides the joint; a gap
                    // over 30 mm is accepted only when the two ends are joined at a column.
                    var endpoints = new[] { (p0, q0), (p0, q1), (p1, q0), (p1, q1) }
                        .OrderBy(pair => pair.Item1.DistanceTo(pair.Item2)).First();
                    if (endpoints.Item1.DistanceTo(endpoints.Item2) > tolerance
                        && !JoinedAtColumn(endpoints.Item1, endpoints.Item2))
                        continue;
                    // lo and hi are the other beam's extent measured along this beam's axis from
                    // p0.
                    var lo = Math.Min(axisDir.DotProduct(q0 - p0), axisDir.DotProduct(q1 - p0));
                    var hi = Math.Max(axisDir.DotProduct(q0 - p0), axisDir.DotProduct(q1 - p0));
                    // The overlap is the shared length between 0..length of this beam and lo..hi;
                    // over 30 mm means the beams overlap rather than meet. For example this beam
                    // 0..5000 and another 5000..9000 overlap by 0 and join, while 4000..9000
                    // overlaps by 1000 and is rejected.
                    if (Math.Min(p0.DistanceTo(p1), Math.Max(lo, hi)) - Math.Max(0, Math.Min(lo, hi)) > tolerance) continue;
                    // New members go back into the queue so the run keeps growing from their ends.
                    assigned.Add(beam.Id.Value); group.Add(beam); queue.Enqueue(beam);
                }
            }
            groups.Add(group);
        }
        return groups;
    }
 
    /// <summary>
    /// Plans main top, bottom and side bars as single straight bars over the whole run, hosted by
    /// its first beam. Returns false, adding nothing, when any beam's section differs from the
    /// first by more than 5 mm; throws when the run or a bar layer does not fit.
    /// </summary>
    private static bool BuildContinuousMain(List<BeamBarPlan> plans, List<FamilyInstance> group, BeamRebarSettings s)
    {
        // The group is assumed to hold straight location lines, as ConnectedBeamGroups only admits
        // those.
        var axisLine = (Line)((LocationCurve)group[0].Location).Curve;
        var origin = axisLine.GetEndPoint(0);
        var axis = (axisLine.GetEndPoint(1) - origin).Normalize();
        // The axis is flipped to point toward positive X, or positive Y when X is near zero, so
        // the run's start, end and keys do not depend on how the first beam was drawn.
        if (axis.X < -0.000001 || (Math.Abs(axis.X) < 0.000001 && axis.Y < 0)) axis = axis.Negate();
        var endpoints = group.SelectMany(b =>
        {
            var l = (Line)((LocationCurve)b.Location).Curve;
            return new[] { l.GetEndPoint(0), l.GetEndPoint(1) };
        }).ToArray();
        // The run spans from the smallest to the largest projection of all beam endpoints on the
        // axis.
        double min = endpoints.Min(p => axis.DotProduct(p - origin));
        double max = endpoints.Max(p => axis.DotProduct(p - origin));
        if (max - min <= group[0].Document.Application.ShortCurveTolerance)
            throw new InvalidOperationException("Connected beam run is too short.");
        var start = origin + axis * min;
        var end = origin + axis * max;
        var side = XYZ.BasisZ.CrossProduct(axis).Normalize();
        // Beams are ordered by their lower projection, so the host is the beam at the run's start.
        var ordered = group.OrderBy(b =>
        {
            var a = (Line)((LocationCurve)b.Location).Curve;
            return Math.Min(axis.DotProduct(a.GetEndPoint(0) - origin), axis.DotProduct(a.GetEndPoint(1) - origin));
        }).ToArray();
        var host = ordered[0];
        double gap = Creation.Millimeters(5);
        // Every section is read in the frame of the run start and side vector, so extents of
        // different beams compare directly.
        var section = ReadSection(host, start, side);
        foreach (var beam in ordered.Skip(1))
        {
            var other = ReadSection(beam, start, side);
            // Any face off by more than 5 mm returns false, and the caller builds per-beam main
            // bars instead.
            if (Math.Abs(other.SideMin - section.SideMin) > gap
                || Math.Abs(other.SideMax - section.SideMax) > gap
                || Math.Abs(other.MinZ - section.MinZ) > gap
                || Math.Abs(other.MaxZ - section.MaxZ) > gap)
                return false;
        }
        // Ordered beam ids and the rounded run end points go into every key, so a change in the
        // chain or its extent yields new keys and replaces the bars.
        var chain = string.Join(",", ordered.Select(b => b.Id.Value));
        static string Point(XYZ p) => $"{SyncTags.Number(p.X)},{SyncTags.Number(p.Y)},{SyncTags.Number(p.Z)}";
        var runEnds = Point(start) + ":" + Point(end);
        // Key built from the host signature, the run, the bar role and both hook ids, with 0
        // standing for no hook.
        string Key(RebarBarType type, string role, RebarHookType? h0, RebarHookType? h1) =>
            $"BR:{RebarWorkflow.Signature(host, type, s.Cover)}:RUN:{chain}:{runEnds}:{role}:H{h0?.Id.Value ?? 0}:{h1?.Id.Value ?? 0}";
        // Places count bars at elevation z spread evenly from left to right across the section, or
        // one bar centred between them, over the run's longitudinal range.
        void Plan(string role, RebarBarType type, RebarHookType? h0, RebarHookType? h1,
            int count, double z, double left, double right)
        {
            var inset = BarInset(s, type);
            // Throws when several bars are asked for but there is no width, or when the run is not
            // longer than twice the inset.
            if (count > 1 && right <= left || max - min <= 2 * inset)
                throw new InvalidOperationException("Connected beam run is too small for " + role + " bars.");
            // Centre spacing must be at least one diameter plus 10 mm; for example 200 mm of width
            // for 3 bars of 16 mm gives 100 mm, well over the 26 mm needed.
            if (count > 1 && (right - left) / (count - 1) < type.BarModelDiameter + Creation.Millimeters(10))
                throw new InvalidOperationException("Connected beam run: " + role + " bars do not fit with 10 mm clear spacing.");
            // The range covers the whole run and reaches into end columns up to the cover from
            // their far faces.
            var range = LongitudinalRange(host, start, axis, side, section, max - min, inset, s.Cover);
            var a = start + axis * range.From;
            var b = start + axis * range.To;
            for (int i = 0; i < count; i++)
            {
                double y = count == 1 ? (left + right) / 2 : left + (right - left) * i / (count - 1);
                var curveStart = new XYZ(a.X + side.X * y, a.Y + side.Y * y, z);
                var curveEnd = new XYZ(b.X + side.X * y, b.Y + side.Y * y, z);
                // The role prefix decides the plane: top and bottom bars use the side vector as
                // normal, side bars use Z.
                bool top = role.StartsWith("TOP", StringComparison.Ordinal);
                bool bottom = role.StartsWith("BOTTOM", StringComparison.Ordinal);
                var normal = top || bottom ? side : XYZ.BasisZ;
                // Top and side bars take Left for both end orientations and bottom bars take
                // Right.
                var startOrientation = top ? RebarTerminationOrientation.Left
                    : bottom ? RebarTerminationOrientation.Right
                    : RebarTerminationOrientation.Left;
                var endOrientation = top ? RebarTerminationOrientation.Left
                    : bottom ? RebarTerminationOrientation.Right
                    : RebarTerminationOrientation.Left;
                // Count, index, range and orientations are part of the role, so changing any of
                // them gives a new key.
                var barRole = $"{role}:{count}:{i}:{SyncTags.Number(range.From)}:{SyncTags.Number(range.To)}:" +
                    $"O{(int)startOrientation}:{(int)endOrientation}";
                // Zero set length and spacing mark a single bar.
                plans.Add(new BeamBarPlan(host, Key(type, barRole, h0, h1), RebarWorkflow.Segment(curveStart, curveEnd),
                    normal, RebarStyle.Standard, type, h0, h1, 0, 0, true,
                    startOrientation, endOrientation));
            }
        }
 
        if (s.Top)
        {
            // Top bars sit one inset below the top face and span between the side insets.
            double topInset = BarInset(s, s.TopType);
            Plan("TOP", s.TopType, s.TopStartHook, s.TopEndHook, s.TopCount,
                section.MaxZ - topInset, section.SideMin + topInset, section.SideMax - topInset);
        }
        if (s.Bottom)
        {
            double bottomInset = BarInset(s, s.BottomType);
            Plan("BOTTOM", s.BottomType, s.BottomStartHook, s.BottomEndHook, s.BottomCount,
                section.MinZ + bottomInset, section.SideMin + bottomInset, section.SideMax - bottomInset);
        }
        // Two vertical lines of side bars, one per face, each spread evenly in height between the
        // bottom and top insets.
        if (s.Side)
        {
            double inset = BarInset(s, s.SideType);
            double left = section.SideMin + inset, right = section.SideMax - inset;
            double bottom = section.MinZ + inset, top = section.MaxZ - inset;
            // Vertical spacing between side bars must be at least one diameter plus 10 mm, or the
            // run is rejected.
            if ((top - bottom) / (s.SideCount + 1) < s.SideType.BarModelDiameter + Creation.Millimeters(10))
                throw new InvalidOperationException("Connected beam run: side bars do not fit with 10 mm clear spacing.");
            for (int sl = 0; sl < 2; sl++) for (int n = 0; n < s.SideCount; n++)
            {
                double y = sl == 0 ? left : right;
                double z = bottom + (n + 1) * (top - bottom) / (s.SideCount + 1);
                // Each side bar is planned on its own with count 1 and left equal to right, so it
                // sits exactly at y.
                Plan($"SIDE:{sl}:{n}", s.SideType, s.SideStartHook, s.SideEndHook, 1, z, y, y);
            }
        }
        return true;
    }
 
    /// <summary>
    /// Gives the along-axis start and end of a longitudinal bar from the beam start: inset from
    /// each end by default, extended into a column that sits at an end and overlaps the section,
    /// stopping columnInset short of the column's far face.
    /// </summary>
    private static (double From, double To) LongitudinalRange(
        FamilyInstance beam, XYZ start, XYZ axis, XYZ side,
        BeamSection section, double total, double inset, double columnCover = -1)
    {
        double rangeStart = inset;
        double rangeEnd = total - inset;
        // A negative columnCover, the default, uses the bar inset inside columns as well.
        double columnInset = columnCover >= 0 ? columnCover : inset;
        double tolerance = Creation.Millimeters(30);
        foreach (var element in new FilteredElementCollector(beam.Document)
            .OfCategory(BuiltInCategory.OST_StructuralColumns).WhereElementIsNotElementType())
        {
            var box = element.get_BoundingBox(null);
            // Columns whose box misses the section's elevation range by more than 30 mm are
            // ignored.
            if (box == null || box.Max.Z < section.MinZ - tolerance || box.Min.Z > section.MaxZ + tolerance)
                continue;
            // Only the plan footprint of the column box is used; Z is dropped so the projections
            // measure plan distances.
            var corners = new[]
            {
                new XYZ(box.Min.X, box.Min.Y, 0), new XYZ(box.Min.X, box.Max.Y, 0),
                new XYZ(box.Max.X, box.Min.Y, 0), new XYZ(box.Max.X, box.Max.Y, 0)
            };
            // Columns entirely to one side of the section by more than 30 mm are ignored.
            var left = corners.Min(p => side.DotProduct(p - start));
            if (corners.Max(p => side.DotProduct(p - start)) < section.SideMin - tolerance
                || left > section.SideMax + tolerance)
                continue;
            var from = corners.Min(p => axis.DotProduct(p - start));
            var to = corners.Max(p => axis.DotProduct(p - start));
            // A column touching the start within 30 mm can only lengthen the bar: for example a
            // column from -400 to 0 with a 40 mm column inset moves the start from the inset to
            // -360.
            if (from <= tolerance && to >= -tolerance)
                rangeStart = Math.Min(rangeStart, from + columnInset);
            // The end is extended the same way by a column reaching the end within 30 mm.
            if (from <= total + tolerance && to >= total - tolerance)
                rangeEnd = Math.Max(rangeEnd, to - columnInset);
        }
        // A range no longer than Revit's short curve tolerance is rejected for this beam.
        if (rangeEnd - rangeStart <= beam.Document.Application.ShortCurveTolerance)
            throw new InvalidOperationException(
                $"Beam {beam.Id.Value} has no valid longitudinal bar length.");
        return (rangeStart, rangeEnd);
    }
 
    /// <summary>
    /// Bends straight longitudinal bars that lap parallel bars of another beam too closely,
    /// offsetting the overlapping stretch vertically with sloped transitions. Each bar is compared
    /// only with earlier candidates and bent at most once.
    /// </summary>
    private static void AutoBendLongitudinalLaps(
        List<BeamBarPlan> plans, Document doc, BeamRebarSettings settings)
    {
        // Candidates are single straight bars that have a lap layer; midspan bars, middle bars and
        // stirrups are left alone.
        var candidates = plans
            .Select((plan, index) => (plan, index))
            .Where(x => Layer(x.plan) != null && x.plan.Curves.Count == 1 && x.plan.Curves[0] is Line)
            .Select(x => (x.index, plan: x.plan, line: (Line)x.plan.Curves[0]))
            .ToArray();
        double tolerance = doc.Application.ShortCurveTolerance;
        for (int i = 0; i < candidates.Length; i++)
        {
            var current = candidates[i];
            var a0 = current.line.GetEndPoint(0);
            var a1 = current.line.GetEndPoint(1);
            double length = a0.DistanceTo(a1);
            if (length <= tolerance) continue;
            var axis = (a1 - a0).Normalize();
            // Only earlier candidates are compared, so in a clashing pair the later bar in the
            // plans list is the one bent; comparisons use the straight lines captured here.
            for (int j = 0; j < i; j++)
            {
                var other = candidates[j];
                // Bars of the same host never lap each other.
                if (other.plan.Host.Id == current.plan.Host.Id) continue;
                var layer = Layer(current.plan);
                // A support top bar laps with the other beam's top bars when they are on, taken
                // one top bar and 10 mm higher, in their layer. It is then bent over the same span
                // as this beam's top bars and stays that far below them.
                double raise = layer == "SUPPORT" && settings.Top
                    ? settings.TopType.BarModelDiameter + Creation.Millimeters(10) : 0;
                // A support top bar is compared with the other beam's top bars when it has a
                // raise; all other bars are compared with the same layer.
                if (Layer(other.plan) != (raise > 0 ? "TOP" : layer)) continue;
                bool bothTop = layer is "TOP" or "SUPPORT";
                var b0 = other.line.GetEndPoint(0);
                var b1 = other.line.GetEndPoint(1);
                var otherAxis = (b1 - b0).Normalize();
                if (Math.Abs(axis.DotProduct(otherAxis)) < 0.9999) continue;
                // The perpendicular distance from the other bar's start to this bar's line, with
                // this bar lifted by the raise when it is a support bar.
                double lateral = (b0 - a0 - XYZ.BasisZ * raise).CrossProduct(axis).GetLength();
                // Required separation is half of each diameter plus 10 mm; for example 16 mm and
                // 20 mm bars need 28 mm.
                double required = (current.plan.Type.BarModelDiameter
                    + other.plan.Type.BarModelDiameter) / 2 + Creation.Millimeters(10);
                if (lateral >= required) continue;
                // The other bar's extent measured along this bar, clipped to this bar's own
                // 0..length; an overlap no longer than tolerance needs no bend.
                double aStart = axis.DotProduct(b0 - a0);
                double aEnd = axis.DotProduct(b1 - a0);
                double overlapStart = Math.Max(0, Math.Min(aStart, aEnd));
                double overlapEnd = Math.Min(length, Math.Max(aStart, aEnd));
                if (overlapEnd - overlapStart <= tolerance) continue;
                // The shift is what is missing to reach the required separation.
                double shift = required - lateral;
                // Top and support top bars are pushed further down by one top bar and 10 mm when
                // support top bars are on, so the dogleg clears that extra layer. The negative
                // sign turns the shift downward for them and for side bars, away from the top
                // layers; bottom bars shift up.
                if (bothTop && settings.SupportTopBars)
                    shift += settings.TopType.BarModelDiameter + Creation.Millimeters(10);
                if (layer != "BOTTOM") shift = -shift;
                // The new path keeps the bar's ends but runs shifted over the overlap, with
                // transitions outside it.
                var curves = Dogleg(a0, axis, length, overlapStart, overlapEnd, shift,
                    current.plan.Type.BarModelDiameter, tolerance);
                // Overlap and shift are added to the key, so a different lap geometry produces a
                // different bar.
                var key = current.plan.Key + ":DOGLEG:" + SyncTags.Number(overlapStart) + ":" + SyncTags.Number(overlapEnd)
                    + ":" + SyncTags.Number(shift);
                // The record copy keeps host, type and hooks and replaces only the key and curves
                // at the plan's original index.
                plans[current.index] = current.plan with { Key = key, Curves = curves };
                break;
            }
        }
    }
 
    /// <summary>
    /// Checks every pair of straight segments of standard-style plans, including dogleg pieces and
    /// bars of the same host, and throws on the first pair that is parallel, overlaps along its
    /// length and is closer than half the two diameters plus 5 mm.
    /// </summary>
    private static void ValidateLongitudinalClearance(
        IReadOnlyList<BeamBarPlan> plans, Document doc)
    {
        var segments = plans
            .Where(p => p.Style == RebarStyle.Standard)
            .SelectMany(p => p.Curves.OfType<Line>().Select(line => (plan: p, line)))
            .ToArray();
        double tolerance = doc.Application.ShortCurveTolerance;
        for (int i = 0; i < segments.Length; i++)
        {
            for (int j = 0; j < i; j++)
            {
                var current = segments[i];
                var other = segments[j];
                // Segments of the same plan, such as the pieces of one dogleg, are not checked
                // against each other.
                if (current.plan.Key == other.plan.Key) continue;
                var a0 = current.line.GetEndPoint(0);
                var a1 = current.line.GetEndPoint(1);
                var b0 = other.line.GetEndPoint(0);
                var b1 = other.line.GetEndPoint(1);
                var axis = a1 - a0;
                var otherAxis = b1 - b0;
                double length = axis.GetLength();
                double otherLength = otherAxis.GetLength();
                if (length <= tolerance || otherLength <= tolerance) continue;
                // Axes are normalised by hand here after the zero-length segments have been
                // skipped.
                axis /= length;
                otherAxis /= otherLength;
                // Sloped dogleg transitions are not parallel to straight bars, so only the flat
                // stretches are compared.
                if (Math.Abs(axis.DotProduct(otherAxis)) < 0.9999) continue;
                double from = axis.DotProduct(b0 - a0);
                double to = axis.DotProduct(b1 - a0);
                // Overlap along the axis at or below tolerance means the bars do not run side by
                // side.
                if (Math.Min(length, Math.Max(from, to)) - Math.Max(0, Math.Min(from, to)) <= tolerance) continue;
                // The clearance is measured from the other segment's start, the same point
                // AutoBend uses.
                double lateral = (b0 - a0).CrossProduct(axis).GetLength();
                double required = (current.plan.Type.BarModelDiameter
                    + other.plan.Type.BarModelDiameter) / 2 + Creation.Millimeters(5);
                if (lateral >= required) continue;
                throw new InvalidOperationException(
                    $"Longitudinal rebar clearance conflict remains between beam {current.plan.Host.Id.Value} and beam {other.plan.Host.Id.Value}. " +
                    $"Required clear separation: {new ProjectLength(doc.GetUnits()).Format(required)}. " +
                    "Adjust bar counts, cover, or enable Auto Bend at Rebar Laps.");
            }
        }
    }
 
    /// <summary>
    /// Turns a straight bar into a polyline offset by shift along Z over the overlap. It climbs or
    /// drops over run = max(150 mm, 6 diameters) before and after the overlap unless the overlap
    /// reaches a bar end, where the end itself is shifted.
    /// </summary>
    private static IList<Curve> Dogleg(XYZ start, XYZ axis, double length,
        double overlapStart, double overlapEnd, double shift, double diameter, double tolerance)
    {
        // For example a 20 mm bar gives max(150, 120) = 150 mm and a 32 mm bar gives 192 mm.
        double run = Math.Max(Creation.Millimeters(150), 6 * diameter);
        bool beginsHere = overlapStart <= tolerance;
        bool endsHere = overlapEnd >= length - tolerance;
        // Stations are pairs of distance along the bar and vertical offset. For length 6000,
        // overlap 5000..6000, shift -28 and run 150 they are 0/0, 4850/0, 5000/-28, 6000/-28,
        // 6000/-28, which collapse to three lines.
        var stations = new List<(double Along, double Transverse)> { (0, beginsHere ? shift : 0) };
        if (!beginsHere)
        {
            stations.Add((Math.Max(0, overlapStart - run), 0));
            stations.Add((overlapStart, shift));
        }
        stations.Add((overlapEnd, shift));
        if (!endsHere)
            stations.Add((Math.Min(length, overlapEnd + run), 0));
        stations.Add((length, endsHere ? shift : 0));
        // Stations are sorted by distance along the bar and turned into model points from the bar
        // start.
        var points = stations
            .OrderBy(x => x.Along)
            .Select(x => start + axis * x.Along + XYZ.BasisZ * x.Transverse)
            .ToList();
        // Consecutive points within tolerance are merged, which removes the doubled end station
        // when the overlap reaches an end.
        for (int i = points.Count - 1; i > 0; i--)
            if (points[i].DistanceTo(points[i - 1]) <= tolerance) points.RemoveAt(i);
        // Middle points on a straight line with their neighbours are removed, so unbent stretches
        // stay single segments.
        for (int i = points.Count - 2; i > 0; i--)
        {
            var a = (points[i] - points[i - 1]).Normalize();
            var b = (points[i + 1] - points[i]).Normalize();
            if (a.CrossProduct(b).GetLength() < 1e-7) points.RemoveAt(i);
        }
        // Fewer than two points cannot form a bar.
        if (points.Count < 2)
            throw new InvalidOperationException("Automatic rebar lap offset produced an invalid path.");
        return Enumerable.Range(0, points.Count - 1)
            .Select(i => (Curve)Line.CreateBound(points[i], points[i + 1])).ToArray();
    }
 
    /// <summary>
    /// Finds the along-axis extents of columns that overlap the beam's section and lie within 30 mm
    /// of its length, sorted and merged when their gap is at most 30 mm; the ranges are not clipped
    /// to the beam.
    /// </summary>
    private static List<(double From, double To)> ColumnRanges(
        FamilyInstance beam, XYZ start, XYZ axis, XYZ side, BeamSection section, double total)
    {
        double tolerance = Creation.Millimeters(30);
        var raw = new List<(double From, double To)>();
        foreach (var element in new FilteredElementCollector(beam.Document)
            .OfCategory(BuiltInCategory.OST_StructuralColumns).WhereElementIsNotElementType())
        {
            var box = element.get_BoundingBox(null);
            if (box == null || box.Max.Z < section.MinZ - tolerance || box.Min.Z > section.MaxZ + tolerance)
                continue;
            var corners = new[]
            {
                new XYZ(box.Min.X, box.Min.Y, 0), new XYZ(box.Min.X, box.Max.Y, 0),
                new XYZ(box.Max.X, box.Min.Y, 0), new XYZ(box.Max.X, box.Max.Y, 0)
            };
            double minSide = corners.Min(p => side.DotProduct(p - start));
            if (corners.Max(p => side.DotProduct(p - start)) < section.SideMin - tolerance
                || minSide > section.SideMax + tolerance)
                continue;
            double from = corners.Min(p => axis.DotProduct(p - start));
            double to = corners.Max(p => axis.DotProduct(p - start));
            // For example columns spanning -400..0 and 5800..6200 on a 6000 beam both qualify.
            if (to >= -tolerance && from <= total + tolerance) raw.Add((from, to));
        }
        // Sorting by start lets one pass merge ranges that touch or overlap within tolerance.
        raw.Sort((a, b) => a.From.CompareTo(b.From));
        var merged = new List<(double From, double To)>();
        foreach (var range in raw)
        {
            if (merged.Count == 0 || range.From > merged[merged.Count - 1].To + tolerance)
                merged.Add(range);
            else
                merged[merged.Count - 1] = (merged[merged.Count - 1].From, Math.Max(merged[merged.Count - 1].To, range.To));
        }
        return merged;
    }
 
    /// <summary>
    /// Adds midspan bottom bars in every clear span and support top bars over every column, each as
    /// a set of straight bars without hooks, in a layer just inside the main top or bottom bars.
    /// </summary>
    private static void BuildAdditionalBars(
        List<BeamBarPlan> plans, FamilyInstance beam, BeamRebarSettings s,
        XYZ start, XYZ axis, XYZ side, BeamSection section, double total)
    {
        // Keys carry the ADDITIONAL marker that MergeInteriorSupportBars and Layer look for.
        string Key(RebarBarType type, string role) =>
            "BR:" + RebarWorkflow.Signature(beam, type, s.Cover) + ":ADDITIONAL:" + role;
        // Spreads count bars at elevation z across the section, between the side insets for this
        // bar type, from one distance along the axis to another.
        void AddSet(RebarBarType type, string role, int count, double z, double from, double to)
        {
            double inset = BarInset(s, type);
            double left = section.SideMin + inset;
            double right = section.SideMax - inset;
            // Throws when there is no width left or the requested length is not longer than
            // tolerance.
            if (right <= left || to - from <= beam.Document.Application.ShortCurveTolerance)
                throw new InvalidOperationException($"Beam {beam.Id.Value}: {role} has no valid bar space.");
            if (count > 1 && (right - left) / (count - 1) < type.BarModelDiameter + Creation.Millimeters(10))
                throw new InvalidOperationException($"Beam {beam.Id.Value}: {role} bars do not fit with 10 mm clear spacing.");
            for (int barIndex = 0; barIndex < count; barIndex++)
            {
                double y = count == 1 ? (left + right) / 2
                    : left + (right - left) * barIndex / (count - 1);
                var barStart = start + axis * from + side * y;
                var barEnd = start + axis * to + side * y;
                // The elevation is forced to z so the bar stays level whatever the beam start's
                // height.
                barStart = new XYZ(barStart.X, barStart.Y, z);
                barEnd = new XYZ(barEnd.X, barEnd.Y, z);
                plans.Add(new BeamBarPlan(beam, Key(type,
                    $"{role}:{count}:{barIndex}:{SyncTags.Number(from)}:{SyncTags.Number(to)}"),
                    RebarWorkflow.Segment(barStart, barEnd), XYZ.BasisZ, RebarStyle.Standard, type,
                    null, null, 0, 0, true, RebarTerminationOrientation.Left,
                    RebarTerminationOrientation.Left));
            }
        }
 
        // Nothing is computed when both kinds of additional bar are off.
        if (!s.SupportTopBars && !s.MidspanBottomBars) return;
        double topInset = BarInset(s, s.TopType);
        // Clear spans here use the top bar inset, not the stirrup cover, so they can differ
        // slightly from the stirrup spans.
        var clearSpans = ClearStirrupSpans(beam, start, axis, side, section, topInset, total);
 
        if (s.MidspanBottomBars)
        {
            // Midspan bars sit one bottom diameter plus 10 mm above the main bottom layer when
            // that layer is on.
            double z = section.MinZ + BarInset(s, s.BottomType);
            if (s.Bottom) z += s.BottomType.BarModelDiameter + Creation.Millimeters(10);
            // They must stay below the top cover line or the beam is rejected.
            if (z >= section.MaxZ - s.Cover)
                throw new InvalidOperationException($"Beam {beam.Id.Value}: no vertical space for midspan bottom bars.");
            // Each midspan set is centred in its clear span with the given percentage of its
            // length; for example 60% of 5000 gives bars from centre -1500 to centre +1500.
            double ratio = s.MidspanLengthPercent / 100.0;
            for (int clearSpan = 0; clearSpan < clearSpans.Count; clearSpan++)
            {
                var span = clearSpans[clearSpan];
                var centre = (span.From + span.To) / 2;
                var length = (span.To - span.From) * ratio / 2;
                AddSet(s.BottomType, $"MIDSPAN:{clearSpan}:{s.MidspanLengthPercent}", s.MidspanBarCount,
                    z, centre - length, centre + length);
            }
        }
 
        if (s.SupportTopBars)
        {
            // Column ranges locate the supports; the run limits keep the extended bars within the
            // beam's longitudinal range.
            var columns = ColumnRanges(beam, start, axis, side, section, total);
            var runLimits = LongitudinalRange(beam, start, axis, side, section,
                total, BarInset(s, s.TopType));
            // Support bars sit one top diameter plus 10 mm below the main top layer when that
            // layer is on.
            double z = section.MaxZ - BarInset(s, s.TopType);
            if (s.Top) z -= s.TopType.BarModelDiameter + Creation.Millimeters(10);
            if (z <= section.MinZ + s.Cover)
                throw new InvalidOperationException($"Beam {beam.Id.Value}: no vertical space for support top bars.");
            double ratio = s.SupportExtensionPercent / 100.0;
            for (int column = 0; column < columns.Count; column++)
            {
                var columnRange = columns[column];
                // The clear span ending before this column and the one starting after it, each
                // within 30 mm; a missing span comes back as the default pair (0, 0).
                var previous = clearSpans.Where(x => x.To <= columnRange.From + Creation.Millimeters(30))
                    .OrderByDescending(x => x.To).FirstOrDefault();
                var following = clearSpans.Where(x => x.From >= columnRange.To - Creation.Millimeters(30))
                    .OrderBy(x => x.From).FirstOrDefault();
                // The bar runs the given percentage of the neighbouring clear span past each
                // column face; a missing span gives no extension. For example a column from 5000
                // to 5400 with a preceding span of 4954 at 25% starts the bar at about 3761.
                double from = previous.To > previous.From ? columnRange.From - (previous.To - previous.From) * ratio
                    : columnRange.From;
                double to = following.To > following.From ? columnRange.To + (following.To - following.From) * ratio
                    : columnRange.To;
                // Extensions are clipped to the longitudinal range, so end columns do not push
                // bars past the beam.
                from = Math.Max(runLimits.From, from);
                to = Math.Min(runLimits.To, to);
                // Clipped sets that are too short are dropped rather than rejected.
                if (to - from > beam.Document.Application.ShortCurveTolerance)
                    AddSet(s.TopType, $"SUPPORT:{column}:{s.SupportExtensionPercent}", s.SupportBarCount,
                        z, from, to);
            }
        }
    }

    /// <summary>
    /// Inside one connected group, joins support top bars of the same type that are collinear
    /// within 5 mm and touch or overlap along the axis into one bar hosted by the first bar's beam,
    /// then swaps the originals for the merged bars.
    /// </summary>
    private static void MergeInteriorSupportBars(
        List<BeamBarPlan> plans, List<FamilyInstance> group, BeamRebarSettings s)
    {
        if (!s.SupportTopBars || group.Count < 2) return;
        // Only plans hosted by beams of this group are considered.
        var scope = group.Select(x => x.Id.Value).ToHashSet();
        var candidates = plans
            .Select((plan, index) => (plan, index))
            .Where(x => scope.Contains(x.plan.Host.Id.Value)
                     && x.plan.Key.Contains(":ADDITIONAL:SUPPORT:", StringComparison.Ordinal)
                     && x.plan.Curves.Count == 1
                     && x.plan.Curves[0] is Line)
            .ToList();
        // Fewer than two candidates leaves nothing to join.
        if (candidates.Count < 2) return;
        double tolerance = Creation.Millimeters(5);
        // consumedPlans marks every candidate already placed in a run; mergedConsumed only those
        // in runs of two or more, which are the ones removed.
        var consumedPlans = new HashSet<int>();
        var mergedConsumed = new HashSet<int>();
        var replacements = new List<BeamBarPlan>();
        // Each unconsumed candidate seeds a run that then absorbs matching bars.
        foreach (var seed in candidates)
        {
            if (consumedPlans.Contains(seed.index)) continue;
            var run = new List<(BeamBarPlan plan, int index, Line line)>
            {
                (seed.plan, seed.index, (Line)seed.plan.Curves[0])
            };
            consumedPlans.Add(seed.index);
            bool found;
            // Passes repeat until one adds nothing, because candidates may join only after the run
            // has grown toward them.
            do
            {
                found = false;
                foreach (var candidate in candidates)
                {
                    if (consumedPlans.Contains(candidate.index)) continue;
                    // Bars of different types are never merged.
                    if (candidate.plan.Type.Id != seed.plan.Type.Id) continue;
                    var axis = (run[0].line.GetEndPoint(1) - run[0].line.GetEndPoint(0)).Normalize();
                    var candidateLine = (Line)candidate.plan.Curves[0];
                    var candidateAxis = (candidateLine.GetEndPoint(1) - candidateLine.GetEndPoint(0)).Normalize();
                    if (Math.Abs(axis.DotProduct(candidateAxis)) < 0.9999) continue;
                    var origin = run[0].line.GetEndPoint(0);
                    // Collinearity: the candidate's start must lie within 5 mm of the run's first
                    // line, which also means the same height and side offset.
                    if ((candidateLine.GetEndPoint(0) - origin).CrossProduct(axis).GetLength() > tolerance)
                        continue;
                    // The run's current extent measured along the axis from its first line's
                    // start.
                    double runMin = run.Min(x => Math.Min(
                        axis.DotProduct(x.line.GetEndPoint(0) - origin),
                        axis.DotProduct(x.line.GetEndPoint(1) - origin)));
                    double runMax = run.Max(x => Math.Max(
                        axis.DotProduct(x.line.GetEndPoint(0) - origin),
                        axis.DotProduct(x.line.GetEndPoint(1) - origin)));
                    double candidateMin = Math.Min(
                        axis.DotProduct(candidateLine.GetEndPoint(0) - origin),
                        axis.DotProduct(candidateLine.GetEndPoint(1) - origin));
                    double candidateMax = Math.Max(
                        axis.DotProduct(candidateLine.GetEndPoint(0) - origin),
                        axis.DotProduct(candidateLine.GetEndPoint(1) - origin));
                    // Merge every same-level support bar touching or
                    // slightly overlapping this run (columns/joints).
                    if (candidateMin > runMax + tolerance
                        || candidateMax < runMin - tolerance) continue;
                    // Joining bars are added to the run and consumed so no other run can take
                    // them.
                    run.Add((candidate.plan, candidate.index, candidateLine));
                    consumedPlans.Add(candidate.index);
                    found = true;
                }
            } while (found);
            // A run of one bar is left unchanged in the plans.
            if (run.Count == 1) continue;
            foreach (var item in run) mergedConsumed.Add(item.index);
            var first = run[0].line;
            var axis2 = (first.GetEndPoint(1) - first.GetEndPoint(0)).Normalize();
            var origin2 = first.GetEndPoint(0);
            // The merged bar spans from the lowest to the highest projection of all bars in the
            // run.
            double totalStart = run.Min(x => Math.Min(
                axis2.DotProduct(x.line.GetEndPoint(0) - origin2),
                axis2.DotProduct(x.line.GetEndPoint(1) - origin2)));
            double totalEnd = run.Max(x => Math.Max(
                axis2.DotProduct(x.line.GetEndPoint(0) - origin2),
                axis2.DotProduct(x.line.GetEndPoint(1) - origin2)));
            var mergedStart = origin2 + axis2 * totalStart;
            var mergedEnd = origin2 + axis2 * totalEnd;
            // Sorted distinct host ids plus both rounded end points make the merged key stable
            // whatever the discovery order.
            var hosts = string.Join(",", run.Select(x => x.plan.Host.Id.Value).Distinct().OrderBy(x => x));
            var key = "BR:" + RebarWorkflow.Signature(run[0].plan.Host, run[0].plan.Type, s.Cover)
                + ":ADDITIONAL:SUPPORT-RUN:" + hosts + ":"
                + SyncTags.Number(mergedStart.X) + ":" + SyncTags.Number(mergedStart.Y) + ":" + SyncTags.Number(mergedStart.Z) + ":"
                + SyncTags.Number(mergedEnd.X) + ":" + SyncTags.Number(mergedEnd.Y) + ":" + SyncTags.Number(mergedEnd.Z);
            // The merged bar is hosted by the run's first bar's beam and has no hooks.
            replacements.Add(new BeamBarPlan(run[0].plan.Host, key,
                RebarWorkflow.Segment(mergedStart, mergedEnd), XYZ.BasisZ, RebarStyle.Standard,
                run[0].plan.Type, null, null, 0, 0, true,
                RebarTerminationOrientation.Left, RebarTerminationOrientation.Left));
        }
        if (replacements.Count == 0) return;
        // Originals are removed by key, which the earlier uniqueness of keys makes exact.
        var removeKeys = candidates.Where(x => mergedConsumed.Contains(x.index))
            .Select(x => x.plan.Key).ToHashSet(StringComparer.Ordinal);
        plans.RemoveAll(x => removeKeys.Contains(x.Key));
        // Merged bars are appended at the end of the list, so AutoBend compares them after all
        // other bars.
        plans.AddRange(replacements);
    }
 
    /// <summary>
    /// Gives the stretches of the beam between structural columns that can take stirrups: each
    /// column's footprint along the axis, grown by 20 mm on both sides and clipped to the inset
    /// range, cuts the range into clear spans.
    /// </summary>
    private static List<(double From, double To)> ClearStirrupSpans(
        FamilyInstance beam, XYZ start, XYZ axis, XYZ side, BeamSection section,
        double inset, double total)
    {
        double columnStart = inset;
        double columnEnd = total - inset;
        // The 20 mm gap also widens the vertical and side tests for which columns count.
        double extension = Creation.Millimeters(20);
        var columns = new List<(double From, double To)>();
        foreach (var element in new FilteredElementCollector(beam.Document)
            .OfCategory(BuiltInCategory.OST_StructuralColumns).WhereElementIsNotElementType())
        {
            var box = element.get_BoundingBox(null);
            if (box == null || box.Max.Z < section.MinZ - extension || box.Min.Z > section.MaxZ + extension)
                continue;
            var corners = new[]
            {
                new XYZ(box.Min.X, box.Min.Y, 0), new XYZ(box.Min.X, box.Max.Y, 0),
                new XYZ(box.Max.X, box.Min.Y, 0), new XYZ(box.Max.X, box.Max.Y, 0)
            };
            if (corners.Max(p => side.DotProduct(p - start)) < section.SideMin - extension
                || corners.Min(p => side.DotProduct(p - start)) > section.SideMax + extension)
                continue;
            var from = corners.Min(p => axis.DotProduct(p - start)) - extension;
            var to = corners.Max(p => axis.DotProduct(p - start)) + extension;
            // For example on a 6000 beam with inset 46, columns at -200..200 and 5800..6200 become
            // 46..220 and 5780..5954 after growth and clipping.
            if (to > columnStart && from < columnEnd)
                columns.Add((Math.Max(from, columnStart), Math.Min(to, columnEnd)));
        }
        // Columns are sorted by start so a single cursor sweep finds the gaps.
        columns.Sort((a, b) => a.From.CompareTo(b.From));
        var spans = new List<(double From, double To)>();
        double cursor = columnStart;
        foreach (var column in columns)
        {
            // A gap longer than tolerance before the next column becomes a span; in the example
            // that gives one span, 220..5780.
            if (column.From > cursor + beam.Document.Application.ShortCurveTolerance)
                spans.Add((cursor, column.From));
            // Overlapping columns only move the cursor forward, never back.
            cursor = Math.Max(cursor, column.To);
        }
        // The stretch after the last column counts only when longer than tolerance.
        if (columnEnd > cursor + beam.Document.Application.ShortCurveTolerance)
            spans.Add((cursor, columnEnd));
        return spans;
    }
 
    /// <summary>
    /// Centre inset of a bar from the concrete face: cover, plus the stirrup diameter when stirrups
    /// are on, plus half the bar; for example 40 + 10 + 8 = 58 mm for a 16 mm bar.
    /// </summary>
    private static double BarInset(BeamRebarSettings s, RebarBarType type) =>
        s.Cover + (s.Stirrups ? s.StirrupType.BarModelDiameter : 0) + type.BarModelDiameter / 2;
    /// <summary>
    /// Rounds a spacing down to a multiple of 25 mm, with 50 mm as the floor; for example 137.5 mm
    /// gives 125 mm and 40 mm gives 50 mm.
    /// </summary>
    private static double CodeSpacing(double maximum)
    {
        double step = Creation.Millimeters(25);
        double rounded = Math.Floor(maximum / step) * step;
        return Math.Max(Creation.Millimeters(50), rounded);
    }
    /// <summary>
    /// The layer a bar laps in at a shared support: top, bottom, side or support top bars, each
    /// with its own kind. Other bars (midspan bars, stirrups) give null and are never bent.
    /// </summary>
    private static string? Layer(BeamBarPlan plan) =>
        plan.Key.Contains(":ADDITIONAL:SUPPORT", StringComparison.Ordinal) ? "SUPPORT"
        : plan.Key.Contains(":SIDE:", StringComparison.Ordinal) ? "SIDE"
        : IsMainBar(plan) ? (plan.Key.Contains(":TOP:", StringComparison.Ordinal) ? "TOP" : "BOTTOM") : null;
    /// <summary>
    /// Main bars are recognised by a TOP or BOTTOM field in the key, which covers both per-beam
    /// bars and continuous runs.
    /// </summary>
    internal static bool IsMainBar(BeamBarPlan plan) =>
        plan.Key.Contains(":TOP:", StringComparison.Ordinal)
        || plan.Key.Contains(":BOTTOM:", StringComparison.Ordinal);
    /// <summary>
    /// Plans all reinforcement of one beam: main top, bottom and side bars when includeMain is set,
    /// then additional bars, then the middle bars and stirrups the settings ask for. Throws when
    /// the beam is curved, sloped or too small.
    /// </summary>
    private static void Build(List<BeamBarPlan> plans, FamilyInstance beam, BeamRebarSettings s,
        bool includeMain)
    {
        // Only straight location lines are supported.
        if (beam.Location is not LocationCurve loc || loc.Curve is not Line axisLine)
            throw new InvalidOperationException($"Beam {beam.Id.Value} must have a straight location line.");
        var start = axisLine.GetEndPoint(0); var end = axisLine.GetEndPoint(1);
        var axis = (end - start).Normalize();
        // A unit axis with a Z component over 0.0001 counts as sloped and is rejected.
        if (Math.Abs(axis.Z) > 0.0001)
            throw new InvalidOperationException(
                $"Sloped beam {beam.Id.Value} is not supported by this Beam Rebar dialog.");
        var side = XYZ.BasisZ.CrossProduct(axis).Normalize();
        // The section is read in the frame of this beam's own start, so offsets below are from its
        // location line.
        var section = ReadSection(beam, start, side);
        double total = start.DistanceTo(end);
        // Key and BeamKey below build identical keys; bars of one beam differ only by role, bar
        // type and hooks.
        string Key(RebarBarType type, string role, RebarHookType? h0, RebarHookType? h1) =>
            $"BR:{RebarWorkflow.Signature(beam, type, s.Cover)}:{role}:H{h0?.Id.Value ?? 0}:{h1?.Id.Value ?? 0}";
        // Spreads count main bars at elevation z across the section for one layer, over the
        // longitudinal range, which reaches into end columns up to the cover from their far faces.
        void AddBars(string label, bool enabled, RebarBarType type, RebarHookType? h0, RebarHookType? h1,
            int count, double z)
        {
            if (!enabled) return;
            double inset = BarInset(s, type);
            double left = section.SideMin + inset, right = section.SideMax - inset;
            // The section must leave width after the insets and the beam must be longer than twice
            // the inset.
            if (right <= left || total <= 2 * inset)
                throw new InvalidOperationException($"Beam {beam.Id.Value} is too small for {label} bars and cover.");
            var range = LongitudinalRange(beam, start, axis, side, section, total, inset, s.Cover);
            bool isBottomBar = label == "BOTTOM";
            // Bottom bars are pulled back at both ends by the larger of their diameter and 20 mm;
            // for example a 25 mm bar loses 25 mm at each end.
            if (isBottomBar)
            {
                double clearance = Math.Max(type.BarModelDiameter, Creation.Millimeters(20));
                range = (range.From + clearance, range.To - clearance);
                if (range.To - range.From <= beam.Document.Application.ShortCurveTolerance)
                    throw new InvalidOperationException(
                        $"Beam {beam.Id.Value} is too short after bottom-bar end clearance.");
            }
            var a = start + axis * range.From;
            var b = start + axis * range.To;
            // Centre spacing across the width must be at least one diameter plus 10 mm.
            if (count > 1 && (right - left) / (count - 1) < type.BarModelDiameter + Creation.Millimeters(10))
                throw new InvalidOperationException($"Beam {beam.Id.Value}: {label} bars do not fit the section with 10 mm clear spacing.");
            for (int i = 0; i < count; i++)
            {
                // One bar sits mid-width; more bars run from the left inset to the right inset in
                // equal steps.
                double y = count == 1 ? (left + right) / 2 : left + (right - left) * i / (count - 1);
                var curveStart = new XYZ(a.X + side.X * y, a.Y + side.Y * y, z);
                var curveEnd = new XYZ(b.X + side.X * y, b.Y + side.Y * y, z);
                bool isTopBar = label == "TOP";
                // Top and bottom bars use the side vector as normal, other layers use Z.
                var normal = isTopBar || isBottomBar ? side : XYZ.BasisZ;
                // Bottom bars turn their terminations Right, all others Left, at both ends.
                var startOrientation = isTopBar ? RebarTerminationOrientation.Left :
                    isBottomBar ? RebarTerminationOrientation.Right : RebarTerminationOrientation.Left;
                var endOrientation = isTopBar ? RebarTerminationOrientation.Left :
                    isBottomBar ? RebarTerminationOrientation.Right : RebarTerminationOrientation.Left;
                // Count, index, range and orientations are part of the role, so changing any of
                // them gives a new key.
                var role = $"{label}:{count}:{i}:{SyncTags.Number(range.From)}:{SyncTags.Number(range.To)}:" +
                    $"O{(int)startOrientation}:{(int)endOrientation}";
                plans.Add(new BeamBarPlan(beam, Key(type, role, h0, h1),
                    RebarWorkflow.Segment(curveStart, curveEnd),
                    normal, RebarStyle.Standard, type, h0, h1, 0, 0, true,
                    startOrientation, endOrientation));
            }
        }

        string BeamKey(RebarBarType type, string role, RebarHookType? h0, RebarHookType? h1) =>
            $"BR:{RebarWorkflow.Signature(beam, type, s.Cover)}:{role}:H{h0?.Id.Value ?? 0}:{h1?.Id.Value ?? 0}";

        // Main layers are skipped when a continuous run already supplied them.
        if (includeMain && s.Top)
        {
            double z = section.MaxZ - BarInset(s, s.TopType);
            // A top layer that would drop to or below the bottom face is rejected.
            if (z <= section.MinZ) throw new InvalidOperationException("Top bar cover exceeds the beam depth.");
            AddBars("TOP", true, s.TopType, s.TopStartHook, s.TopEndHook, s.TopCount, z);
        }
        if (includeMain && s.Bottom)
        {
            double z = section.MinZ + BarInset(s, s.BottomType);
            if (z >= section.MaxZ) throw new InvalidOperationException("Bottom bar cover exceeds the beam depth.");
            AddBars("BOTTOM", true, s.BottomType, s.BottomStartHook, s.BottomEndHook, s.BottomCount, z);
        }
        // Side bars run along both side faces, placed at equal heights between the bottom and top
        // insets.
        if (includeMain && s.Side)
        {
            double inset = BarInset(s, s.SideType);
            double left = section.SideMin + inset, right = section.SideMax - inset;
            double bottom = section.MinZ + inset, top = section.MaxZ - inset;
            // Width, height and length must all exceed their insets.
            if (right <= left || top <= bottom || total <= 2 * inset)
                throw new InvalidOperationException($"Beam {beam.Id.Value} is too small for side bars.");
            var sideRange = LongitudinalRange(beam, start, axis, side, section, total, inset, s.Cover);
            var sideStart = start + axis * sideRange.From;
            var sideEnd = start + axis * sideRange.To;
            // For example a 600 mm deep section with a 58 mm inset leaves 484 mm; two side bars
            // get gaps of about 161 mm.
            if ((top - bottom) / (s.SideCount + 1) < s.SideType.BarModelDiameter + Creation.Millimeters(10))
                throw new InvalidOperationException($"Beam {beam.Id.Value}: side bars do not fit the section with 10 mm clear spacing.");
            for (int sideLine = 0; sideLine < 2; sideLine++)
                for (int n = 0; n < s.SideCount; n++)
                {
                    double y = sideLine == 0 ? left : right;
                    double z = bottom + (n + 1) * (top - bottom) / (s.SideCount + 1);
                    var curveStart = new XYZ(sideStart.X + side.X * y, sideStart.Y + side.Y * y, z);
                    var curveEnd = new XYZ(sideEnd.X + side.X * y, sideEnd.Y + side.Y * y, z);
                    plans.Add(new BeamBarPlan(beam, BeamKey(s.SideType, $"SIDE:{sideLine}:{s.SideCount}:{n}:{SyncTags.Number(sideRange.From)}:{SyncTags.Number(sideRange.To)}",
                        s.SideStartHook, s.SideEndHook), RebarWorkflow.Segment(curveStart, curveEnd),
                        XYZ.BasisZ, RebarStyle.Standard, s.SideType,
                        s.SideStartHook, s.SideEndHook, 0, 0, true, RebarTerminationOrientation.Left,
                        RebarTerminationOrientation.Left));
                }
        }
        // Additional bars are planned for every beam, including beams whose main bars come from a
        // continuous run.
        BuildAdditionalBars(plans, beam, s, start, axis, side, section, total);
        if (!s.Stirrups) return;

        // Stirrup centre lines sit at cover plus half the stirrup diameter from each face.
        double cover = s.Cover + s.StirrupType.BarModelDiameter / 2;
        double left2 = section.SideMin + cover, right2 = section.SideMax - cover;
        double bottom2 = section.MinZ + cover, top2 = section.MaxZ - cover;
        if (right2 <= left2 || top2 <= bottom2 || total <= 2 * cover)
            throw new InvalidOperationException($"Beam {beam.Id.Value} is too small for stirrups.");
        // Stirrups are confined to the clear spans between columns; a beam entirely inside columns
        // is rejected.
        var clearSpans = ClearStirrupSpans(beam, start, axis, side, section, cover, total);
        if (clearSpans.Count == 0)
            throw new InvalidOperationException($"Beam {beam.Id.Value} has no clear span outside structural columns for stirrups.");
        // Builds a point at a transverse offset from a point on the axis, at a given elevation.
        XYZ At(XYZ origin, double transverse, double z) =>
            new(origin.X + side.X * transverse, origin.Y + side.Y * transverse, z);
        // Stirrup mode 1 adds longitudinal middle bars of the stirrup type at mid-depth, spaced
        // evenly inside the perimeter.
        if (s.StirrupMode == 1 && s.MiddleBarCount > 0)
        {
            double z = (bottom2 + top2) / 2;
            double barOffset = s.StirrupType.BarModelDiameter / 2;
            double left = left2 + barOffset, right = right2 - barOffset;
            if (right <= left)
                throw new InvalidOperationException($"Beam {beam.Id.Value} is too narrow for middle bars.");
            // The middle bar range uses the stirrup cover as inset and, through the default,
            // inside columns as well.
            var middleRange = LongitudinalRange(beam, start, axis, side, section, total, cover);
            var middleStart = start + axis * middleRange.From;
            var middleEnd = start + axis * middleRange.To;
            for (int i = 0; i < s.MiddleBarCount; i++)
            {
                // Bars divide the inner width into equal parts; for example two bars sit at one
                // third and two thirds.
                double y = left + (right - left) * (i + 1) / (s.MiddleBarCount + 1);
                var curveStart = new XYZ(middleStart.X + side.X * y, middleStart.Y + side.Y * y, z);
                var curveEnd = new XYZ(middleEnd.X + side.X * y, middleEnd.Y + side.Y * y, z);
                plans.Add(new BeamBarPlan(beam,
                    BeamKey(s.StirrupType, $"MIDDLE:{i}:{s.MiddleBarCount}:{SyncTags.Number(middleRange.From)}:{SyncTags.Number(middleRange.To)}", null, null),
                    RebarWorkflow.Segment(curveStart, curveEnd), XYZ.BasisZ, RebarStyle.Standard,
                    s.StirrupType, null, null, 0, 0, true,
                    RebarTerminationOrientation.Left, RebarTerminationOrientation.Left));
            }
        }
        // Each clear span is divided into zones independently, starting from its own beginning.
        for (int span = 0; span < clearSpans.Count; span++)
        {
            var clearSpan = clearSpans[span];
            double length = clearSpan.To - clearSpan.From;
            int zoneCount = s.ZoneCount;
            double[] zones = new double[3];
            double[] spacings = new double[3];
            // Standards 1 and 2 ignore the zone settings and use three zones: end zones of min(2 ×
            // depth, span / 4) and a middle zone of the rest. For example a 600 mm depth over a
            // 4800 mm span gives 1200, 2400 and 1200.
            if (s.DistributionStandard is 1 or 2)
            {
                zoneCount = 3;
                double sectionDepth = section.MaxZ - section.MinZ;
                double diameter = Math.Max(
                    s.Top ? s.TopType.BarModelDiameter : 0,
                    s.Bottom ? s.BottomType.BarModelDiameter : 0);
                // With no main top or bottom bars the stirrup diameter stands in for the bar
                // diameter.
                if (diameter <= 0) diameter = s.StirrupType.BarModelDiameter;
                // For example depth 600, cover 40 and a 20 mm bar give 550 mm, never less than
                // half the depth.
                double d = Math.Max(sectionDepth - s.Cover - diameter / 2, sectionDepth * 0.5);
                double critical = Math.Min(2 * sectionDepth, length * 0.25);
                zones[0] = critical; zones[1] = length - 2 * critical; zones[2] = critical;
                // Under standard 1 that example gives min(137.5, 160, 150) = 137.5 mm for the end
                // zones, rounded to 125 mm, and min(275, 200) = 200 mm for the middle zone.
                double mainSpacing = s.DistributionStandard == 2
                    ? Math.Min(d / 4, Math.Min(6 * diameter, Creation.Millimeters(150)))
                    : Math.Min(d / 4, Math.Min(8 * diameter, Creation.Millimeters(150)));
                double otherSpacing = s.DistributionStandard == 2
                    ? Math.Min(d / 2, Creation.Millimeters(300))
                    : Math.Min(d / 2, Creation.Millimeters(200));
                spacings[0] = CodeSpacing(mainSpacing); spacings[1] = CodeSpacing(otherSpacing); spacings[2] = spacings[0];
            }
            else if (s.ZoneLengths)
            {
                // Explicit zone lengths must add up to the clear span within 2 mm, so one set of
                // lengths fits only spans of that length.
                for (int i = 0; i < zoneCount; i++) zones[i] = s.Zones[i];
                if (Math.Abs(zones.Take(zoneCount).Sum() - length) > Creation.Millimeters(2))
                    throw new InvalidOperationException(
                        $"Zone lengths for clear span {span + 1} of beam {beam.Id.Value} must total " +
                        $"{new ProjectLength(beam.Document.GetUnits()).Format(length)}. " +
                        "Use % distribution for unequal continuous spans.");
            }
            else
            {
                // Otherwise the zone values act as weights; for example 1, 2, 1 on a 4000 mm span
                // give 1000, 2000 and 1000.
                double totalWeight = s.Zones.Take(zoneCount).Sum();
                for (int i = 0; i < zoneCount; i++) zones[i] = length * s.Zones[i] / totalWeight;
            }
            // The station walks along the span so each zone starts where the previous one ended.
            double station = clearSpan.From;
            for (int i = 0; i < zoneCount; i++)
            {
                double zoneLength = zones[i];
                // Standards 1 and 2 take the computed spacings; other settings use the user's
                // spacing for each zone.
                double spacing = s.DistributionStandard is 1 or 2 ? spacings[i] : s.Spacings[i];
                // A zone shorter than tolerance cannot carry a stirrup set.
                if (zoneLength <= beam.Document.Application.ShortCurveTolerance)
                    throw new InvalidOperationException($"Stirrup zone {i + 1} of clear span {span + 1} is shorter than Revit tolerance.");
                var curveStart = start + axis * station;
                // The tie overlap is the overlap factor times the stirrup diameter plus 100 mm;
                // for example 10 × 10 mm gives 200 mm. It only widens the middle tie.
                double zoneOverlap = s.OverlapFactor * s.StirrupType.BarModelDiameter
                    + Creation.Millimeters(100);
                var legs = new List<(double From, double To, string Role)>();
                // Mode 0 gives one closed perimeter stirrup per zone.
                if (s.StirrupMode == 0)
                    legs.Add((left2, right2, "PERIMETER"));
                else if (s.StirrupMode == 1)
                {
                    // Mode 1 adds an inner tie from the first to the last middle bar position,
                    // widened by half the overlap on each side and clipped to the perimeter; with
                    // no middle bars it is centred on the beam.
                    legs.Add((left2, right2, "PERIMETER"));
                    int bars = Math.Max(1, s.MiddleBarCount);
                    double barBlockLeft = left2 + s.StirrupType.BarModelDiameter / 2;
                    double barBlockRight = right2 - s.StirrupType.BarModelDiameter / 2;
                    // These positions use the same offsets as the middle bars above, so the tie
                    // lines up with them.
                    double faceFirst = barBlockLeft + (barBlockRight - barBlockLeft) / (bars + 1);
                    double faceLast = barBlockLeft + (barBlockRight - barBlockLeft) * bars / (bars + 1);
                    double legFrom = Math.Max(left2, faceFirst - zoneOverlap / 2);
                    double legTo = Math.Min(right2, faceLast + zoneOverlap / 2);
                    if (legTo - legFrom <= beam.Document.Application.ShortCurveTolerance)
                        throw new InvalidOperationException($"Beam {beam.Id.Value}: middle-bar tie is too narrow.");
                    legs.Add((legFrom, legTo, "MIDDLE"));
                }
                else
                {
                    // Other modes build a multi-leg stirrup from at least 3 top bars, which gives
                    // two or more legs.
                    if (!s.Top || s.TopCount < 3)
                        throw new InvalidOperationException("Multi-Leg Stirrup requires at least 3 top bars.");
                    // Top bars split the stirrup width into TopCount - 1 equal bays, each closed
                    // by its own loop; for example 4 top bars give three loops, each a third of
                    // the width.
                    for (int leg = 0; leg < s.TopCount - 1; leg++)
                    {
                        double legFrom = left2 + (right2 - left2) * leg / (s.TopCount - 1);
                        double legTo = left2 + (right2 - left2) * (leg + 1) / (s.TopCount - 1);
                        if (legTo - legFrom <= beam.Document.Application.ShortCurveTolerance)
                            throw new InvalidOperationException($"Beam {beam.Id.Value}: multi-leg stirrup spacing is below Revit tolerance.");
                        legs.Add((legFrom, legTo, $"LEG{leg + 1}"));
                    }
                }
                // Each leg becomes its own stirrup set over the zone.
                for (int leg = 0; leg < legs.Count; leg++)
                {
                    var item = legs[leg];
                    // Station, length, spacing, mode and the counts that shape the legs are all in
                    // the role, so changing any of them replaces the set.
                    var role = $"ST:{span}:{i}:{leg}:{item.Role}:{s.StirrupMode}:{s.OverlapFactor}:{s.MiddleBarCount}:{s.TopCount}:" +
                        $"{SyncTags.Number(station)}:{SyncTags.Number(zoneLength)}:{SyncTags.Number(spacing)}";
                    // The loop is drawn in the cross-section at the zone start with the beam axis
                    // as normal, so the set repeats along the beam over the zone length; only the
                    // first zone includes its first bar.
                    plans.Add(new BeamBarPlan(beam, BeamKey(s.StirrupType, role, s.StirrupStartHook, s.StirrupEndHook),
                        RebarWorkflow.Loop(At(curveStart, item.From, bottom2), At(curveStart, item.To, bottom2),
                        At(curveStart, item.To, top2), At(curveStart, item.From, top2)), axis,
                        RebarStyle.StirrupTie, s.StirrupType, s.StirrupStartHook,
                        s.StirrupEndHook, zoneLength, spacing, i == 0, RebarTerminationOrientation.Left,
                        RebarTerminationOrientation.Left));
                }
                // The next zone starts where this one ends, so zones tile the clear span with no
                // gap.
                station += zoneLength;
            }
        }
    }
}
