/*
 * Shows a dialog for editing survey easting, northing, elevation, true north rotation and site
 * latitude/longitude, with an embedded WebView2 browser beside the fields for picking a location.
 * The constructor fills the fields from the Revit base points and project position, converting
 * angles from radians to degrees, and the map starts only after the form is shown. A script
 * injected into every page reports URL changes and coordinate-like text back to the form.
 * UpdateCoordinates passes these through TryExtractCoordinates to refill the latitude, longitude
 * and link boxes, and callers read the edited text through the public properties once the dialog
 * closes.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TalvoLix;

internal sealed class ProjectLocationMapForm : Form
{
    private readonly TextBox east;
    private readonly TextBox north;
    private readonly TextBox elevation;
    private readonly TextBox angle;
    private readonly TextBox mapsLink;
    private readonly TextBox latitude;
    private readonly TextBox longitude;
    private readonly TextBox titleDeed;
    private readonly CheckBox apply;
    private readonly WebView2 map = new() { Dock = DockStyle.Fill };

    /// <summary>
    /// These return the raw box text without parsing, so a caller must validate it: any of them may
    /// be empty or not a number.
    /// </summary>
    public string Easting => east.Text;
    public string Northing => north.Text;
    public string Elevation => elevation.Text;
    public string Rotation => angle.Text;
    public string MapsLink => mapsLink.Text;
    public string Latitude => latitude.Text;
    public string Longitude => longitude.Text;
    /// <summary>
    /// The box starts unchecked, so pressing Apply alone still reports false here unless the user
    /// ticks it.
    /// </summary>
    public bool ApplyChanges => apply.Checked;

    public ProjectLocationMapForm(
        ProjectLength units,
        Autodesk.Revit.DB.BasePoint projectBase,
        Autodesk.Revit.DB.BasePoint survey,
        Autodesk.Revit.DB.ProjectPosition projectPosition,
        double siteLatitude,
        double siteLongitude)
    {
        Text = "TalvoLix | Project Base / Survey Location";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new(1100, 680);
        Size = new(1240, 760);
        Font = ToolStyle.Font(10.5f);
        BackColor = Color.White;

        var root = new SplitContainer { Dock = DockStyle.Fill };
        Controls.Add(root);

        var left = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new(22) };
        root.Panel1.Controls.Add(left);
        root.Panel2.Controls.Add(map);

        // y is the running top offset of the left column; each block adds its height plus a gap,
        // and Field advances it by one 36-pixel row.
        int y = 16;
        left.Controls.Add(new Label
        {
            Text = "Project Base / Survey Location",
            Left = 0,
            Top = y,
            Width = 410,
            Height = 28,
            Font = new Font(ToolStyle.Font(14), FontStyle.Bold)
        });
        y += 34;
        left.Controls.Add(new Label
        {
            Text = $"Project Base Point  X {units.Format(projectBase.Position.X)}   Y {units.Format(projectBase.Position.Y)}   Z {units.Format(projectBase.Position.Z)}\nSurvey Point  X {units.Format(survey.Position.X)}   Y {units.Format(survey.Position.Y)}   Z {units.Format(survey.Position.Z)}",
            Left = 0,
            Top = y,
            Width = 420,
            Height = 56,
            ForeColor = Color.SteelBlue
        });
        y += 68;

        east = Field(left, "Survey Easting", units.Format(projectPosition.EastWest), ref y);
        north = Field(left, "Survey Northing", units.Format(projectPosition.NorthSouth), ref y);
        elevation = Field(left, "Survey Elevation", units.Format(projectPosition.Elevation), ref y);
        // Angle is in radians, so π/2 is shown as "90". Invariant culture keeps a dot as the
        // decimal point, which matches how TryNumber reads values back.
        angle = Field(left, "True North rotation (degrees)", (projectPosition.Angle * 180.0 / Math.PI).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture), ref y);
        mapsLink = Field(left, "Google Maps link", "", ref y);
        // The site latitude and longitude are taken as radians and shown in degrees with up to six
        // decimals.
        latitude = Field(left, "Latitude (degrees)", (siteLatitude * 180.0 / Math.PI).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture), ref y);
        longitude = Field(left, "Longitude (degrees)", (siteLongitude * 180.0 / Math.PI).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture), ref y);
        titleDeed = Field(left, "Title deed number", "", ref y);

        var findGoogle = new Button { Text = "Google Maps", Left = 0, Top = y, Width = 197, Height = 32 };
        findGoogle.Click += (_, _) => NavigateGoogle();
        var findLand = new Button { Text = "LandMaps Department of Lands", Left = 207, Top = y, Width = 220, Height = 32 };
        findLand.Click += (_, _) => NavigateLandMaps();
        left.Controls.Add(findGoogle);
        left.Controls.Add(findLand);
        y += 44;

        left.Controls.Add(new Label
        {
            Text = "Click a location in Google Maps. When its URL updates, Latitude/Longitude fill automatically. For LandMaps, search the title deed then use its shared Google Maps link or coordinates.",
            Left = 0,
            Top = y,
            Width = 420,
            Height = 46,
            ForeColor = Color.DimGray
        });
        y += 54;
        apply = new CheckBox
        {
            Text = "Apply Shared Coordinates and Site Location",
            Left = 0,
            Top = y,
            Width = 420,
            Checked = false
        };
        left.Controls.Add(apply);
        y += 40;

        var ok = new Button { Text = "Apply", Left = 260, Top = y, Width = 80, Height = 32, DialogResult = DialogResult.OK, BackColor = ToolStyle.Orange };
        var cancel = new Button { Text = "Cancel", Left = 350, Top = y, Width = 80, Height = 32, DialogResult = DialogResult.Cancel };
        left.Controls.Add(ok);
        left.Controls.Add(cancel);
        AcceptButton = ok;
        CancelButton = cancel;

        // Waiting for Shown gives root its real width before the splitter is sized and before
        // WebView2 starts.
        Shown += async (_, _) =>
        {
            // Math.Clamp throws when its minimum exceeds its maximum, so requiring a width over
            // 460 keeps maxMapStart above 140 for ordinary splitter widths. For example, a width
            // of 1200 with a 4-pixel splitter gives a maximum of 896, and 42% gives 504, so the
            // fields get 504 pixels and the map keeps at least 300.
            if (root.Width > 460)
            {
                int maxMapStart = root.Width - root.SplitterWidth - 300;
                root.SplitterDistance = Math.Clamp((int)(root.Width * 0.42), 140, maxMapStart);
            }
            await InitializeMapAsync();
        };
    }

    /// <summary>
    /// Each call adds a right-aligned label and a text box on one row, with the label dropped 4
    /// pixels to line up with the box text, and then moves y down a row.
    /// </summary>
    private static TextBox Field(Control parent, string label, string value, ref int y)
    {
        parent.Controls.Add(new Label
        {
            Text = label,
            Left = 0,
            Top = y + 4,
            Width = 172,
            Height = 25,
            TextAlign = ContentAlignment.MiddleRight,
            ForeColor = Color.SteelBlue
        });
        var box = new TextBox { Text = value, Left = 182, Top = y, Width = 245 };
        parent.Controls.Add(box);
        y += 36;
        return box;
    }

    private async Task InitializeMapAsync()
    {
        try
        {
            // A fixed user-data folder under local app data lets the browser keep cookies and
            // cache between openings, and the folder must exist before CreateAsync.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalvoLix", "WebView2", "ProjectLocation");
            Directory.CreateDirectory(folder);
            var env = await CoreWebView2Environment.CreateAsync(null, folder);
            // CoreWebView2 stays null until this finishes, so the navigate methods do nothing if a
            // button is clicked before this point.
            await map.EnsureCoreWebView2Async(env);
            map.CoreWebView2.WebMessageReceived += (_, e) => UpdateCoordinates(e.TryGetWebMessageAsString());
            // Only new documents are parsed here. In-page URL changes pass null, which
            // UpdateCoordinates ignores, and are picked up by the script's href polling instead.
            map.CoreWebView2.SourceChanged += (_, e) => UpdateCoordinates(e.IsNewDocument ? map.Source?.ToString() : null);
            // Every 300 ms, and 700 ms after any click caught in the capture phase, the script
            // posts the URL when it has changed. It also scans the page text for a decimal pair
            // whose first integer part is 5–22 and second is 97–106, each with at least five
            // decimals, and posts each new pair once as "coordinates:lat,lon".
            await map.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("""
                (() => {
                    let last = ''; let lastCoordinates = '';
                    const report = () => {
                        const href = location.href;
                        if (href !== last) { last = href; window.chrome?.webview?.postMessage(href); }
                        const text = document.body?.innerText || '';
                        const match = text.match(/(?:^|[^0-9])((?:[5-9]|1[0-9]|2[0-2])\.[0-9]{5,})\s*,\s*((?:9[7-9]|10[0-6])\.[0-9]{5,})/);
                        if (match) {
                            const coordinates = match[1] + ',' + match[2];
                            if (coordinates !== lastCoordinates) { lastCoordinates = coordinates; window.chrome?.webview?.postMessage('coordinates:' + coordinates); }
                        }
                    };
                    setInterval(report, 300); document.addEventListener('click', () => setTimeout(report, 700), true);
                })();
                """);
            // Navigation comes after the script is registered, so the first page already carries
            // it.
            NavigateGoogle();
        }
        catch (Exception ex)
        {
            // On failure only the map pane is hidden, and the fields stay usable.
            map.Visible = false;
            MessageBox.Show(this, "Embedded map could not start: " + ex.Message, "Project Base / Survey Location");
        }
    }

    private void NavigateGoogle()
    {
        if (map.CoreWebView2 is null) return;
        // If either box fails TryNumber, both fall back to fixed coordinates. The ",15z" suffix in
        // the URL sets the zoom level.
        if (!TryNumber(latitude.Text, out double lat) || !TryNumber(longitude.Text, out double lon)) { lat = 13.7563; lon = 100.5018; }
        map.Source = new Uri($"https://www.google.com/maps/@{lat.ToString(System.Globalization.CultureInfo.InvariantCulture)},{lon.ToString(System.Globalization.CultureInfo.InvariantCulture)},15z");
    }

    private void NavigateLandMaps()
    {
        // This has the same null guard as NavigateGoogle, so it does nothing before the browser
        // has started.
        if (map.CoreWebView2 is not null) map.Source = new Uri("https://landsmaps.dol.go.th/");
    }

    private void UpdateCoordinates(string? source)
    {
        if (source is null) return;
        // "coordinates:" is 12 characters long, so source[12..] leaves just "lat,lon".
        bool isPair = source.StartsWith("coordinates:", StringComparison.OrdinalIgnoreCase);
        if (isPair)
            source = source[12..];

        // A bare pair gets an "@" in front so it matches the first pattern:
        // "coordinates:13.75,100.5" becomes "@13.75,100.5", which gives 13.75 and 100.5.
        if (!TryExtractCoordinates(isPair ? "@" + source : source, out double lat, out double lon)) return;
        latitude.Text = lat.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
        longitude.Text = lon.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
        // For a pair found in page text, the link box receives "lat,lon" rather than a URL.
        mapsLink.Text = source;
    }

    /// <summary>
    /// Extracts Google Maps latitude/longitude pairs from URLs.
    /// </summary>
    public static bool TryExtractCoordinates(string value, out double latitude, out double longitude)
    {
        // The out values must be set on every path, so they read zero when this returns false.
        latitude = longitude = 0.0;
        // The three alternatives match "@lat,lon" in map URLs, "q=" or "query=" parameters, and
        // "!3dlat!4dlon" place data. The first match found scanning left to right wins.
        var match = System.Text.RegularExpressions.Regex.Match(
            value,
            @"@\s*(-?\d+(?:\.\d+)?)\s*,\s*(-?\d+(?:\.\d+)?)|(?:q|query)=\s*(-?\d+(?:\.\d+)?)\s*,\s*(-?\d+(?:\.\d+)?)|!3d\s*(-?\d+(?:\.\d+)?)!4d\s*(-?\d+(?:\.\d+)?)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!match.Success) return false;

        // Only the two groups of the alternative that matched succeed, so skipping group 0 and
        // filtering leaves latitude then longitude. For example, "!3d13.7!4d100.5" fills groups 5
        // and 6 and gives [13.7, 100.5]. Parse cannot fail, because the groups hold only a sign,
        // digits and a dot.
        var numbers = match.Groups.Cast<System.Text.RegularExpressions.Group>()
            .Skip(1)
            .Where(x => x.Success)
            .Select(x => double.Parse(x.Value, System.Globalization.CultureInfo.InvariantCulture))
            .ToArray();

        // Do not accept an obviously invalid latitude/longitude pair.
        if (numbers.Length != 2 || numbers[0] is < -90 or > 90 || numbers[1] is < -180 or > 180)
            return false;

        latitude = numbers[0];
        longitude = numbers[1];
        return true;
    }

    /// <summary>
    /// NumberStyles.Float accepts a sign, an exponent and surrounding whitespace, but not thousands
    /// separators. NaN and infinity are rejected so that they never reach the map URL.
    /// </summary>
    private static bool TryNumber(string value, out double number) =>
        double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number) && !double.IsNaN(number) && !double.IsInfinity(number);
}
