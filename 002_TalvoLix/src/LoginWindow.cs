/*
 * Builds and shows the modal sign-in dialog and returns true only when LicenseGate.TrySignIn
 * reports Success. The local success flag links the Sign in handler to the final return, so
 * closing the window any other way yields false. Sign-in and password-reset requests run on a
 * worker thread. Busy locks the inputs meanwhile, and Say writes the result into the status line.
 * A remembered email fills the field, ticks Remember me and moves the first focus to the password
 * box.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TalvoLix
{
    internal static class LoginWindow
    {
        /// <summary>true = đăng nhập xong/đã kiểm tra license. false = huỷ.</summary>
        public static bool Show(nint owner, string rememberedEmail)
        {
            var w = DalnevexUi.Window("Sign in", 440, 470, resizable: false);
            var success = false;

            var root = new StackPanel { Margin = new Thickness(28, 24, 28, 12) };

            // đăng nhập: bảng user lên đầu
            var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 18) };
            // The header image is optional: a missing resource leaves the header as text only, and
            // any load error is swallowed so the dialog still opens.
            try
            {
                var asm = typeof(LoginWindow).Assembly;
                using var stream = asm.GetManifestResourceStream("TalvoLix.Images.login_A_user_64.png");
                if (stream is not null)
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.StreamSource = stream;
                    bmp.CacheOption = BitmapCacheOption.OnLoad; // hết stream vẫn đọc tiếp
                    bmp.EndInit();
                    bmp.Freeze();
                    header.Children.Add(new Image
                    {
                        Source = bmp,
                        Width = 48,
                        Height = 48,
                        Margin = new Thickness(0, 0, 14, 0),
                    });
                }
            }
            catch { }
            var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titles.Children.Add(new TextBlock { Text = "Welcome back", FontSize = 20, FontWeight = FontWeights.SemiBold });
            titles.Children.Add(new TextBlock { Text = "Sign in to use the BrateRix tools", Foreground = DalnevexUi.B(w, "B.Muted", "#5B6270") });
            header.Children.Add(titles);
            root.Children.Add(header);

            var email = DalnevexUi.Text(rememberedEmail);
            email.Height = 34;
            var password = new PasswordBox { Height = 34, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(0, 3, 0, 3) };
            // Remember me starts ticked exactly when a remembered email was supplied.
            var remember = DalnevexUi.Check("Remember me", !string.IsNullOrEmpty(rememberedEmail));

            AutomationProperties.SetName(email, "Email");
            AutomationProperties.SetName(password, "Password");

            root.Children.Add(DalnevexUi.Label(w, "Email"));
            root.Children.Add(email);
            root.Children.Add(DalnevexUi.Label(w, "Password"));
            root.Children.Add(password);
            root.Children.Add(remember);

            // MinHeight reserves room for a message, so showing one does not push the layout down.
            var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), MinHeight = 36 };
            root.Children.Add(status);
            void Say(string text, bool error)
            {
                status.Text = text;
                status.Foreground = DalnevexUi.Hex(error ? "#B42318" : "#1F6B45");
            }

            var signIn = DalnevexUi.Button(w, "Sign in", "PrimaryButton", 110);
            signIn.IsDefault = true;
            var cancel = DalnevexUi.Button(w, "Cancel", "BaseButton", 88);
            cancel.IsCancel = true;
            var forgot = new Button { Content = "Forgot password?", Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = DalnevexUi.B(w, "B.Accent", "#1D5FD1"), Cursor = System.Windows.Input.Cursors.Hand, Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Left };
            var footer = DalnevexUi.Footer(w, [forgot], [cancel, signIn]);

            var content = new DockPanel();
            content.Children.Add(footer);
            // Root is added last, so with DockPanel's default LastChildFill it takes the space
            // left after the footer.
            content.Children.Add(root);
            w.Content = content;

            void Busy(bool busyNow)
            {
                // Cancel is not disabled, so the user can still close the dialog while a request
                // is running; the Success branch below depends on that.
                signIn.IsEnabled = forgot.IsEnabled = remember.IsEnabled = password.IsEnabled = email.IsEnabled = !busyNow;
                signIn.Content = busyNow ? "Signing in…" : "Sign in";
            }

            signIn.Click += async (_, _) =>
            {
                // The email is trimmed but the password is not, so an email of only spaces fails
                // the empty check below.
                var mail = email.Text.Trim();
                var pass = password.Password;
                var keep = remember.IsChecked == true;
                if (mail.Length == 0 || pass.Length == 0)
                {
                    Say("Enter your email and password.", true);
                    return;
                }
                Busy(true);
                // Clears any earlier message before the new attempt.
                Say("", false);

                // TrySignIn runs off the UI thread. The await resumes on the dispatcher, so Busy,
                // Say and DialogResult can touch the controls afterwards.
                LicenseGate.SignInOutcome outcome =
                    await Task.Run(() => LicenseGate.TrySignIn(mail, pass, keep));
                Busy(false);

                switch (outcome)
                {
                    case LicenseGate.SignInOutcome.Success:
                        // Must be set before DialogResult, because assigning DialogResult closes
                        // the dialog. Cancel may already have closed it while the request ran;
                        // DialogResult would then throw, and Show has already returned false.
                        success = true;
                        if (w.IsVisible) w.DialogResult = true;
                        break;
                    case LicenseGate.SignInOutcome.WrongPassword:
                        Say("Email or password is incorrect.", true);
                        // On a wrong password only the password is cleared and refocused, and the
                        // email is kept for the retry.
                        password.Clear();
                        password.Focus();
                        break;
                    case LicenseGate.SignInOutcome.NoLicense:
                        Say("This account has no active BrateRix license.", true);
                        break;
                    // Any other outcome is reported as a connection problem.
                    default:
                        Say("Cannot reach the license server. Check the internet connection.", true);
                        break;
                }
            };

            forgot.Click += async (_, _) =>
            {
                var mail = email.Text.Trim();
                // This is only a minimal check. For example, "a@" passes and is sent to
                // SendPasswordReset unchanged.
                if (!mail.Contains('@'))
                {
                    Say("Enter your email address first, then click Forgot password.", true);
                    return;
                }
                Busy(true);
                var sent = await Task.Run(() => LicenseGate.SendPasswordReset(mail));
                Busy(false);
                // The wording does not say whether the account exists. The text is shown as an
                // error only when the request could not be sent.
                Say(sent
                    ? $"If {mail} has an account, a reset link has been sent."
                    : "Cannot reach the license server. Check the internet connection.", !sent);
            };

            // Focus goes to the password when an email is already filled in, otherwise to the
            // email. The bool returned by Focus is discarded.
            w.Loaded += (_, _) => { _ = (email.Text.Length > 0 ? (UIElement)password : email).Focus(); };
            // ShowDialog blocks until the window closes. By then success has been set only if the
            // Success branch ran.
            WpfHost.ShowDialog(w, owner, "Sign in");
            return success;
        }
    }
}
