/*
 * Revit command that opens the column rebar dialog for structural columns. It lists the project's
 * bar types by diameter, takes columns from the current selection or asks the user to pick, and
 * loads the first column's size and height into the view model. Apply and Delete each run in their
 * own transaction. A pick request closes the dialog so the user can reselect, then reloads
 * geometry and reopens it with the same view model, until the dialog closes without a pick
 * request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Attributes;
using TalvoLix;
using System.Windows;
using System.Windows.Controls;

namespace BrateRix.RebarStudio.UI.ColumnRebar
{
    /// <summary>
    /// Manual mode is needed because the handlers open their own transactions.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class ShowColumnRebarCommand : IExternalCommand
    {
        /// <summary>
        /// Holds the open window so a pick request can close it from the view model event.
        /// </summary>
        private static ColumnRebarWindow Current;

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            if (TalvoLix.Creation.Project(data) == null) return Result.Cancelled;

            UIDocument uidoc = data.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            // Diameters are converted from internal units to mm, and each item is tagged with its
            // ElementId for ResolveBarType. The ascending order drives the view model's default
            // bar choices.
            var bars = new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)).Cast<RebarBarType>()
                .Select(t => new BarTypeItem(t.Name, UnitUtils.ConvertFromInternalUnits(t.BarNominalDiameter, UnitTypeId.Millimeters), t.Id))
                .OrderBy(t => t.DiameterMm).ToList();
            if (bars.Count == 0) { message = "No RebarBarType in this project."; return Result.Failed; }

            // Only preselected elements that are structural columns and valid rebar hosts are
            // kept; other selected elements are dropped without notice.
            var columns = GetSelectedColumns(uidoc);
            if (columns.Count == 0)
            {
                try
                {
                    var refs = uidoc.Selection.PickObjects(ObjectType.Element, new ColumnFilter(), "Select structural columns");
                    columns = refs.Select(r => doc.GetElement(r)).OfType<FamilyInstance>().ToList();
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            }

            var vm = new ColumnRebarViewModel(bars);
            LoadGeometry(vm, columns);

            bool repick = false;
            // The flag is set before closing so the loop below reopens the dialog after a new
            // pick.
            vm.PickColumnsRequested += () => { repick = true; Current?.Close(); };
            // The lambda captures the columns variable, not its list, so after a repick Apply
            // works on the new columns. A failed commit is turned into an exception.
            vm.ApplyRequested += TalvoLix.WpfHost.Guard<ColumnRebarSettings>("Column Rebar", settings =>
            {
                using var tx = new Transaction(doc, "DalneVex – Column Rebar");
                tx.Start();
                ApplyToColumns(doc, columns, settings);
                if (tx.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit could not commit Column Rebar changes.");
            });
            vm.DeleteRequested += TalvoLix.WpfHost.Guard("Delete Column Rebar", () =>
            {
                using var tx = new Transaction(doc, "DalneVex – Delete Column Rebar");
                tx.Start();
                TalvoLix.ColumnRebarWorkflow.DeleteManaged(doc, columns);
                tx.Commit();
            });
            while (true)
            {
                // Cleared each round so a dialog closed normally ends the loop.
                repick = false;
                TalvoLix.WpfHost.ShowDialog(Current = new ColumnRebarWindow(vm), data.Application.MainWindowHandle, "Column Rebar");
                Current = null;
                if (!repick) break;
                try
                {
                    var refs = uidoc.Selection.PickObjects(ObjectType.Element, new ColumnFilter(), "Select structural columns");
                    columns = refs.Select(r => doc.GetElement(r)).OfType<FamilyInstance>().ToList();
                    LoadGeometry(vm, columns);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { } // keep current
            }
            return Result.Succeeded;
        }

        static List<FamilyInstance> GetSelectedColumns(UIDocument uidoc) =>
            uidoc.Selection.GetElementIds().Select(id => uidoc.Document.GetElement(id))
                 .OfType<FamilyInstance>().Where(f => f.Category?.Id.Value == (long)BuiltInCategory.OST_StructuralColumns).Where(RebarHostData.IsValidHost).ToList();

        /// <summary>
        /// Only the first column is measured. A width or depth that is missing or zero leaves the
        /// current value, and the height comes from the bounding box's Z extent. These setters
        /// re-run zone recalculation.
        /// </summary>
        static void LoadGeometry(ColumnRebarViewModel vm, List<FamilyInstance> columns)
        {
            vm.SelectedCount = columns.Count;
            var c = columns.FirstOrDefault(); if (c == null) return;
            double Mm(BuiltInParameter p, string fallbackName)
            {
                // Looks first for the built-in type parameter, then a type parameter with the
                // fallback name, then an instance parameter; if none is found the result is 0.
                var prm = c.Symbol.get_Parameter(p) ?? c.Symbol.LookupParameter(fallbackName) ?? c.LookupParameter(fallbackName);
                return prm == null ? 0 : UnitUtils.ConvertFromInternalUnits(prm.AsDouble(), UnitTypeId.Millimeters);
            }
            double b = Mm(BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH, "b");
            double h = Mm(BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT, "h");
            if (b > 0) vm.ColumnWidthMm = b; if (h > 0) vm.ColumnDepthMm = h;
            var bb = c.get_BoundingBox(null);
            if (bb != null) vm.ColumnHeightMm = UnitUtils.ConvertFromInternalUnits(bb.Max.Z - bb.Min.Z, UnitTypeId.Millimeters);
        }

        static void ApplyToColumns(Document doc, IList<FamilyInstance> columns, ColumnRebarSettings s)
        {
            // Zone lengths and spacings are passed as parallel arrays converted to internal units.
            // LapFactor is truncated to an int, and Standard is passed as its numeric enum value.
            var zoneArray = s.Zones.ToArray();
            if (zoneArray.Length == 0) throw new InvalidOperationException("Add at least one stirrup distribution zone.");
            var settings = new TalvoLix.ColumnRebarSettings(
                UnitUtils.ConvertToInternalUnits(s.CoverMm, UnitTypeId.Millimeters),
                (int)s.StirrupShape,
                10,
                2,
                ResolveBarType(doc, s.StirrupBar),
                ResolveHook(doc, s.StirrupHookStart),
                ResolveHook(doc, s.StirrupHookEnd),
                zoneArray.Length,
                false,
                zoneArray.Select(zone => UnitUtils.ConvertToInternalUnits(zone.LengthMm, UnitTypeId.Millimeters)).ToArray(),
                zoneArray.Select(zone => UnitUtils.ConvertToInternalUnits(zone.SpacingMm, UnitTypeId.Millimeters)).ToArray(),
                ResolveBarType(doc, s.MainBar),
                ResolveHook(doc, s.TopHook),
                ResolveHook(doc, s.BottomHook),
                s.BarsOnXFaces,
                s.BarsOnYFaces,
                s.CreateDowels,
                s.DowelShape == DowelShape.LBend ? 1 : 0,
                ResolveBarType(doc, s.DowelBar),
                (int)s.LapFactor,
                (int)s.Standard,
                s.MemberModeIndex == 1 ? TalvoLix.RebarMemberMode.Continuous : TalvoLix.RebarMemberMode.Simple);
            TalvoLix.ColumnRebarWorkflow.Apply(doc, columns, settings);
        }
        /// <summary>
        /// Throws when the tag is not an ElementId or no longer resolves to a bar type. The dowel
        /// bar is resolved whether or not dowels are on.
        /// </summary>
        static RebarBarType ResolveBarType(Document doc, BarTypeItem item)
        {
            var id = item.Tag as ElementId;
            return (id != null && doc.GetElement(id) is RebarBarType type) ? type : throw new InvalidOperationException("The selected bar type '" + item.Name + "' is no longer available.");
        }

        /// <summary>
        /// Blank or "None" means no hook. A label starting with 135 or 90 matches the first hook
        /// type whose name contains that number, ignoring case; for example, "135° seismic" looks
        /// for "135". Other labels are matched whole, and a miss yields null.
        /// </summary>
        static RebarHookType ResolveHook(Document doc, string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value == "None") return null;
            string needle = value.StartsWith("135", StringComparison.Ordinal) ? "135" : value.StartsWith("90", StringComparison.Ordinal) ? "90" : value;
            return new FilteredElementCollector(doc).OfClass(typeof(RebarHookType)).Cast<RebarHookType>().FirstOrDefault(h => h.Name.Contains(needle, StringComparison.OrdinalIgnoreCase));
        }

        private sealed class ColumnFilter : ISelectionFilter
        {
            /// <summary>
            /// Accepts only structural column instances that can host rebar. AllowReference returns
            /// false, so only whole elements can be picked.
            /// </summary>
            public bool AllowElement(Element e) => e is FamilyInstance f && f.Category?.Id.Value == (long)BuiltInCategory.OST_StructuralColumns && RebarHostData.IsValidHost(f);
            public bool AllowReference(Reference r, XYZ p) => false;
        }
    }
}
