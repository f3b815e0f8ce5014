/*
 * Collects an email and password and passes them to AccountService.SignIn. On success the password
 * is cleared and DialogResult is set to true; any exception keeps the window open and shows its
 * message in red. The subtitle, the help links and the missing-configuration warning all come from
 * AccountService.Config, and the email box starts with the signed-in account, if there is one.
 * Link and OpenUrl are helpers that other windows in the assembly can also use to open an address.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrateRix.Revit.Core;

namespace BrateRix.Revit.UI
{
    /// <summary>หน้าต่าง login/เข้าสู่ระบบ — ใช้บัญชีเดียวกับเว็บไซต์</summary>
    public sealed class LoginWindow : Window
    {
        private readonly TextBox _email;
        private readonly PasswordBox _password;
        private readonly TextBlock _status;

        /// <summary>
        /// When reason is not null, it replaces the default subtitle with the caller's own text.
        /// </summary>
        public LoginWindow(string reason = null)
        {
            Ui.Prepare(this, "BrateRix-th — เข้าสู่ระบบ", 440, 420);
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            Background = Ui.Surface;
            CloudConfig cfg = AccountService.Config;

            StackPanel panel = new StackPanel { Margin = new Thickness(22) };
            panel.Children.Add(Ui.Text("เข้าสู่ระบบ BrateRix-th", 17, Ui.Ink, true));
            TextBlock sub = Ui.Text(reason ?? ("ใช้บัญชีเดียวกับเว็บไซต์ " + cfg.WebsiteUrl.Replace("https://", "")), 12);
            sub.Margin = new Thickness(0, 4, 0, 16);
            panel.Children.Add(sub);

            panel.Children.Add(Ui.Text("อีเมล", 12, Ui.Ink, true));
            _email = new TextBox { Text = AccountService.SignedInEmail ?? "", Padding = new Thickness(6) };
            _email.Margin = new Thickness(0, 4, 0, 12);
            panel.Children.Add(_email);

            panel.Children.Add(Ui.Text("รหัสผ่าน", 12, Ui.Ink, true));
            _password = new PasswordBox { Padding = new Thickness(6) };
            _password.Margin = new Thickness(0, 4, 0, 6);
            panel.Children.Add(_password);

            StackPanel links = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            links.Children.Add(Link("ลืมรหัสผ่าน?", cfg.ForgotPasswordUrl));
            links.Children.Add(Ui.Text("   ·   ", 12, Ui.Muted));
            links.Children.Add(Link("ยังไม่มีบัญชี? สมัครสมาชิก", cfg.RegisterUrl));
            panel.Children.Add(links);

            _status = Ui.Text("", 12, Ui.Muted);
            _status.Margin = new Thickness(0, 12, 0, 0);
            panel.Children.Add(_status);

            StackPanel actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0)
            };
            Button cancel = Ui.Button("ยกเลิก", Ui.Hex("#ECF0F1"), Ui.Ink);
            cancel.Margin = new Thickness(0, 0, 8, 0);
            cancel.Click += delegate { DialogResult = false; };
            Button login = Ui.Button("เข้าสู่ระบบ", Ui.Brand);
            login.Click += delegate { DoLogin(); };
            actions.Children.Add(cancel);
            actions.Children.Add(login);
            panel.Children.Add(actions);

            // An incomplete configuration only produces an error message here; the sign-in button
            // stays active.
            if (!cfg.IsConfigured)
                SetStatus("ยังไม่ได้ตั้งค่า BrateRix-th Cloud (ไฟล์ cloud.json) — กรุณาติดตั้งโปรแกรมเวอร์ชันล่าสุด", true);

            Content = panel;
        }

        private void DoLogin()
        {
            // Runs before the try so the in-progress text replaces any earlier error.
            SetStatus("กำลังเข้าสู่ระบบ...", false);
            try
            {
                AccountService.SignIn(_email.Text, _password.Password);
                // The password box is emptied on both success and failure, so a failed attempt
                // needs the password typed again.
                _password.Password = "";
                DialogResult = true;
            }
            catch (Exception ex)
            {
                _password.Password = "";
                // The exception text is shown to the user as it is, in the error colour.
                SetStatus(ex.Message, true);
            }
        }

        private void SetStatus(string text, bool error)
        {
            _status.Text = text;
            // Passing error false picks the muted colour, so a later neutral message also clears
            // an earlier red one.
            _status.Foreground = error ? Ui.Hex("#C0392B") : Ui.Muted;
        }

        internal static Button Link(string text, string url)
        {
            // A borderless, transparent button styled as a link; each button captures its own url
            // and opens it on click.
            Button b = new Button { Content = text, Background = System.Windows.Media.Brushes.Transparent, Foreground = Ui.Brand, BorderThickness = new Thickness(0), Padding = new Thickness(0) };
            b.Cursor = System.Windows.Input.Cursors.Hand;
            b.Click += delegate { OpenUrl(url); };
            return b;
        }

        internal static void OpenUrl(string url)
        {
            try
            {
                // With UseShellExecute true, the shell opens the address in its default program.
                // Any failure, including a null or bad url, is swallowed, so the click then does
                // nothing.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }
    }
}
