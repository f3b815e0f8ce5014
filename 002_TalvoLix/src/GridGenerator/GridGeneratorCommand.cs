/*
 * Runs a Revit command that creates a rectangular grid system or edits one that already exists,
 * using values from a dialog in the project's length display unit. It collects the project's
 * grids, grid types and dimension types. It fills the view model from the selected grids, or from
 * all grids when none are selected. It then shows the WPF window when Shift is held and the
 * WinForms form otherwise. The planned lines are turned into world points in feet and split into
 * updates, creations and deletions, and all changes, including optional dimension strings, are
 * applied in one transaction. The small classes at the end carry line specs, type choices and a
 * read-back layout between the command and the dialogs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using static TalvoLix.Creation;
using forms = System.Windows.Forms;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;

namespace TalvoLix.GridGenerator
{
    /// <summary>
    /// Manual mode means Revit opens no transaction of its own, so every model change below runs
    /// inside a Transaction this class starts.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class GridGeneratorCommand : IExternalCommand
    {
        /// <summary>
        /// The command returns Cancelled when there is no document, loading fails, the dialog is
        /// dismissed or the confirmation is declined. It returns Failed when the project has no
        /// grid types or any exception is thrown, and in that case message holds the ErrorLog text.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var activeUiDocument = data.Application.ActiveUIDocument;
            var doc = Project(data);
            if (doc == null)
            {
                return Result.Cancelled;
            }

            // Every dialog value is in this display unit, such as millimeters, and is converted to
            // internal feet only when the points are built.
            var lengthUnit = doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
            var existingGrids = new FilteredElementCollector(doc)
                .OfClass(typeof(Grid))
                .Cast<Grid>()
                .ToList();
            // Grid types are sorted by name without regard to case, and each keeps its element id
            // as a long so the dialog holds no Revit objects.
            var types = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Grids)
                .WhereElementIsElementType()
                .Cast<ElementType>()
                .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(t => new GridTypeChoice { Id = t.Id.Value, Name = t.Name })
                .ToList();
            // Without at least one grid type no grid could be created or retyped, so the command
            // stops here.
            if (types.Count == 0)
            {
                message = "The project has no Grid Types.";
                return Result.Failed;
            }

            GridGeneratorViewModel vm = new GridGeneratorViewModel(
                UnitSymbol(lengthUnit),
                existingGrids.Select(g => g.Name),
                types);
            vm.SetDimensionTypes(new FilteredElementCollector(doc)
                .OfClass(typeof(DimensionType))
                .Cast<DimensionType>()
                .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(t => new DimensionTypeChoice { Id = t.Id.Value, Name = t.Name }));
            // Only grids among the selected elements count, and other selected elements are
            // ignored. For example, selecting 3 of 10 grids edits just those 3, while selecting
            // only a wall edits all 10.
            var selectedIds = activeUiDocument.Selection.GetElementIds().ToHashSet();
            var selectedGrids = existingGrids.Where(g => selectedIds.Contains(g.Id)).ToList();
            if (selectedGrids.Count == 0)
            {
                selectedGrids = existingGrids;
            }

            // In a project with no grids this step is skipped and the dialog starts from the view
            // model's defaults.
            if (selectedGrids.Count > 0)
            {
                try
                {
                    vm.LoadExisting(ExistingGridReader.Read(selectedGrids, lengthUnit));
                }
                catch (InvalidOperationException ex)
                {
                    // An InvalidOperationException from the reader ends the command before any
                    // dialog opens, and its message is shown to the user.
                    TaskDialog.Show("Grid Generator",
                        "Existing grids could not be loaded for editing.\n\n" + ex.Message +
                        "\n\nSelect a regular orthogonal subset of grids and run Grid Generator again.");
                    return Result.Cancelled;
                }
            }

            // The Shift key is read at launch time; only the WinForms path can return DeleteAll.
            GridDialogResult dialogResult = (forms.Control.ModifierKeys & Keys.Shift) != 0
                ? ShowWpfDialog(data, vm)
                : ShowSafeDialog(data, vm);
            if (dialogResult == GridDialogResult.Cancel)
            {
                return Result.Cancelled;
            }
            if (dialogResult == GridDialogResult.DeleteAll)
            {
                return DeleteAllGrids(doc, ref message);
            }

            // toFt converts a display value to feet, for example 6000 mm becomes about 19.685 ft.
            Func<double, double> toFt = v => UnitUtils.ConvertToInternalUnits(v, lengthUnit);
            double ox = toFt(vm.OriginXValue), oy = toFt(vm.OriginYValue);
            // Each endpoint is the origin plus the line's own offsets, both converted to feet,
            // with z fixed at 0 so every grid lies in the XY plane.
            var planned = vm.Lines.Select(l => new
            {
                Spec = l,
                A = new XYZ(ox + toFt(l.X0), oy + toFt(l.Y0), 0),
                B = new XYZ(ox + toFt(l.X1), oy + toFt(l.Y1), 0)
            }).ToList();

            // A line that carries an ExistingId is an update and every other line is a creation.
            // For example, 5 planned lines with 3 ids give 3 updates and 2 creations.
            int updateCount = planned.Count(p => p.Spec.ExistingId.HasValue);
            int createCount = planned.Count - updateCount;
            var plannedIds = planned.Where(p => p.Spec.ExistingId.HasValue)
                .Select(p => p.Spec.ExistingId.Value).ToHashSet();
            // Original grids that no planned line still refers to are removed. For example,
            // originals {1,2,3,4} with planned ids {1,2,3} delete grid 4.
            var deleteIds = vm.OriginalGridIds.Where(id => !plannedIds.Contains(id)).ToList();
            // The summary and confirmation appear only when existing grids were loaded, so a fresh
            // layout is applied without a prompt.
            if (vm.IsEditingExisting)
            {
                var confirm = TaskDialog.Show("Grid Generator",
                    $"Existing grids to update: {updateCount}\n" +
                    $"New grids to create: {createCount}\n" +
                    $"Existing grids to remove: {deleteIds.Count}\n" +
                    $"Grid Type: {vm.SelectedGridType.Name}\n\nApply these changes?",
                    TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No);
                if (confirm != TaskDialogResult.Yes)
                {
                    return Result.Cancelled;
                }
            }

            try
            {
                // All renames, moves, creations, deletions and dimensions share this one
                // transaction, so a failure at any step leaves the model unchanged.
                using (var tx = new Transaction(doc, "Contoso Tools · Update Grids"))
                {
                    tx.Start();
                    try
                    {
                        // This check runs before any edit, because dimensions are placed in the
                        // active view and need a plan view.
                        if (vm.CreateDimensions && !(doc.ActiveView is ViewPlan))
                        {
                            throw new InvalidOperationException("Create Dimensions is available only in a plan view.");
                        }

                        var written = new List<(Grid grid, GridLineSpec spec, XYZ start, XYZ end)>();
                        // First pass: each grid whose name will change gets a unique temporary
                        // name. Then a swap such as A↔B cannot clash with a name still held by
                        // another grid in the second pass. This pass also catches grids deleted
                        // after the dialog opened before anything is edited.
                        foreach (var item in planned.Where(p => p.Spec.ExistingId.HasValue))
                        {
                            Grid existing = doc.GetElement(new ElementId(item.Spec.ExistingId.Value)) as Grid
                                ?? throw new InvalidOperationException("An existing grid was removed after the dialog opened.");
                            if (existing.Name != item.Spec.Name)
                            {
                                existing.Name = "__DALNEVEX_TEMP_" + Guid.NewGuid().ToString("N");
                            }
                        }

                        foreach (var item in planned)
                        {
                            Grid grid;
                            if (item.Spec.ExistingId.HasValue)
                            {
                                grid = (Grid)doc.GetElement(new ElementId(item.Spec.ExistingId.Value));
                                // Geometry is touched only when the dialog reports an edit and the
                                // current line really differs, so a rename-only run never moves
                                // grids.
                                if (vm.GeometryEdited && !SameLine(grid.Curve as Line, item.A, item.B))
                                {
                                    MoveGrid(doc, grid, item.A, item.B);
                                }
                            }
                            else
                            {
                                grid = Grid.Create(doc, Line.CreateBound(item.A, item.B));
                            }
                            // This gives new grids their name and replaces the temporary name set
                            // in the first pass.
                            grid.Name = item.Spec.Name;
                            var gridTypeId = new ElementId(vm.SelectedGridType.Id);
                            if (grid.GetTypeId() != gridTypeId)
                            {
                                grid.ChangeTypeId(gridTypeId);
                            }
                            // Lettered lines are keyed with GX and the others with GY, together
                            // with their world endpoints.
                            SyncTags.Set(grid, SyncTags.LineKey(item.Spec.IsLettered ? "GX" : "GY",
                                item.A, item.B));
                            // The written list keeps planned order and world endpoints, and the
                            // dimension chains below rely on both.
                            written.Add((grid, item.Spec, item.A, item.B));
                        }

                        // Deletion comes after all writes, so a failure while writing rolls back
                        // without anything having been removed.
                        foreach (long id in deleteIds)
                        {
                            doc.Delete(new ElementId(id));
                        }

                        if (vm.CreateDimensions)
                        {
                            // Regenerate brings the new and moved grids up to date before
                            // references to them are taken.
                            doc.Regenerate();
                            // Earlier tagged dimensions are deleted first, so repeated runs
                            // replace the strings instead of stacking new ones.
                            RemoveGeneratedDimension(doc, "GDIM:GX");
                            RemoveGeneratedDimension(doc, "GDIM:GY");
                            // Lettered and numbered grids each get their own chain; a group with
                            // fewer than two grids gets none.
                            CreateDimension(doc, written.Where(x => x.spec.IsLettered).ToList(), true,
                                toFt(vm.DimensionOffsetValue), new ElementId(vm.SelectedDimensionType.Id));
                            CreateDimension(doc, written.Where(x => !x.spec.IsLettered).ToList(), false,
                                toFt(vm.DimensionOffsetValue), new ElementId(vm.SelectedDimensionType.Id));
                        }

                        // A commit that does not report Committed is turned into an exception, so
                        // it is logged and reported like any other failure.
                        if (tx.Commit() != TransactionStatus.Committed)
                        {
                            throw new InvalidOperationException("Revit could not commit the transaction.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // RollBack is only valid while the transaction is still started; after a
                        // failed Commit the status has already moved on.
                        if (tx.GetStatus() == TransactionStatus.Started)
                        {
                            tx.RollBack();
                        }
                        message = ErrorLog.Write(ex, "GridGeneratorCommand");
                        return Result.Failed;
                    }
                }
            }
            catch (Exception ex)
            {
                // This catches failures outside the inner try, such as creating or starting the
                // transaction.
                message = ErrorLog.Write(ex, "GridGeneratorCommand");
                return Result.Failed;
            }

            return Result.Succeeded;
        }

        /// <summary>
        /// The WPF window closes whenever the user asks to pick a point. The loop takes the point
        /// in the model and reopens the window with the new origin. It returns Apply only for a
        /// Create action whose settings pass CanCreate.
        /// </summary>
        static GridDialogResult ShowWpfDialog(ExternalCommandData data, GridGeneratorViewModel vm)
        {
            var activeUiDocument = data.Application.ActiveUIDocument;
            var doc = activeUiDocument.Document;
            var lengthUnit = doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
            while (true)
            {
                // The action is reset before each showing so that a value left from an earlier
                // round is not acted on again.
                vm.PendingAction = DialogAction.None;
                WpfHost.ShowDialog(new GridGeneratorWindow(vm), data.Application.MainWindowHandle, "Grid Generator");
                if (vm.PendingAction == DialogAction.PickPoint)
                {
                    try
                    {
                        // PickPoint returns internal feet, which are converted back to the display
                        // unit before they reach the view model.
                        XYZ p = activeUiDocument.Selection.PickPoint("Pick the grid origin");
                        vm.SetPickedPoint(
                            UnitUtils.ConvertFromInternalUnits(p.X, lengthUnit),
                            UnitUtils.ConvertFromInternalUnits(p.Y, lengthUnit));
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                    }
                    catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                    {
                        TaskDialog.Show("Grid Generator",
                            "Open a plan view to pick the origin.");
                    }
                    // Escape and the plan-view error both fall through to here and reopen the
                    // window with the values unchanged.
                    continue;
                }
                // Closing the window any other way leaves no Create action, so the loop ends as
                // Cancel.
                if (vm.PendingAction != DialogAction.Create)
                {
                    break;
                }

                if (!vm.CanCreate)
                {
                    return GridDialogResult.Cancel;
                }

                return GridDialogResult.Apply;
            }
            return GridDialogResult.Cancel;
        }

        /// <summary>
        /// The WinForms form edits only its own controls. On OK their text is copied into the view
        /// model and validated there through CanCreate.
        /// </summary>
        static GridDialogResult ShowSafeDialog(ExternalCommandData data, GridGeneratorViewModel vm)
        {
            using (var form = new GridSetupForm(vm))
            {
                if (form.ShowDialog(new RevitWindow(data.Application.MainWindowHandle)) != DialogResult.OK)
                {
                    return GridDialogResult.Cancel;
                }
                // Delete All is checked before anything is copied, so the settings are ignored on
                // that path.
                if (form.DeleteAllRequested)
                {
                    return GridDialogResult.DeleteAll;
                }

                vm.XSpacing = form.XSpacing.Text;
                vm.XLabel = form.XLabel.Text;
                vm.YSpacing = form.YSpacing.Text;
                vm.YLabel = form.YLabel.Text;
                vm.OriginX = form.OriginX.Text;
                vm.OriginY = form.OriginY.Text;
                vm.SelectedGridType = (GridTypeChoice)form.GridType.SelectedItem;
                vm.CreateDimensions = form.Dimensions.Checked;
                // The dimension type is read with as, so it is null when nothing is selected,
                // while the grid type is cast directly.
                vm.SelectedDimensionType = form.DimensionType.SelectedItem as DimensionTypeChoice;
                vm.DimensionOffset = form.DimensionOffset.Text;
                if (vm.CanCreate)
                {
                    return GridDialogResult.Apply;
                }

                // Validation messages for both axes are shown, and the command then ends as
                // cancelled rather than applying partial settings.
                TaskDialog.Show("Grid Generator",
                    "Please correct the grid settings before applying.\n\n" + vm.XStatus + "\n" + vm.YStatus);
                return GridDialogResult.Cancel;
            }
        }

        /// <summary>
        /// Every grid instance in the project is collected, not only the ones shown in the dialog.
        /// With zero grids the method succeeds without asking, and otherwise the user must confirm
        /// before anything is deleted.
        /// </summary>
        static Result DeleteAllGrids(Document doc, ref string message)
        {
            List<ElementId> ids = new FilteredElementCollector(doc)
                .OfClass(typeof(Grid)).WhereElementIsNotElementType().Select(e => e.Id).ToList();
            if (ids.Count == 0)
            {
                return Result.Succeeded;
            }
            if (TaskDialog.Show("Delete All Grid", $"Delete all {ids.Count} grid lines in this project? This cannot be undone.",
                TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No) != TaskDialogResult.Yes)
            {
                return Result.Cancelled;
            }

            try
            {
                using (var tx = new Transaction(doc, "Contoso Tools · Delete All Grids"))
                {
                    tx.Start();
                    doc.Delete(ids);
                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                message = ErrorLog.Write(ex, "GridGeneratorCommand");
                return Result.Failed;
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// The two lines count as equal when the endpoints match within 1e-5 ft in either order. So
        /// a grid drawn from b to a counts as the same as one from a to b.
        /// </summary>
        static bool SameLine(Line current, XYZ a, XYZ b)
        {
            if (current == null)
            {
                return false;
            }
            XYZ e0 = current.GetEndPoint(0), e1 = current.GetEndPoint(1);
            const double tol = 1e-05;
            return (e0.DistanceTo(a) < tol && e1.DistanceTo(b) < tol)
                || (e0.DistanceTo(b) < tol && e1.DistanceTo(a) < tol);
        }

        /// <summary>
        /// The existing grid keeps its identity while it is moved onto the new line. It is rotated
        /// about a vertical axis through its old start, its start is moved onto a, and its model
        /// extents are then set to a–b, which also fixes its length. A curved grid is rejected.
        /// </summary>
        static void MoveGrid(Document doc, Grid grid, XYZ a, XYZ b)
        {
            Line current = grid.Curve as Line;
            if (current == null)
            {
                throw new InvalidOperationException("A curved grid cannot be edited by this generator.");
            }
            XYZ oldStart = current.GetEndPoint(0);
            XYZ oldDirection = (current.GetEndPoint(1) - oldStart).Normalize();
            XYZ newDirection = (b - a).Normalize();
            // This is the z part of the 2D cross product, so Atan2 gives the signed angle from old
            // to new direction. For example, old (1,0,0) and new (0,1,0) give cross 1 and dot 0,
            // so the angle is +π/2.
            double cross = oldDirection.X * newDirection.Y - oldDirection.Y * newDirection.X;
            double dot = oldDirection.DotProduct(newDirection);
            double angle = Math.Atan2(cross, dot);
            if (Math.Abs(angle) > 1e-8)
            {
                ElementTransformUtils.RotateElement(doc, grid.Id,
                    Line.CreateBound(oldStart, oldStart + XYZ.BasisZ), angle);
            }
            XYZ shift = a - oldStart;
            if (shift.GetLength() > 1e-6)
            {
                ElementTransformUtils.MoveElement(doc, grid.Id, shift);
            }
            // Regenerate is needed so the rotation and move are applied before the extents are set
            // in the active view.
            doc.Regenerate();
            grid.SetCurveInView(DatumExtentType.Model, doc.ActiveView, Line.CreateBound(a, b));
        }

        /// <summary>
        /// References are added in list order, and the dimension line joins the first and last
        /// grids' ends, pushed outward by offset. A lettered grid from (0,0) to (0,10) with offset
        /// 2 has direction (0,1), so the chain starts at (0,0)−(0,2)=(0,-2), beyond the start ends.
        /// Numbered grids use their end points and move beyond those ends.
        /// </summary>
        static void CreateDimension(Document doc, List<(Grid grid, GridLineSpec spec, XYZ start, XYZ end)> grids,
            bool lettered, double offset, ElementId typeId)
        {
            if (grids.Count < 2)
            {
                return;
            }
            var refs = new ReferenceArray();
            foreach (var item in grids)
            {
                refs.Append(new Reference(item.grid));
            }
            XYZ first = lettered ? grids[0].start : grids[0].end;
            XYZ last = lettered ? grids[grids.Count - 1].start : grids[grids.Count - 1].end;
            XYZ direction = lettered
                ? (grids[0].end - grids[0].start).Normalize()
                : (grids[0].start - grids[0].end).Normalize();
            Line dimensionLine = Line.CreateBound(first - direction * offset, last - direction * offset);
            Dimension dimension = doc.Create.NewDimension(doc.ActiveView, dimensionLine, refs);
            if (dimension.GetTypeId() != typeId)
            {
                dimension.ChangeTypeId(typeId);
            }
            // The tag lets RemoveGeneratedDimension find and replace this dimension on the next
            // run.
            SyncTags.Set(dimension, lettered ? "GDIM:GX" : "GDIM:GY");
        }

        static void RemoveGeneratedDimension(Document doc, string tag)
        {
            var found = SyncTags.Find(doc, new[] { tag });
            ElementId id;
            // The element is deleted only if the tagged id still resolves to a Dimension, so a
            // stale or reused tag does not remove anything else.
            if (found.TryGetValue(tag, out id) && doc.GetElement(id) is Dimension)
            {
                doc.Delete(id);
            }
        }

        /// <summary>
        /// Common metric and imperial units map to short symbols, and any other unit falls back to
        /// Revit's own label.
        /// </summary>
        static string UnitSymbol(ForgeTypeId u)
        {
            if (u == UnitTypeId.Millimeters) return "mm";
            if (u == UnitTypeId.Centimeters) return "cm";
            if (u == UnitTypeId.Meters) return "m";
            if (u == UnitTypeId.Feet || u == UnitTypeId.FeetFractionalInches) return "ft";
            if (u == UnitTypeId.Inches || u == UnitTypeId.FractionalInches) return "in";
            return LabelUtils.GetLabelForUnit(u);
        }
    }

    /// <summary>
    /// One planned grid line. Its coordinates are in the display unit relative to the dialog
    /// origin, as they are added to it in Execute. A null ExistingId means a new grid, and
    /// IsLettered chooses the GX tag and the lettered dimension chain.
    /// </summary>
    public sealed class GridLineSpec
    {
        public string Name { get; set; }
        public bool IsLettered { get; set; }
        public long? ExistingId { get; set; }
        public double X0 { get; set; }
        public double Y0 { get; set; }
        public double X1 { get; set; }
        public double Y1 { get; set; }
    }

    /// <summary>
    /// ToString returns Name, so list controls holding these choices show the type name.
    /// </summary>
    public sealed class GridTypeChoice
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public override string ToString() { return Name; }
    }

    public sealed class DimensionTypeChoice
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public override string ToString() { return Name; }
    }

    public sealed class ExistingGridLayout
    {
        public double OriginX;
        public double OriginY;
        public double Angle;
        public double XOverhang;
        public double YOverhang;
        public string XSpacing;
        public string YSpacing;
        public List<string> XNames = new List<string>();
        public List<string> YNames = new List<string>();
        public List<long> XIds = new List<long>();
        public List<long> YIds = new List<long>();
        public long TypeId;
    }
}
