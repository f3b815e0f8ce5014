/*
 * Builds a fixed-size license management window entirely in code and keeps a few shared controls
 * in fields so they can be updated after layout. The constructor calls Build, which assembles a
 * header, a footer and a two-column body, then calls Refresh, which fills the status badge, the
 * user name and the expiry line from the current license snapshot. The footer's Sign in, Refresh
 * and Logout handlers each call LicenseGate, read the license info again and call Refresh. The
 * Loaded event starts an asynchronous update check that rewrites a status line once a result
 * arrives. Editing the product key runs a format check that drives the box's border colour and the
 * activate button.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;

namespace TalvoLix;

internal sealed class ManageLicenseWindow : Window
{
    /// <summary>
    /// Snapshot of the license state. It is replaced after sign-in, logout and refresh. Only the
    /// controls that Refresh touches show the new values: the email, key, order date and module
    /// rows copy their text while the window is built and are never rebuilt.
    /// </summary>
    private LicenseInfo info = LicenseGate.GetLicenseInfo();
    /// <summary>
    /// These controls are created with the window so that both the layout code and Refresh or
    /// CheckKey can reach the same instances.
    /// </summary>
    private readonly TextBlock badge = new();
    private readonly TextBlock user = new();
    private readonly TextBlock expires = new();
    private readonly TextBlock status = new();
    private readonly TextBox key = new();
    private readonly Button activate = new();

    public ManageLicenseWindow()
    {
        Title = "Manage License · BrateRix " + typeof(ManageLicenseWindow).Assembly.GetName().Version?.ToString(3);
        Width = 1080; Height = 720; MinWidth = 900; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = Ground;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI");
        // Build has to run first because Refresh writes into the badge, user and expiry controls
        // that Build places in the tree.
        Content = Build();
        Refresh();
    }

    private UIElement Build()
    {
        var root = new DockPanel();
        // DockPanel lays out children in the order they are added, so the header and footer take
        // their docked edges first. The body, added last, fills the space that remains.
        root.Children.Add(Header());
        root.Children.Add(Footer());
        var body = new Grid { Margin = new Thickness(20, 18, 20, 18) };
        // The left column is a fixed 520 units and there is a 10-unit gap. The right column takes
        // all remaining width.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(520) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        body.ColumnDefinitions.Add(new ColumnDefinition());
        var left = BuildLeft();
        Grid.SetColumn(left, 0);
        body.Children.Add(left);
        var right = Right();
        Grid.SetColumn(right, 2);
        body.Children.Add(right);
        root.Children.Add(body);
        return root;
    }

    private UIElement Header()
    {
        var header=new DockPanel{Height=60};header.Background=Brushes.White;DockPanel.SetDock(header,Dock.Top);
        header.Children.Add(new Border{Height=1,Background=CardBorder,VerticalAlignment=VerticalAlignment.Bottom});
        var icon=new Border{Width=32,Height=32,Margin=new Thickness(20,0,14,0),CornerRadius=new CornerRadius(8),Background=Ink,Child=new TextBlock{Text="◆",Foreground=Color("#4DABF7"),FontSize=15,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center}};DockPanel.SetDock(icon,Dock.Left);header.Children.Add(icon);
        var text=new StackPanel{VerticalAlignment=VerticalAlignment.Center};text.Children.Add(new TextBlock{Text="Manage License",FontSize=16,FontWeight=FontWeights.Bold,Foreground=Ink});
        text.Children.Add(new TextBlock{Text="BrateRix · Account · v"+typeof(ManageLicenseWindow).Assembly.GetName().Version?.ToString(3),FontSize=11,Foreground=Muted});DockPanel.SetDock(text,Dock.Left);header.Children.Add(text);
        // Only the badge's spacing and font are set here. Its text and colours change with the
        // license state, so Refresh sets them.
        badge.Padding=new Thickness(10,4,10,4);badge.Margin=new Thickness(10,0,20,0);badge.FontSize=12;badge.FontWeight=FontWeights.SemiBold;DockPanel.SetDock(badge,Dock.Right);header.Children.Add(badge);return header;
    }

    private UIElement BuildLeft()
    {
        var panel=new StackPanel();panel.Children.Add(Account());panel.Children.Add(Activation());return panel;
    }
    private UIElement Account()
    {
        var card=Card("Account",out var panel);card.Margin=new Thickness(0,0,0,12);
        // Every row except the order date gets a Copy button. Email, keys and order date are read
        // from info once, at build time.
        panel.Children.Add(Row("User", user, true));panel.Children.Add(Row("Email", Value(info.Email), true));panel.Children.Add(Row("Product key", Value(info.ProductKey,true), true));panel.Children.Add(Row("License key", Value(Mask(info.LicenseKey),true),true));panel.Children.Add(Row("Order date", Value(info.OrderDate,true),false));panel.Children.Add(Row("Machine ID", Value(Environment.MachineName,true),true));
        panel.Children.Add(new TextBlock{Text="EXPIRES",FontSize=11,FontWeight=FontWeights.SemiBold,Foreground=Muted,Margin=new Thickness(0,10,0,5)});panel.Children.Add(expires);
        var update=new TextBlock{Margin=new Thickness(0,12,0,0),FontSize=12,Foreground=Muted,TextWrapping=TextWrapping.Wrap,Text="Version "+typeof(ManageLicenseWindow).Assembly.GetName().Version?.ToString(3)+" · checking for updates…"};panel.Children.Add(update);
        // The handler is async, so the window appears with the "checking" placeholder while
        // LatestAsync runs. Clearing Inlines removes that placeholder before the result text is
        // written.
        Loaded+=async(_,_)=>{var current=typeof(ManageLicenseWindow).Assembly.GetName().Version;var release=await UpdateCheck.LatestAsync();update.Inlines.Clear();
            // A null release means no result was obtained, and the line says the check is
            // unavailable.
            if(release==null){update.Text="Version "+current?.ToString(3)+" · update check unavailable";return;}
            // If the reported release is not newer than the running assembly's version, the line
            // shows "up to date" and stops.
            if(!UpdateCheck.IsNewer(release.Version,current)){update.Text="Version "+current?.ToString(3)+" · up to date";return;}
            update.Inlines.Add(new Run("Version "+release.Version+" is available. "){Foreground=Color("#1D5FD1"),FontWeight=FontWeights.SemiBold});
            // Only an absolute URL with the https scheme becomes a Download link. Any other value
            // leaves just the version notice.
            if(Uri.TryCreate(release.Url,UriKind.Absolute,out var uri)&&uri.Scheme==Uri.UriSchemeHttps)
            {var link=new Hyperlink(new Run("Download")){NavigateUri=uri};link.RequestNavigate+=(_,a)=>{try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(a.Uri.AbsoluteUri){UseShellExecute=true});}catch(Exception ex){ErrorLog.Write(ex,"Open update link");}};update.Inlines.Add(link);}
            // Release notes start on a new line and are added only when non-empty.
            if(release.Notes.Length>0)update.Inlines.Add(new Run("\n"+release.Notes));
        };
        return card;
    }
    private UIElement Activation()
    {
        var card=Card("Activate or change key",out var panel);
        panel.Children.Add(new TextBlock{Text="PRODUCT KEY (XXXXX-XXXXX-XXXXX-XXXXX)",FontSize=11,FontWeight=FontWeights.SemiBold,Foreground=Muted,Margin=new Thickness(0,0,0,5)});
        // Every edit re-runs CheckKey, so the border and the activate button always reflect the
        // current text.
        key.Height=34;key.Padding=new Thickness(9,0,9,0);key.FontFamily=new System.Windows.Media.FontFamily("Cascadia Mono, Consolas");key.VerticalContentAlignment=VerticalAlignment.Center;key.BorderBrush=Color("#D5D9E0");key.TextChanged+=(_,_)=>CheckKey();AutomationProperties.SetName(key,"Product key");panel.Children.Add(key);
        var grid=new Grid{Margin=new Thickness(0,12,0,10)};grid.ColumnDefinitions.Add(new ColumnDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(10)});grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Clicking only shows an informational message. Whether the button can be clicked at all
        // is decided by CheckKey.
        activate.Content="Activate online";activate.Background=Ink;activate.Foreground=Brushes.White;activate.BorderBrush=Ink;activate.Click+=(_,_)=>MessageBox.Show(this,"Online product-key activation is not available from the current license server. Use Sign in to verify your licensed account.","Activate online",MessageBoxButton.OK,MessageBoxImage.Information);
        grid.Children.Add(activate);var offline=Button("Offline activation…");offline.Click+=(_,_)=>MessageBox.Show(this,"Offline activation requires a request and response file issued by Fabrikam Tools.","Offline activation",MessageBoxButton.OK,MessageBoxImage.Information);Grid.SetColumn(offline,2);grid.Children.Add(offline);
        panel.Children.Add(grid);panel.Children.Add(new TextBlock{Text="Your current modules stay active until a new key is confirmed.",FontSize=12,Foreground=Muted});return card;
    }
    private UIElement Right()
    {
        var panel=new DockPanel();
        // The statistic tiles use fixed text and are docked to the bottom, so the module list
        // above them fills the rest of the column.
        var stats=new System.Windows.Controls.Primitives.UniformGrid{Columns=3,Margin=new Thickness(0,12,0,0)};stats.Children.Add(Stat("SEATS","1 / 1","this PC"));stats.Children.Add(Stat("LAST CHECK","Now","online validation"));stats.Children.Add(Stat("OFFLINE GRACE","—","server policy"));
        DockPanel.SetDock(stats,Dock.Bottom);panel.Children.Add(stats);
        var border=new Border{Background=Brushes.White,BorderBrush=CardBorder,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(12),ClipToBounds=true};
        var list=new StackPanel();list.Children.Add(new Border{Padding=new Thickness(14,11,14,10),BorderBrush=CardBorder,BorderThickness=new Thickness(0,0,0,1),Child=new TextBlock{Text="Modules",FontSize=13,FontWeight=FontWeights.SemiBold,Foreground=Ink}});
        // The first four modules always show "Enabled". Only the Account row depends on
        // info.IsOnline, and it is evaluated once when the window is built.
        list.Children.Add(Module("General tools","Grid, Level, Frame, Floor, Ground beam","Enabled"));list.Children.Add(Module("Structure tools","Model check, openings, PC layout","Enabled"));list.Children.Add(Module("Rebar & reinforcement","Column, Beam, Foundation, Area slab","Enabled"));list.Children.Add(Module("Documentation","Structural drawing setup","Enabled"));list.Children.Add(Module("Account","License validation",info.IsOnline?"Online":"Offline"));border.Child=list;panel.Children.Add(border);return panel;
    }
    private UIElement Footer()
    {
        var footer=new DockPanel{Height=60};footer.Background=Brushes.White;DockPanel.SetDock(footer,Dock.Bottom);footer.Children.Add(new Border{Height=1,Background=CardBorder,VerticalAlignment=VerticalAlignment.Top});
        // Right-docked children stack inward from the right edge in the order added: Close is
        // outermost, then Sign in, Update and Check Update. Refresh and Logout stack from the
        // left.
        var close=Button("Close");close.Margin=new Thickness(8,0,20,0);close.Click+=(_,_)=>Close();DockPanel.SetDock(close,Dock.Right);footer.Children.Add(close);
        // The native handle of this window is passed so the sign-in flow can attach to it. The
        // window is already shown when the button can be clicked, so the handle exists. Afterwards
        // the license is read again and the view repainted.
        var login=Button("Sign in");login.Margin=new Thickness(0,0,8,0);login.Click+=(_,_)=>{LicenseGate.Login(new RevitWindow(new WindowInteropHelper(this).Handle));info=LicenseGate.GetLicenseInfo();Refresh();};DockPanel.SetDock(login,Dock.Right);footer.Children.Add(login);
        var update=Button("Update");update.Margin=new Thickness(0,0,8,0);update.IsEnabled=false;update.ToolTip="Online updates will be available in a future release.";DockPanel.SetDock(update,Dock.Right);footer.Children.Add(update);
        var check=Button("Check Update");check.Margin=new Thickness(0,0,8,0);check.IsEnabled=false;check.ToolTip="Online updates will be available in a future release.";DockPanel.SetDock(check,Dock.Right);footer.Children.Add(check);
        var refresh=Button("Refresh");refresh.Margin=new Thickness(8,0,0,0);refresh.Click+=(_,_)=>{info=LicenseGate.GetLicenseInfo();Refresh();};DockPanel.SetDock(refresh,Dock.Left);footer.Children.Add(refresh);
        // Logging out happens only after the user confirms with Yes. The state is then re-read so
        // the badge switches to offline.
        var logout=Button("Logout");logout.Foreground=Color("#B42318");logout.BorderBrush=Color("#F1C4BF");logout.Margin=new Thickness(20,0,0,0);logout.Click+=(_,_)=>{if(MessageBox.Show(this,"Sign out from Fabrikam Tools on this computer?","Logout",MessageBoxButton.YesNo,MessageBoxImage.Warning)==MessageBoxResult.Yes){LicenseGate.Logout();info=LicenseGate.GetLicenseInfo();Refresh();}};DockPanel.SetDock(logout,Dock.Left);footer.Children.Add(logout);return footer;
    }
    private void Refresh()
    {
        // Online means IsOnline plus a Status containing "Yes" in any case. Offline grace means
        // not online and a remaining offline time greater than zero. A null or non-positive
        // remaining time counts as no grace.
        user.Text=info.User;var inServer=info.IsOnline&&info.Status.Contains("Yes",StringComparison.OrdinalIgnoreCase);var offlineRemaining=LicenseGate.OfflineTimeRemaining();var offline=!info.IsOnline&&offlineRemaining is {} remaining&&remaining>TimeSpan.Zero;
        // There are three states: online (green), offline within grace (amber) and sign-in
        // required (red). Days left are rounded up with a minimum of 1. For example, 2.1 days
        // shows 3 and 0.2 days shows 1. The null-forgiving operator holds because the grace branch
        // is reached only when a remaining value exists.
        badge.Text=!inServer?(!offline?"●  Offline · sign in required":$"●  Offline · working offline ({Math.Max(1,(int)Math.Ceiling(offlineRemaining!.Value.TotalDays))} day(s) left)"):"●  Online · license active";badge.Foreground=inServer?Color("#1B7A34"):offline?Color("#9A6700"):Color("#B42318");badge.Background=inServer?Color("#EBF7EE"):offline?Color("#FFF8E6"):Color("#FEE4E2");expires.Text=info.Expires;expires.FontFamily=new System.Windows.Media.FontFamily("Cascadia Mono, Consolas");expires.FontWeight=FontWeights.SemiBold;expires.Foreground=inServer?Color("#1B7A34"):Color("#B42318");
    }
    /// <summary>
    /// An empty box is treated as valid so it keeps the neutral border, but activate stays
    /// disabled. Otherwise the trimmed, upper-cased text must be four groups of five letters or
    /// digits. For example, "abcde-12345-fghij-67890" passes, while "ABCDE-12345" turns the border
    /// red.
    /// </summary>
    private void CheckKey(){bool valid=string.IsNullOrWhiteSpace(key.Text)||System.Text.RegularExpressions.Regex.IsMatch(key.Text.Trim().ToUpperInvariant(),@"^[A-Z0-9]{5}(-[A-Z0-9]{5}){3}$");key.BorderBrush=valid?Color("#D5D9E0"):Color("#D92D20");activate.IsEnabled=valid&&!string.IsNullOrWhiteSpace(key.Text);}
    /// <summary>
    /// The caller fills the returned content panel, which sits under the card's title inside the
    /// bordered card.
    /// </summary>
    private static Border Card(string name,out StackPanel content){content=new StackPanel();var panel=new StackPanel();panel.Children.Add(new TextBlock{Text=name,FontSize=14,FontWeight=FontWeights.SemiBold,Foreground=Ink,Margin=new Thickness(0,0,0,12)});panel.Children.Add(content);return new Border{Background=Brushes.White,BorderBrush=CardBorder,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(12),Padding=new Thickness(16),Child=panel};}
    /// <summary>
    /// The third, 60-unit column exists only when copy is true. Copy reads value.Text at click
    /// time, so the user row copies whatever Refresh last wrote.
    /// </summary>
    private static UIElement Row(string name,TextBlock value,bool copy=false){var grid=new Grid{Margin=new Thickness(0,0,0,9)};grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(110)});grid.ColumnDefinitions.Add(new ColumnDefinition());if(copy)grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(60)});grid.Children.Add(new TextBlock{Text=name,FontSize=12,Foreground=Muted,VerticalAlignment=VerticalAlignment.Center});Grid.SetColumn(value,1);value.VerticalAlignment=VerticalAlignment.Center;grid.Children.Add(value);if(copy){var b=new Button{Content="Copy",Height=28,Padding=new Thickness(8,0,8,0)};b.Click+=(_,_)=>Clipboard.SetText(value.Text);b.ToolTip="Copy "+name;AutomationProperties.SetName(b,"Copy "+name);Grid.SetColumn(b,2);grid.Children.Add(b);}return grid;}
    /// <summary>
    /// Long values are cut with an ellipsis rather than wrapped, which keeps each row one line
    /// high.
    /// </summary>
    private static TextBlock Value(string value,bool mono=false)=>new(){Text=value,Foreground=Ink,FontWeight=FontWeights.SemiBold,FontFamily=mono?new System.Windows.Media.FontFamily("Cascadia Mono, Consolas"):new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI"),TextTrimming=TextTrimming.CharacterEllipsis};
    private static Border Stat(string title,string value,string sub){var p=new StackPanel();p.Children.Add(new TextBlock{Text=title,FontSize=11,FontWeight=FontWeights.SemiBold,Foreground=Muted});p.Children.Add(new TextBlock{Text=value,FontSize=15,FontWeight=FontWeights.SemiBold,FontFamily=new System.Windows.Media.FontFamily("Cascadia Mono, Consolas"),Foreground=Ink});p.Children.Add(new TextBlock{Text=sub,FontSize=11,Foreground=Muted});return new Border{Background=Brushes.White,BorderBrush=CardBorder,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(10),Padding=new Thickness(12,10,12,10),Margin=new Thickness(0,0,5,0),Child=p};}
    /// <summary>
    /// A state of exactly "Offline" gets red colours. Any other text is shown in green.
    /// </summary>
    private static UIElement Module(string module,string tools,string state){var grid=new Grid{Height=42,Margin=new Thickness(14,0,14,0)};grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1.1,GridUnitType.Star)});grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1.6,GridUnitType.Star)});grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(100)});AddText(grid,module,0,Ink,FontWeights.SemiBold);AddText(grid,tools,1,Muted,FontWeights.Normal);var st=new Border{Background=Color(state=="Offline"?"#FEE4E2":"#EBF7EE"),CornerRadius=new CornerRadius(10),Padding=new Thickness(8,2,8,2),HorizontalAlignment=HorizontalAlignment.Right,Child=new TextBlock{Text=state,FontSize=11,FontWeight=FontWeights.SemiBold,Foreground=Color(state=="Offline"?"#B42318":"#1B7A34")}};Grid.SetColumn(st,2);grid.Children.Add(st);return grid;}
    private static void AddText(Grid grid,string text,int col,System.Windows.Media.Brush foreground,FontWeight weight){var t=new TextBlock{Text=text,FontSize=12,Foreground=foreground,FontWeight=weight,VerticalAlignment=VerticalAlignment.Center,TextTrimming=TextTrimming.CharacterEllipsis};Grid.SetColumn(t,col);grid.Children.Add(t);}
    private static Button Button(string text)=>new(){Content=text,Height=36,Padding=new Thickness(16,0,16,0),Background=Brushes.White,BorderBrush=Color("#D5D9E0"),FontWeight=FontWeights.SemiBold,Foreground=Ink};
    /// <summary>
    /// Converts a colour string such as "#F4F5F7" into a brush. A string the converter cannot parse
    /// throws.
    /// </summary>
    private static System.Windows.Media.Brush Color(string value)=>(System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(value)!;
    /// <summary>
    /// Masking keeps the last five characters of longer values. For example,
    /// "ABCDE-FGHIJ-KLMNO-PQRST" becomes "•••••-•••••-PQRST". Values of one to five characters
    /// become "•••••", and blank or "Not provided" values pass through unchanged. The shared
    /// brushes are static, so they exist before the constructor sets Background.
    /// </summary>
    private static string Mask(string value)=>!string.IsNullOrWhiteSpace(value)&&value!="Not provided"&&value.Length>5?"•••••-•••••-"+value[^Math.Min(5,value.Length)..]:(!string.IsNullOrWhiteSpace(value)&&value!="Not provided"?"•••••":value);static readonly System.Windows.Media.Brush Ground=Color("#F4F5F7"),CardBorder=Color("#E1E4EA"),Muted=Color("#5B6270"),Ink=Color("#171A21");
}
