using System;
using System.Windows;
using System.Windows.Controls;
using BrateRix.Revit.Core;

namespace BrateRix.Revit.UI
{
    /// <summary>บัญชีและการเชื่อมต่อ: Cloud หรือ Server เดิม (URL + License Key), เข้าสู่ระบบ / ออกจากระบบ.
    /// DialogResult is true only after the settings were saved to storage.</summary>
    public sealed class SettingsWindow : Window
    {
        private readonly BoqSettings _settings;
        private readonly RadioButton _cloud, _legacy;
        private readonly TextBox _url, _key;
        private readonly TextBlock _account, _status;
        private readonly Button _signIn, _signOut;

        public SettingsWindow(BoqSettings settings)
        {
            _settings = settings ?? BoqSettings.Load();
            Ui.Prepare(this, "BrateRix-th — บัญชีและการเชื่อมต่อ", 480, 520);
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            Background = Ui.Surface;

            StackPanel panel = new StackPanel { Margin = new Thickness(22) };
            panel.Children.Add(Ui.Text("แหล่งข้อมูล BOQ", 15, Ui.Ink, true));
            _cloud = new RadioButton { Content = "BrateRix-th Cloud (บัญชีออนไลน์)", IsChecked = _settings.IsCloud, Margin = new Thickness(0, 8, 0, 4) };
            _legacy = new RadioButton { Content = "Server เดิม (License Key)", IsChecked = !_settings.IsCloud, Margin = new Thickness(0, 0, 0, 12) };
            panel.Children.Add(_cloud);
            panel.Children.Add(_legacy);

            panel.Children.Add(Ui.Text("บัญชี", 12, Ui.Ink, true));
            _account = Ui.Text("", 12);
            _account.Margin = new Thickness(0, 4, 0, 6);
            panel.Children.Add(_account);
            StackPanel accountActions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
            _signIn = Ui.Button("เข้าสู่ระบบ", Ui.Brand);
            _signIn.Margin = new Thickness(0, 0, 8, 0);
            _signIn.Click += delegate { new LoginWindow().ShowDialog(); ShowAccount(); };
            _signOut = Ui.Button("ออกจากระบบ", Ui.Hex("#ECF0F1"), Ui.Ink);
            _signOut.Click += delegate { AccountService.SignOut(); ShowAccount(); };
            accountActions.Children.Add(_signIn);
            accountActions.Children.Add(_signOut);
            panel.Children.Add(accountActions);

            panel.Children.Add(Ui.Text("URL ของ Server เดิม", 12, Ui.Ink, true));
            _url = new TextBox { Text = _settings.ApiBaseUrl, Padding = new Thickness(6), Margin = new Thickness(0, 4, 0, 12) };
            panel.Children.Add(_url);
            panel.Children.Add(Ui.Text("License Key", 12, Ui.Ink, true));
            _key = new TextBox { Text = _settings.LicenseKey, Padding = new Thickness(6), Margin = new Thickness(0, 4, 0, 6) };
            panel.Children.Add(_key);

            _status = Ui.Text("", 12);
            _status.Margin = new Thickness(0, 10, 0, 0);
            panel.Children.Add(_status);

            StackPanel actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0)
            };
            Button sources = Ui.Button("ดู Catalog / แหล่งราคา", Ui.Hex("#34495E"));
            sources.Margin = new Thickness(0, 0, 8, 0);
            sources.Click += delegate { ShowSources(); };
            Button cancel = Ui.Button("ยกเลิก", Ui.Hex("#ECF0F1"), Ui.Ink);
            cancel.Margin = new Thickness(0, 0, 8, 0);
            cancel.Click += delegate { DialogResult = false; };
            Button save = Ui.Button("บันทึก", Ui.Accent);
            save.Click += delegate { DoSave(); };
            actions.Children.Add(sources);
            actions.Children.Add(cancel);
            actions.Children.Add(save);
            panel.Children.Add(actions);

            _cloud.Checked += delegate { ShowMode(); };
            _legacy.Checked += delegate { ShowMode(); };
            ShowMode();
            ShowAccount();
            Content = panel;
        }

        /// <summary>Account buttons belong to the cloud, URL and key to the office server.</summary>
        private void ShowMode()
        {
            bool cloud = _cloud.IsChecked == true;
            _signIn.IsEnabled = _signOut.IsEnabled = cloud;
            _url.IsEnabled = _key.IsEnabled = !cloud;
        }

        private void ShowAccount()
        {
            string email = AccountService.SignedInEmail;
            _account.Text = email != null ? "เข้าสู่ระบบแล้ว: " + email : "ยังไม่ได้เข้าสู่ระบบ";
        }

        /// <summary>Copies the form into the settings; false (with the reason shown) when the office fields are not usable.</summary>
        private bool ReadForm()
        {
            bool cloud = _cloud.IsChecked == true;
            if (!cloud && !BoqSettings.IsValidUrl(_url.Text))
            {
                SetStatus("URL ไม่ถูกต้อง (ต้องขึ้นต้นด้วย http:// หรือ https://)", true);
                return false;
            }
            if (!cloud && string.IsNullOrWhiteSpace(_key.Text))
            {
                SetStatus("กรุณาใส่ License Key ของ Server เดิม", true);
                return false;
            }
            _settings.DataSource = cloud ? BoqSettings.SourceCloud : BoqSettings.SourceLegacy;
            _settings.ApiBaseUrl = _url.Text.Trim().TrimEnd('/');
            _settings.LicenseKey = _key.Text.Trim();
            return true;
        }

        private void DoSave()
        {
            if (!ReadForm()) return;
            try
            {
                _settings.Save();
                // The cloud project may have changed with the file, so the account config is read again.
                AccountService.ReloadConfig();
                DialogResult = true;
            }
            catch (Exception ex)
            {
                SetStatus("บันทึกไม่สำเร็จ: " + ex.Message, true);
            }
        }

        /// <summary>Asks the chosen source (as filled in, not yet saved) for its catalogs and price sources.</summary>
        private void ShowSources()
        {
            if (!ReadForm()) return;
            SetStatus("กำลังเชื่อมต่อ...", false);
            try
            {
                IBoqDataSource source = _settings.IsCloud ? (IBoqDataSource)new CloudBoqClient() : new BoqApiClient(_settings);
                SetStatus(source.Describe + "\nCatalog: " + string.Join(", ", source.GetCatalogs())
                    + "\nแหล่งราคา: " + string.Join(", ", source.GetPriceSources()), false);
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message, true);
            }
        }

        private void SetStatus(string text, bool error)
        {
            _status.Text = text;
            _status.Foreground = error ? Ui.Hex("#C0392B") : Ui.Muted;
        }
    }
}
