/*
 * Modal Windows Forms dialog that shows a summary of a scanned structural model and collects the
 * options for a calculation run. The options are the project name, the preparer, the pile
 * allowable capacity, the default column load, and whether to export the HTML report or apply
 * suggested beam types. The constructor uses the scan data only to display counts. The caller
 * reads the public properties after ShowDialog, and each property reads its control's current
 * value.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace TalvoLix;

internal sealed class StructuralCalculationDialog : Form {
    private readonly CheckBox _export = new()
        { Text = "Create calculation report (HTML)", Checked = true, AutoSize = true };
    private readonly CheckBox _apply = new()
        { Text = "Apply preliminary suggested beam types after review", AutoSize = true };
    private readonly TextBox _project = new() { Width = 430 };
    private readonly TextBox _designer = new() { Width = 430 };
    /// <summary>
    /// Defaults are 8 tons per pile and 0 kN column load; both values pass through Parse when read.
    /// </summary>
    private readonly TextBox _pileQa = new() { Width = 120, Text = "8" };
    private readonly TextBox _defaultColumnLoad = new() { Width = 120, Text = "0" };

    public bool ExportReport => _export.Checked;
    public bool ApplySuggestedTypes => _apply.Checked;
    public string ProjectName => _project.Text;
    public string Designer => _designer.Text;
    /// <summary>
    /// The value is computed on each read, so invalid text never raises an error here and becomes 0
    /// instead.
    /// </summary>
    public double PileAllowableTons => Parse(_pileQa.Text);
    public double DefaultColumnLoadKn => Parse(_defaultColumnLoad.Text);

    public StructuralCalculationDialog(StructuralCalculation.ReportData data, string documentName) {
        Text = "BrateRix - Structural Calculation";
        Width = 610; Height = 430; StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false; MaximizeBox = false; _project.Text = documentName;
        // Counts beams whose Status equals one exact text value, compared ordinally; beams with
        // any other status are not counted.
        var recommendations = data.Beams.Count(b => b.Status == "เสนอปรับขนาด");

        var body = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22),
            ColumnCount = 2, AutoSize = true };
        // Column 0 is a fixed 140-pixel label column, and column 1 takes the remaining width for
        // the inputs.
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        body.Controls.Add(new Label { Text = "Structural Calculation",
            Font = new Font(Font, FontStyle.Bold), AutoSize = true }, 0, 0);
        // GetControlFromPosition fetches the label just placed at cell (0,0) so that it can span
        // both columns.
        body.SetColumnSpan(body.GetControlFromPosition(0, 0), 2);
        body.Controls.Add(new Label { Text =
            $"Model scan: {data.Beams.Count} beam(s), {data.Columns.Count} column(s), {data.Foundations.Count} foundation(s).\n" +
            $"Beam size recommendations: {recommendations}.",
            AutoSize = true, ForeColor = Color.FromArgb(29, 78, 216) }, 0, 1);
        body.SetColumnSpan(body.GetControlFromPosition(0, 1), 2);

        body.Controls.Add(new Label { Text = "Project name", AutoSize = true }, 0, 2);
        body.Controls.Add(_project, 1, 2);
        body.Controls.Add(new Label { Text = "Engineer / preparer", AutoSize = true }, 0, 3);
        body.Controls.Add(_designer, 1, 3);
        body.Controls.Add(new Label { Text = "Pile allowable / pile (ton)", AutoSize = true }, 0, 4);
        body.Controls.Add(_pileQa, 1, 4);
        body.Controls.Add(new Label { Text = "Default column load (kN)", AutoSize = true }, 0, 5);
        body.Controls.Add(_defaultColumnLoad, 1, 5);
        body.Controls.Add(_export, 0, 6); body.SetColumnSpan(_export, 2);
        body.Controls.Add(_apply, 0, 7); body.SetColumnSpan(_apply, 2);

        // MaximumSize with a height of 0 caps the width at 520 and leaves the height unbounded, so
        // the note wraps onto several lines.
        body.Controls.Add(new Label {
            Text = "For pile-cap checks, set BIM_ColumnServiceLoad_kN on each structural column. " +
                "The default load is only used when this parameter is absent. Auto-sizing uses a preliminary " +
                "L/20 depth screen only and requires confirmation before any Revit type is changed.",
            AutoSize = true, MaximumSize = new Size(520, 0), ForeColor = Color.FromArgb(150, 70, 0)
        }, 0, 8);
        body.SetColumnSpan(body.GetControlFromPosition(0, 8), 2);

        var run = new Button { Text = "Run", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill, AutoSize = true };
        // In a right-to-left flow the first control added sits rightmost, so Cancel ends up on the
        // right with Run to its left.
        buttons.Controls.Add(cancel); buttons.Controls.Add(run);
        body.Controls.Add(buttons, 0, 9); body.SetColumnSpan(buttons, 2);
        // AcceptButton and CancelButton bind Enter and Esc to the same results that the buttons'
        // DialogResult values set.
        Controls.Add(body); AcceptButton = run; CancelButton = cancel;
    }

    /// <summary>
    /// Parses with the current culture and maps any unparseable or negative value to 0, so "-5" and
    /// "abc" both give 0 and a caller cannot tell bad input from a real zero.
    /// </summary>
    static double Parse(string text) => double.TryParse(text, NumberStyles.Float,
        CultureInfo.CurrentCulture, out var v) && v >= 0 ? v : 0;
}
