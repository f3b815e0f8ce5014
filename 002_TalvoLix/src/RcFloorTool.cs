/*
 * Builds the setup dialog for generating RC floors and turns the user's entries into one
 * RcFloorSettings record. The constructor lays out the form's sections and hands Validate to the
 * form. The caller shows the dialog and then reads Settings, which holds a record only after a
 * successful check. Disposing the dialog disposes the form it owns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;

namespace TalvoLix;

/// <summary>
/// Levels holds the ids of the checked levels. PrecastSplit is true when the second workflow option
/// is chosen.
/// </summary>
internal sealed record RcFloorSettings(
    FloorTypeChoice Type,
    ElementId[] Levels,
    double Offset,
    FloorBoundaryPlacement Placement,
    double BeamWidth,
    bool PrecastSplit,
    bool JoinColumns);

internal sealed class RcFloorDialog : IDisposable
{
    private readonly ChoiceField types;
    private readonly ChoiceField workflow;
    private readonly ChoiceField placement;
    private readonly MultiChoiceField levels;
    private readonly TextField offset, beamWidth;
    private readonly CheckField joinColumns;
    private readonly ProjectLength length;

    public RcFloorSettings? Settings { get; private set; }

    private readonly SetupForm form = new("RC Floor Generator", 560, true);

    public RcFloorDialog(ProjectLength length, IEnumerable<FloorTypeChoice> floorTypes,
        IEnumerable<Level> projectLevels, double defaultBeamWidth)
    {
        this.length = length;

        form.Section("Floor");
        types = form.Choice("Structural Floor Type", floorTypes.Cast<object>());
        workflow = form.Choice("Slab Workflow", new object[]
        {
            "Cast-in-Place RC Slab",
            "Precast — Prepare for Autodesk Split"
        });
        // Levels are listed from highest to lowest ProjectElevation, so levels at 0 and 3.5 appear
        // with 3.5 first. Each label shows the name and the formatted Elevation.
        levels = form.MultiChoice("Levels",
            projectLevels.OrderByDescending(x => x.ProjectElevation)
                .Select(level => (object)new LevelChoice(level.Id,
                    level.Name + "  (" + length.Format(level.Elevation) + ")")), true);
        offset = form.Input("Height Offset", length.Format(0));

        form.Section("Boundary");
        placement = form.Choice("Slab Placement", new object[] { "Slab on Beam", "Slab in Beam" });
        beamWidth = form.Input("Beam Width", length.Format(defaultBeamWidth));
        // Beam Width is enabled only while "Slab in Beam" (index 1) is selected.
        beamWidth.EnabledIf = () => placement.SelectedIndex == 1;
        joinColumns = form.Check("Join Geometry with Structural Columns", false);
        form.Note("One separate floor is created for every adjacent Grid bay at each selected Level. " +
                  "Slab in Beam insets each boundary by half the Beam Width.");
        form.Finish("Create");
        form.Validate = Validate;
    }

    /// <summary>
    /// Returns null on success or an error message. Any ArgumentException thrown in the block
    /// becomes the message. Beam Width must be positive even when "Slab on Beam" is chosen. The
    /// offset has no range check, so zero or negative values pass.
    /// </summary>
    private string? Validate()
    {
        try
        {
            Settings = null;
            var type = types.SelectedItem as FloorTypeChoice ??
                       throw new ArgumentException("Load a Floor Type before using this command.");
            var ids = levels.CheckedItems.Cast<LevelChoice>().Select(x => x.Id).ToArray();
            if (ids.Length == 0) throw new ArgumentException("Select at least one Level.");
            var width = length.Parse(beamWidth.Text, "Beam Width");
            if (width <= 0) throw new ArgumentException("Beam Width must be greater than zero.");
            // Placement index 0 maps to OnBeam and any other index to InsideBeam. Workflow index 1
            // sets the precast split flag.
            Settings = new RcFloorSettings(type, ids, length.Parse(offset.Text, "Height Offset"),
                placement.SelectedIndex == 0 ? FloorBoundaryPlacement.OnBeam : FloorBoundaryPlacement.InsideBeam, width,
                workflow.SelectedIndex == 1, joinColumns.Checked);
            return null;
        }
        catch (ArgumentException exception) { return exception.Message; }
    }

    public DialogResult ShowDialog(IWin32Window owner) => form.ShowDialog(owner);
    public void Dispose() => form.Dispose();

    /// <summary>
    /// ToString supplies the label shown in the level list. Validate reads back only the Id.
    /// </summary>
    private sealed record LevelChoice(ElementId Id, string Name)
    {
        public override string ToString() => Name;
    }
}
