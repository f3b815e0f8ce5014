/*
 * Builds a settings form for an automatic structural frame and turns its entries into a
 * StructuralFrameSettings record. The constructor lays out level, member and option fields on a
 * SetupForm, keeps a reference to each field so Validate can read it later, and hands Validate to
 * the form. Validate either stores a complete Settings record and returns null, or returns the
 * message of the first failed check and leaves Settings null. The level-source choice decides
 * which group of fields is enabled and which group Validate checks. The caller shows the dialog
 * with ShowDialog and reads Settings afterwards; disposing the dialog disposes the form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;

namespace TalvoLix;

/// <summary>
/// A family type offered in a dialog list: ToString supplies the text shown, Id is what the
/// settings carry.
/// </summary>
internal sealed record FamilyTypeChoice(ElementId Id, string Name)
{
    public override string ToString() => Name;
}

/// <summary>
/// A project level offered to the frame dialog; IsNew is false for levels already in the model.
/// </summary>
internal sealed record LevelRow(string Name, double Elevation, bool IsNew, ElementId Id);

/// <summary>
/// Lengths are in internal feet. The frame always follows the current grids, so the origin and
/// spacing only describe them for a layout without grids.
/// </summary>
internal sealed record StructuralFrameSettings(
    double OriginX, double OriginY, double SpacingX, double SpacingY, int GridX, int GridY,
    bool UseProjectLevels, ElementId FoundationLevelId, ElementId TopLevelId,
    int LevelCount, double BaseElevation, double FloorHeight, string LevelPrefix,
    FamilyTypeChoice ColumnType, FamilyTypeChoice BeamType, FamilyTypeChoice FoundationType,
    bool BeamsX, bool BeamsY, bool Foundations);

internal sealed class StructuralFrameDialog : IDisposable
{
    private readonly ChoiceField columnType, beamType, foundationType, levelSource, baseLevel, topLevel;
    private readonly TextField levelCount, baseElevation, floorHeight, levelPrefix;
    private readonly CheckField beamsX, beamsY, foundations;
    private readonly ProjectLength length;
    /// <summary>
    /// The rows are in the same order as the entries of baseLevel and topLevel, so Validate reads
    /// the chosen row by its selected index.
    /// </summary>
    private readonly LevelRow[] levels;
    private readonly int gridCountX, gridCountY;

    /// <summary>
    /// Null until a Validate run passes every check.
    /// </summary>
    public StructuralFrameSettings? Settings { get; private set; }

    private readonly SetupForm form = new("Auto Frame Generator", 560, true);

    public StructuralFrameDialog(ProjectLength length, List<FamilyTypeChoice> columns, List<FamilyTypeChoice> beams,
        List<FamilyTypeChoice> footings, LevelRow[] levels, int gridCountX, int gridCountY)
    {
        this.length = length; this.levels = levels; this.gridCountX = gridCountX; this.gridCountY = gridCountY;

        form.Section("Levels");
        levelSource = form.Choice("Levels", new object[] { "Use Project Levels", "Create New Levels" });
        // Project levels need two to make one column tier; with fewer, new levels are offered.
        if (levels.Length < 2) levelSource.SelectedIndex = 1;
        var names = levels.Select(level => (object)(level.Name + "  (" + length.Format(level.Elevation) + ")")).ToArray();
        baseLevel = form.Choice("Column Base Level", names);
        topLevel = form.Choice("Column Top Level", names);
        // The top level defaults to the last row. With one level, both lists sit on row 0, and
        // Validate rejects that because the two elevations are equal. With no levels this sets -1,
        // which Validate reports if project levels are chosen.
        topLevel.SelectedIndex = levels.Length - 1;
        // Index 0 of levelSource is Use Project Levels. The two level pickers are enabled only at
        // index 0, and the four new-level fields below only at index 1.
        baseLevel.EnabledIf = topLevel.EnabledIf = () => levelSource.SelectedIndex == 0;
        levelCount = form.Input("Number of Levels", "4");
        baseElevation = form.Input("Base Elevation", length.Format(0));
        floorHeight = form.Input("Floor Height", length.Format(length.DefaultMillimeters(3000)));
        levelPrefix = form.Input("Level Name Prefix", "L");
        levelCount.EnabledIf = baseElevation.EnabledIf = floorHeight.EnabledIf = levelPrefix.EnabledIf = () => levelSource.SelectedIndex == 1;

        form.Section("Members");
        columnType = form.Choice("Column Type", columns.Cast<object>());
        beamType = form.Choice("Beam Type", beams.Cast<object>());
        foundationType = form.Choice("Foundation Type", footings.Cast<object>());
        beamsX = form.Check("Beams in X direction", true);
        beamsY = form.Check("Beams in Y direction", true);
        foundations = form.Check("Foundations at the Column Base Level", true);
        form.Note($"Columns are placed at the {gridCountX} × {gridCountY} Grid intersections between each pair of Levels; beams on every Level above the base. " +
                  "Members created earlier by this tool are re-synchronized.");
        form.Finish("Create");
        form.Validate = Validate;
    }

    private string? Validate()
    {
        try
        {
            // Cleared first so a failed check never leaves settings from an earlier attempt.
            Settings = null;
            bool project = levelSource.SelectedIndex == 0;
            int count = 0; double elevation = 0, height = 0;
            if (project)
            {
                if (baseLevel.SelectedIndex < 0 || topLevel.SelectedIndex < 0) throw new ArgumentException("Create at least two Levels, or choose Create New Levels.");
                // This compares elevations rather than list positions, so the row order does not
                // matter; equal elevations also fail.
                if (levels[topLevel.SelectedIndex].Elevation <= levels[baseLevel.SelectedIndex].Elevation) throw new ArgumentException("Column Top Level must be above Column Base Level.");
            }
            else
            {
                // The text is trimmed first because NumberStyles.None allows no white space, sign,
                // group separator or decimal point. "12" passes, while "+4", "4.0" and "1,000"
                // fail, and "1" fails the count check.
                if (!int.TryParse(levelCount.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out count) || count < 2) throw new ArgumentException("Number of Levels must be a whole number of at least 2.");
                elevation = length.Parse(baseElevation.Text, "Base Elevation");
                height = length.Parse(floorHeight.Text, "Floor Height");
                // Only the floor height must be positive; a zero or negative base elevation is
                // accepted.
                if (height <= 0) throw new ArgumentException("Floor Height must be greater than zero.");
                if (levelPrefix.Text.Trim().Length == 0) throw new ArgumentException("Enter a Level Name Prefix.");
            }
            // Origin and spacing are passed as zeros, and the grid counts come from the
            // constructor. For project levels the count, elevation and height stay 0; for new
            // levels both level ids are InvalidElementId. The trimmed prefix is stored in either
            // mode.
            Settings = new StructuralFrameSettings(0, 0, 0, 0, gridCountX, gridCountY, project,
                project ? levels[baseLevel.SelectedIndex].Id : ElementId.InvalidElementId,
                project ? levels[topLevel.SelectedIndex].Id : ElementId.InvalidElementId,
                count, elevation, height, levelPrefix.Text.Trim(),
                (FamilyTypeChoice)columnType.SelectedItem, (FamilyTypeChoice)beamType.SelectedItem, (FamilyTypeChoice)foundationType.SelectedItem,
                beamsX.Checked, beamsY.Checked, foundations.Checked);
            return null;
        }
        catch (ArgumentException exception) { return exception.Message; }
    }

    public DialogResult ShowDialog(IWin32Window owner) => form.ShowDialog(owner);
    public void Dispose() => form.Dispose();
}
