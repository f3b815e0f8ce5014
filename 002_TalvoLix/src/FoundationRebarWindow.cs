/*
 * Builds and runs a modal WPF dialog that collects foundation rebar settings and reports whether
 * the user applied them, asked for deletion or closed it. Any change to a checkbox, text box,
 * combo or standard radio calls Refresh, which updates the spacing hints, runs Validate to set the
 * status line and enable Apply, and then calls Redraw for the plan preview. Spacings are entered
 * in project units through units.Parse, while covers are entered in millimetres and divided by
 * 304.8 to get feet. Apply validates again and packs the values into a FoundationSettings; Delete
 * only sets the action.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

using Autodesk.Revit.DB.Structure;

using WpfControls = System.Windows.Controls;

namespace TalvoLix;

/// <summary>
/// Foundation reinforcement dialog.
/// </summary>
internal static class FoundationRebarWindow
{
	/// <summary>
	/// Outcome returned by Show; it stays Cancel unless the Apply or Delete handler sets it.
	/// </summary>
	public enum Action
	{
		Cancel,
		Apply,
		Delete
	}

	/// <summary>A sample of the first selected foundation, in FEET, for the plan preview.</summary>
	public sealed record Sample(double Width, double Length, double Thickness);

	/// <summary>
	/// Settings is non-null only when Action is Apply. Combo indices map straight into types, and a
	/// null sample turns off the limit hints and the cover-versus-thickness check, and gives a 1 ×
	/// 1 preview.
	/// </summary>
	public static (Action Action, FoundationSettings? Settings) Show(
		nint owner, ProjectLength units, RebarBarType[] types, int hostCount, Sample? sample)
	{
		var w = DalnevexUi.Window("Foundation Reinforcement", 1060, 640);
		var action = Action.Cancel;
		FoundationSettings? result = null;

		// Picks the index of the bar type whose diameter, converted from feet to mm, is closest to
		// the target; a tie keeps the earlier one, so diameters of 12 and 20 mm against 16 both
		// differ by 4 and index 0 wins.
		int DefaultType(double mm)
		{
			var best = 0;
			var bestDiff = double.MaxValue;
			for (var i = 0; i < types.Length; i++)
			{
				var diff = Math.Abs(types[i].BarModelDiameter * 304.8 - mm);
				if (diff < bestDiff)
				{
					bestDiff = diff;
					best = i;
				}
			}
			return best;
		}

		var typeNames = types.Select(t => t.Name).ToArray();
		var bottom = DalnevexUi.Check("Bottom mat", true);
		var top = DalnevexUi.Check("Top mat", false);
		var xType = DalnevexUi.Combo(typeNames, DefaultType(16));
		var yType = DalnevexUi.Combo(typeNames, DefaultType(16));
		var xs = DalnevexUi.Text(units.Format(units.DefaultMillimeters(200)));
		var ys = DalnevexUi.Text(units.Format(units.DefaultMillimeters(200)));
		var xHint = DalnevexUi.Label(w, "");
		var yHint = DalnevexUi.Label(w, "");
		var matPanel = new StackPanel { Orientation = Orientation.Horizontal };
		matPanel.Children.Add(bottom);
		top.Margin = new Thickness(24, 6, 0, 4);
		matPanel.Children.Add(top);
		var cage = DalnevexUi.Check("Side cage (perimeter ties + corner bars)", false);
		var tie = DalnevexUi.Text(units.Format(units.DefaultMillimeters(200)));

		var matCard = DalnevexUi.Form(w, 120,
			("", matPanel),
			("X bar type", xType), ("X spacing", xs), ("", xHint),
			("Y bar type", yType), ("Y spacing", ys), ("", yHint),
			("", cage), ("Tie spacing", tie));

		// Covers are plain millimetre text, independent of project units, and are read by
		// MmToInternal.
		var bc = DalnevexUi.Text("75");
		var tc = DalnevexUi.Text("75");
		var sc = DalnevexUi.Text("75");
		var coverCard = DalnevexUi.Form(w, 120,
			("Bottom (mm)", bc), ("Top (mm)", tc), ("Side (mm)", sc));

		// The checked radio's index is passed to RebarSpacing.FoundationLimit and stored in the
		// settings, so names and notes must stay in this order.
		var standardNames = new[] { "Uniform", "DPT / Seismic", "ACI", "Custom" };
		var standardNotes = new[]
		{
			"Uses the X / Y spacing you enter.",
			"Limits spacing to min(200 mm, t/2, 12d).",
			"Limits spacing to min(300 mm, 2t/3, 18d).",
			"Uses the X / Y spacing you enter."
		};
		var tiles = new WpfControls::Primitives.UniformGrid
		{
			Columns = 2,
			Margin = new Thickness(0, 4, 0, 6)
		};
		var radios = standardNames.Select((n, i) =>
			{
				var r = new RadioButton
				{
					Content = n,
					GroupName = "std",
					IsChecked = i == 0,
					Margin = new Thickness(0, 0, 6, 6),
					MinHeight = 40,
					Padding = new Thickness(8, 4, 8, 4)
				};
				// Without a "Tile" resource the radio keeps its default look.
				if (w.TryFindResource("Tile") is Style tile)
				{
					r.Style = tile;
				}

				tiles.Children.Add(r);
				return r;
			})
			.ToArray();
		var standardCard = new StackPanel();
		standardCard.Children.Add(tiles);
		var standardNote = DalnevexUi.Label(w, standardNotes[0]);
		standardCard.Children.Add(standardNote);

		var canvas = new Canvas
		{
			Background = DalnevexUi.Hex("#FFFFFF"),
			ClipToBounds = true,
			MinHeight = 320
		};
		// Sample dimensions are in feet and are shown through the project unit formatter.
		var foundationInfo = DalnevexUi.Label(w,
			sample == null
				? $"{hostCount} foundation(s)"
				: $"{hostCount} foundation(s) · first: {units.Format(sample.Width)} × {units.Format(sample.Length)} × {units.Format(sample.Thickness)}");
		var preview = new DockPanel();
		DockPanel.SetDock(foundationInfo, Dock.Bottom);
		preview.Children.Add(foundationInfo);
		preview.Children.Add(canvas);

		var body = new Grid { Margin = new Thickness(20, 16, 20, 8) };
		body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
		body.ColumnDefinitions.Add(new ColumnDefinition());
		body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });

		var input = new StackPanel();
		input.Children.Add(DalnevexUi.Card(w, "Rebar mats", matCard));
		var middle = DalnevexUi.Card(w, "Plan preview", preview, new Thickness(12, 0, 12, 12));
		var output = new StackPanel();
		output.Children.Add(DalnevexUi.Card(w, "Concrete cover", coverCard));
		output.Children.Add(DalnevexUi.Card(w, "Distribution standard", standardCard));

		var left = new WpfControls::ScrollViewer { Content = input, VerticalScrollBarVisibility = WpfControls.ScrollBarVisibility.Auto };
		body.Children.Add(left);
		Grid.SetColumn(middle, 1);
		body.Children.Add(middle);
		var right = new WpfControls::ScrollViewer { Content = output, VerticalScrollBarVisibility = WpfControls.ScrollBarVisibility.Auto };
		Grid.SetColumn(right, 2);
		body.Children.Add(right);

		var status = DalnevexUi.Label(w, "");
		var delete = DalnevexUi.Button(w, "Delete rebar", "DangerButton", 110);
		var apply = DalnevexUi.Button(w, "Apply", "PrimaryButton", 100);
		apply.IsDefault = true;
		var cancel = DalnevexUi.Button(w, "Close", "BaseButton", 88);
		cancel.IsCancel = true;

		var root = new DockPanel();
		root.Children.Add(DalnevexUi.Header(w, "Foundation Reinforcement", "BrateRix · Rebar and Reinforcement Tools",
			DalnevexUi.Chip($"{hostCount} foundation(s)", "#EEF3FD", "#1D5FD1")));
		root.Children.Add(DalnevexUi.Footer(w, new[] { delete, (UIElement)status }, new[] { cancel, apply }));
		root.Children.Add(body);
		w.Content = root;

		// ---- Behaviour -------------------------------------------------
		System.Windows.RoutedEventHandler redraw = (_, _) => Refresh();

		// Parses in the current culture and accepts only values above zero; "75" becomes 75 /
		// 304.8 ≈ 0.246 ft, while zero, negative or unparsable text gives null.
		double? MmToInternal(string? text) =>
			double.TryParse(text, System.Globalization.NumberStyles.Float,
				System.Globalization.CultureInfo.CurrentCulture, out var mm) && mm > 0
				? mm / 304.8
				: null;
		// An ArgumentException from units.Parse becomes null so callers treat the text as invalid;
		// other exceptions still propagate.
		double? AsInternal(string? text)
		{
			try
			{
				return units.Parse(text, "Spacing");
			}
			catch (ArgumentException)
			{
				return null;
			}
		}

		foreach (var cb in new[] { bottom, top, cage })
		{
			cb.Checked += redraw;
			cb.Unchecked += redraw;
		}
		// Tie spacing can be edited only while the cage is checked; it starts disabled to match
		// the unchecked cage.
		tie.IsEnabled = false;
		cage.Checked += (_, _) => tie.IsEnabled = true;
		cage.Unchecked += (_, _) => tie.IsEnabled = false;
		foreach (var t in new[] { xs, ys, bc, tc, sc, tie })
		{
			t.TextChanged += (_, _) => Refresh();
		}
		foreach (var combo in new[] { xType, yType })
		{
			combo.SelectionChanged += (_, _) => Refresh();
		}
		foreach (var radio in radios)
		{
			radio.Checked += redraw;
		}

		void Refresh()
		{
			// FindIndex gives -1 when no radio is checked, so it is clamped to 0 before indexing
			// the notes.
			var standard = Array.FindIndex(radios, r => r.IsChecked == true);
			standardNote.Text = standardNotes[Math.Max(0, standard)];

			foreach (var (box, hint, combo) in new[] { (xs, xHint, xType), (ys, yHint, yType) })
			{
				hint.Text = "";
				// A hint appears only when the sample, the parsed spacing and a selected bar type
				// are all known, and the standard's limit lies below the entered spacing by more
				// than a 1e-9 tolerance.
				if (sample == null || AsInternal(box.Text) is not double s || combo.SelectedIndex < 0)
				{
					continue;
				}
				var limited = RebarSpacing.FoundationLimit(
					s, standard, sample.Thickness,
					types[combo.SelectedIndex].BarModelDiameter);
				if (limited < s - 1e-9)
				{
					hint.Text = $"→ {units.Format(limited)} ({standardNames[standard]} limit)";
				}
			}

			var invalid = Validate();
			status.Text = invalid ?? "Press Apply to synchronize the foundation rebar.";
			status.Foreground = DalnevexUi.Hex(invalid == null ? "#5B6270" : "#B42318");
			apply.IsEnabled = invalid == null;
			Redraw();
		}

		// Returns the first failing rule's message in this order, or null when all pass; "is not >
		// 0" rejects both null and non-positive values.
		string? Validate()
		{
			if (bottom.IsChecked != true && top.IsChecked != true)
			{
				return "Enable at least one mat.";
			}
			if (AsInternal(xs.Text) is not > 0 || AsInternal(ys.Text) is not > 0)
			{
				return "Enter a positive X and Y spacing in Project Units.";
			}
			if (MmToInternal(bc.Text) == null || MmToInternal(tc.Text) == null || MmToInternal(sc.Text) == null)
			{
				return "Covers must be positive numbers in millimetres.";
			}
			if (cage.IsChecked == true && AsInternal(tie.Text) is not > 0)
			{
				return "Enter a positive cage tie spacing in Project Units.";
			}
			if (sample != null && bottom.IsChecked == true && top.IsChecked == true &&
				MmToInternal(bc.Text) is double bb && MmToInternal(tc.Text) is double tt &&
				bb + tt >= sample.Thickness)
			{
				return "Bottom + top cover is larger than the foundation thickness.";
			}
			return null;
		}

		void Redraw()
		{
			canvas.Children.Clear();
			// Before layout, ActualWidth and ActualHeight are zero; anything under 40 px is
			// skipped because 20 px is kept free on each side.
			if (canvas.ActualWidth < 40 || canvas.ActualHeight < 40)
			{
				return;
			}
			var fw = sample?.Width ?? 1.0;
			var fl = sample?.Length ?? 1.0;
			// Pixels per foot chosen so both dimensions fit: on a 440 × 360 canvas with a 4 × 2 ft
			// footing, scale = min(400/4, 320/2) = 100, ox = 20 and oy = 80, which centres the
			// outline.
			var scale = Math.Min((canvas.ActualWidth - 40) / fw, (canvas.ActualHeight - 40) / fl);
			var ox = (canvas.ActualWidth - fw * scale) / 2;
			var oy = (canvas.ActualHeight - fl * scale) / 2;
			canvas.Children.Add(Pos(new Rectangle
			{
				Width = fw * scale, Height = fl * scale,
				Fill = DalnevexUi.Hex("#E9ECF1"), Stroke = DalnevexUi.Hex("#5B6270"),
				StrokeThickness = 1.2
			}, ox, oy));
			// Side cover in pixels; when the cover text is invalid the preview falls back to 0.25
			// ft.
			var side = (MmToInternal(sc.Text) ?? 0.25) * scale;
			var standard = Array.FindIndex(radios, r => r.IsChecked == true);
			// X bars are horizontal lines stepped down the length and Y bars are vertical lines
			// stepped across the width.
			DrawLines(true, AsInternal(xs.Text) ?? 0, DalnevexUi.Hex("#F76707"), Math.Max(0, standard));
			DrawLines(false, AsInternal(ys.Text) ?? 0, DalnevexUi.Hex("#339AF0"), Math.Max(0, standard));
			if (cage.IsChecked == true)
			{
				// Width and height shrink by one side cover, and the offset is half of it, so the
				// cage sits halfway between the edge and the bar ends.
				canvas.Children.Add(Pos(new Rectangle
				{
					Width = Math.Max(0, fw * scale - side),
					Height = Math.Max(0, fl * scale - side),
					Stroke = DalnevexUi.Hex("#2F9E44"), StrokeThickness = 2
				}, ox + side / 2, oy + side / 2));
			}
			canvas.Children.Add(Pos(new TextBlock
			{
				Text = (top.IsChecked == true
					? (bottom.IsChecked == true ? "Top + bottom mats" : "Top mat")
					: "Bottom mat") + " · X orange · Y blue" + (cage.IsChecked == true ? " · cage green" : ""),
				Foreground = DalnevexUi.Hex("#5B6270"),
				FontSize = 11.5
			}, 8, 4));

			// The count comes from the standard-limited spacing, and the lines are then spread
			// evenly from cover to cover: a 180 px span with 50 px spacing gives floor(3.6) + 1 =
			// 4 lines, 60 px apart. The count is capped at 200, and a missing combo selection
			// falls back to type 0.
			void DrawLines(bool alongX, double spacing, System.Windows.Media.Brush brush, int standard)
			{
				if (spacing <= 0)
				{
					return;
				}
				var limited = sample == null ? spacing :
					RebarSpacing.FoundationLimit(spacing, standard, sample.Thickness,
						types[Math.Max(0, (alongX ? xType : yType).SelectedIndex)].BarModelDiameter);
				var span = ((alongX ? fl : fw) * scale) - 2 * side;
				var count = Math.Min(200, (int)Math.Floor(span / (limited * scale)) + 1);
				// A single line has no step and sits at the cover offset.
				var step = count > 1 ? span / (count - 1) : 0;
				for (var i = 0; i < count; i++)
				{
					var offset = side + i * step;
					canvas.Children.Add(alongX
						? new Line
						{
							X1 = ox + side, X2 = ox + fw * scale - side,
							Y1 = oy + offset, Y2 = oy + offset,
							Stroke = brush, StrokeThickness = 1.6
						}
						: new Line
						{
							Y1 = oy + side, Y2 = oy + fl * scale - side,
							X1 = ox + offset, X2 = ox + offset,
							Stroke = brush, StrokeThickness = 1.6
						});
				}
			}
		}
		// Preview geometry depends on the canvas size, so a resize redraws without validating
		// again.
		canvas.SizeChanged += (_, _) => Redraw();

		// The first Refresh waits for Loaded so the canvas has a size and the hints and status
		// start filled.
		w.Loaded += (_, _) => Refresh();
		apply.Click += (_, _) =>
		{
			// Checks again before reading the values, so the ! unwraps below run only on input
			// that passed Validate.
			var err = Validate();
			if (err != null)
			{
				System.Windows.MessageBox.Show(w, err, "Check the input",
					System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
				return;
			}
			// Stores the spacings as entered together with the standard index, not the limited
			// spacings; tie spacing is 0 when the cage is off.
			result = new FoundationSettings(
				bottom.IsChecked == true,
				top.IsChecked == true,
				types[xType.SelectedIndex],
				types[yType.SelectedIndex],
				AsInternal(xs.Text)!.Value,
				AsInternal(ys.Text)!.Value,
				MmToInternal(bc.Text)!.Value,
				MmToInternal(tc.Text)!.Value,
				MmToInternal(sc.Text)!.Value,
				Math.Max(0, Array.FindIndex(radios, r => r.IsChecked == true)),
				cage.IsChecked == true,
				cage.IsChecked == true ? AsInternal(tie.Text)!.Value : 0);
			action = Action.Apply;
			// Setting DialogResult true closes the modal window.
			w.DialogResult = true;
		};
		delete.Click += (_, _) =>
		{
			// Delete leaves result null; only the action tells the caller what to do.
			action = Action.Delete;
			w.DialogResult = true;
		};

		// Blocks until the dialog closes; the handlers above have set action and result by then.
		WpfHost.ShowDialog(w, owner, "Foundation Reinforcement");
		return (action, result);
	}

	/// <summary>
	/// Sets the Canvas Left and Top attached properties and returns the element so it can be added
	/// inline.
	/// </summary>
	private static UIElement Pos(UIElement e, double x, double y)
	{
		Canvas.SetLeft(e, x);
		Canvas.SetTop(e, y);
		return e;
	}
}
