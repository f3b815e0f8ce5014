/*
 * A fixed-size WinForms dialog for grid settings, with its fields pre-filled from a
 * GridGeneratorViewModel. The input controls are public so the caller can read their Text or
 * SelectedItem after the dialog closes; the form itself never writes back to the view model.
 * AddField and AddChoice place each row and advance a shared y position passed by ref. The
 * right-hand panel repaints whenever either spacing box changes. It parses both spacings through
 * SpacingParser and draws grid lines spaced in proportion. The Delete button closes the dialog
 * with OK just like Apply, so DeleteAllRequested is what tells the two apart.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace TalvoLix.GridGenerator
{
    internal sealed class GridSetupForm : Form
    {
        readonly Panel preview = new()
        {
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle
        };

        /// <summary>
        /// Set only by the Delete button. The dialog result is OK both for this case and for Apply.
        /// </summary>
        public bool DeleteAllRequested { get; private set; }
        public TextBox XSpacing { get; } = new();
        public TextBox XLabel { get; } = new();
        public TextBox YSpacing { get; } = new();
        public TextBox YLabel { get; } = new();
        public TextBox OriginX { get; } = new();
        public TextBox OriginY { get; } = new();
        public ComboBox GridType { get; } = new();
        public CheckBox Dimensions { get; } = new();
        public ComboBox DimensionType { get; } = new();
        public TextBox DimensionOffset { get; } = new();

        public GridSetupForm(GridGeneratorViewModel vm)
        {
            Text = "BrateRix | Grid Generator";
            Font = ToolStyle.Font(10.5f);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(920, 640);
            BackColor = Color.FromArgb(248, 249, 251);

            var icon = new PictureBox { Left = 20, Top = 16, Width = 38, Height = 38, SizeMode = PictureBoxSizeMode.Zoom };
            // If the embedded resource is missing the stream is null and the icon is left blank
            // instead of throwing. The icon is a copy, since an image read from a stream needs that
            // stream for as long as it lives.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TalvoLix.Images.02_grid_generator.png"))
                if (stream != null) using (var image = Image.FromStream(stream)) icon.Image = new Bitmap(image);
            Controls.Add(icon);
            Controls.Add(new Label
            {
                Text = "Grid Generator",
                Left = 70,
                Top = 17,
                Width = 260,
                Font = new Font(Font.FontFamily, 13, FontStyle.Bold)
            });
            Controls.Add(new Label
            {
                Text = "BrateRix · General Tools",
                Left = 70,
                Top = 39,
                Width = 260,
                ForeColor = Color.DimGray
            });

            // y is the top of the next row. Each helper adds 40 to it through ref.
            int y = 82;
            AddField("Lettered bays [X]", XSpacing, vm.XSpacing, ref y, vm.UnitSymbol, Color.RoyalBlue);
            AddField("Lettered start", XLabel, vm.XLabel, ref y, "", Color.RoyalBlue);
            AddField("Numbered bays [Y]", YSpacing, vm.YSpacing, ref y, vm.UnitSymbol, Color.Firebrick);
            AddField("Numbered start", YLabel, vm.YLabel, ref y, "", Color.Firebrick);
            AddField("Origin X (first grid)", OriginX, vm.OriginX, ref y, vm.UnitSymbol, Color.RoyalBlue);
            AddField("Origin Y (first grid)", OriginY, vm.OriginY, ref y, vm.UnitSymbol, Color.Firebrick);
            AddChoice("Grid Type", GridType, vm.GridTypes.Cast<object>(), vm.SelectedGridType, ref y);
            Dimensions.Text = "Create overall dimensions";
            // The checkbox is placed by hand, and its row advances y by 34 instead of 40.
            Dimensions.Left = 22; Dimensions.Top = y + 4; Dimensions.Width = 260; Dimensions.Checked = vm.CreateDimensions;
            Controls.Add(Dimensions); y += 34;
            AddChoice("Dimension Type", DimensionType, vm.DimensionTypes.Cast<object>(), vm.SelectedDimensionType, ref y);
            AddField("Dimension offset", DimensionOffset, vm.DimensionOffset, ref y, vm.UnitSymbol);
            // The status line sits under the last field and shows the existing grid count only
            // when editing.
            Controls.Add(new Label
            {
                Text = vm.IsEditingExisting ? $"Editing {vm.ExistingCount} existing grids." : "New grid layout",
                Left = 22,
                Top = y + 5,
                Width = 360,
                ForeColor = Color.RoyalBlue
            });

            // A preset DialogResult closes the modal form with that result without a click
            // handler. AcceptButton and CancelButton also bind Enter to Apply and Esc to Cancel.
            Button apply = new()
            {
                Text = "Apply",
                Left = 298,
                Top = 585,
                Width = 86,
                Height = 32,
                DialogResult = DialogResult.OK,
                BackColor = Color.FromArgb(37, 99, 235),
                ForeColor = Color.White
            };
            Button cancel = new()
            {
                Text = "Cancel",
                Left = 392,
                Top = 585,
                Width = 86,
                Height = 32,
                DialogResult = DialogResult.Cancel
            };
            Button delete = new()
            {
                Text = "Delete All Grid",
                Left = 20,
                Top = 585,
                Width = 130,
                Height = 32,
                ForeColor = Color.Firebrick
            };
            // Delete has no preset DialogResult, so its handler sets the flag first and then
            // closes with OK.
            delete.Click += (_, _) =>
            {
                DeleteAllRequested = true;
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.AddRange(new Control[] { apply, cancel, delete });
            AcceptButton = apply;
            CancelButton = cancel;

            preview.Left = 500;
            preview.Top = 82;
            preview.Width = 398;
            preview.Height = 500;
            // The panel paints only through DrawPreview, which runs whenever the panel is
            // invalidated.
            preview.Paint += (_, e) => DrawPreview(e.Graphics);
            Controls.Add(preview);
            Controls.Add(new Label
            {
                Text = "GRID PREVIEW",
                Left = 500,
                Top = 60,
                Width = 180,
                Font = new Font(Font, FontStyle.Bold)
            });
            // Only the spacing boxes trigger a repaint, because the preview reads nothing else.
            XSpacing.TextChanged += (_, _) => preview.Invalidate();
            YSpacing.TextChanged += (_, _) => preview.Invalidate();
        }

        /// <summary>
        /// Adds a right-aligned label, the text box at a fixed x and, only when unit is not blank,
        /// a unit label after the box. The label colour defaults to SteelBlue.
        /// </summary>
        private void AddField(
            string label,
            TextBox box,
            string value,
            ref int y,
            string unit = "",
            Color? color = null
        )
        {
            Controls.Add(new Label
            {
                Text = label,
                Left = 22,
                Top = y + 5,
                Width = 145,
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = color ?? Color.SteelBlue
            });
            box.Left = 178;
            box.Top = y;
            box.Width = 210;
            box.Text = value;
            Controls.Add(box);
            if (!string.IsNullOrWhiteSpace(unit))
                Controls.Add(new Label
                {
                    Text = unit,
                    Left = 392,
                    Top = y + 5,
                    Width = 50,
                    ForeColor = Color.DimGray
                });
            y += 40;
        }

        /// <summary>
        /// DropDownList limits the box to the listed items. If selected is not among them, the
        /// first item is chosen; an empty list leaves nothing selected.
        /// </summary>
        private void AddChoice(string label, ComboBox box, IEnumerable<object> values, object selected, ref int y)
        {
            Controls.Add(new Label
            {
                Text = label,
                Left = 22,
                Top = y + 5,
                Width = 145,
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = Color.SteelBlue
            });
            box.Left = 178; box.Top = y; box.Width = 264;
            box.DropDownStyle = ComboBoxStyle.DropDownList;
            box.Items.AddRange(values.ToArray());
            box.SelectedItem = selected;
            if (box.SelectedIndex < 0 && box.Items.Count > 0)
                box.SelectedIndex = 0;
            Controls.Add(box);
            y += 40;
        }

        /// <summary>
        /// The panel stays blank when either spacing is empty or invalid, so the lines are never
        /// drawn against a half-parsed layout.
        /// </summary>
        private void DrawPreview(Graphics g)
        {
            g.Clear(Color.White);
            var xs = Bays(XSpacing.Text);
            var ys = Bays(YSpacing.Text);
            if (xs.Count == 0 || ys.Count == 0) return;

            // The drawing area is inset 55 px on the left and 45 px at the top, and 40 px and 45
            // px on the opposite sides. Grid lines overshoot it by extension.
            float left = 55, top = 45;
            float width = preview.Width - 95;
            float height = preview.Height - 90;
            float extension = 20;

            using var xp = new Pen(Color.RoyalBlue, 1.4f) { DashStyle = DashStyle.Dash };
            using var yp = new Pen(Color.Chocolate, 1.4f) { DashStyle = DashStyle.Dash };

            // tx and ty are the total lengths and x and yy are running sums. The totals are
            // positive because the parser rejects zero or negative bays.
            double tx = xs.Sum(), ty = ys.Sum(), x = 0, yy = 0;

            // The loop runs to Count inclusive, so n bays give n+1 lines. Example: bays 6000,
            // 6000, 3000 (total 15000) with width 303 put lines at 55, 176.2, 297.4 and 358.
            for (int i = 0; i <= xs.Count; i++)
            {
                float grid = left + (float)(width * x / tx);
                if (i < xs.Count) x += xs[i];
                g.DrawLine(xp, grid, top - extension, grid, top + height + extension);
                // Each bubble is a 16 px circle centred on its line, with its top edge at 45−20−18
                // = 7 px.
                g.DrawEllipse(Pens.RoyalBlue, grid - 8, top - extension - 18, 16, 16);
            }

            for (int j = 0; j <= ys.Count; j++)
            {
                // Numbered grids run downward from the top edge, each offset by the running total
                // of the Y bays.
                float grid = top + (float)(height * yy / ty);
                if (j < ys.Count) yy += ys[j];
                g.DrawLine(yp, left - extension, grid, left + width + extension, grid);
                g.DrawEllipse(Pens.Chocolate, left - extension - 18, grid - 8, 16, 16);
            }
        }

        /// <summary>
        /// Any parse error becomes an empty list, which makes DrawPreview draw nothing.
        /// </summary>
        private static List<double> Bays(string value)
        {
            var bays = SpacingParser.Parse(value, out var error);

            return bays != null && error == null ? bays : new List<double>();
        }
    }
}
