/*
 * Lists every mode in WorkMode.All as a button, with the current mode marked and coloured. The
 * clicked mode is returned through Picked, with DialogResult set to true. Closing the window
 * without a click leaves Picked unassigned.
 */
using System.Windows;
using System.Windows.Controls;
using BrateRix.Revit.Core;

namespace BrateRix.Revit.UI
{
    /// <summary>เลือกโหมดการทำงาน (มีผลกับ Apply BOQ Code / Report BOQ / Export Excel)</summary>
    public sealed class ModePickerWindow : Window
    {
        public WorkMode Picked { get; private set; }

        public ModePickerWindow(WorkMode current)
        {
            Ui.Prepare(this, "Set Work Mode", 520, 300);
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            Background = Ui.Surface;
            StackPanel panel = new StackPanel { Margin = new Thickness(18) };
            panel.Children.Add(Ui.Text("โหมดปัจจุบัน: " + current.Label, 14, Ui.Ink, true));
            TextBlock sub = Ui.Text("เลือกโหมดที่จะใช้ต่อไป (มีผลกับ Apply BOQ Code / Report BOQ / Export Excel ทั้งหมด จนกว่าจะสลับอีกครั้ง):", 12);
            sub.Margin = new Thickness(0, 6, 0, 12);
            panel.Children.Add(sub);

            foreach (WorkMode m in WorkMode.All)
            {
                // The current mode is found by comparing Key, not by reference, so an equal mode
                // held in another instance is still marked.
                bool is_current = m.Key == current.Key;
                Button b = Ui.Button((is_current ? "● " : "○ ") + m.Label, is_current ? Ui.Accent : System.Windows.Media.Brushes.White, is_current ? System.Windows.Media.Brushes.White : Ui.Ink);
                b.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
                b.Padding = new Thickness(14, 10, 14, 10);
                b.Margin = new Thickness(0, 0, 0, 8);
                b.BorderThickness = new Thickness(1);
                b.BorderBrush = Ui.Border;
                // Copied per iteration so each handler sets Picked to its own mode; clicking the
                // current mode still returns it with DialogResult true.
                WorkMode captured = m;
                b.Click += delegate { Picked = captured; DialogResult = true; };
                panel.Children.Add(b);
            }

            Content = panel;
        }
    }
}
