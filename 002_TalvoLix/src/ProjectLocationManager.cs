/*
 * Rewrites the shared survey coordinates and the geographic site location of the active project
 * location without moving model geometry. It loads the position of the internal origin, the base
 * and survey points and the site latitude and longitude into a map form. It then parses the edited
 * values, shows a confirmation preview, and in one transaction writes a new ProjectPosition at the
 * origin together with the site latitude and longitude. Input problems raised as ArgumentException
 * are shown to the user and end the run as Cancelled; any other exception is logged and reported
 * as Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;

namespace TalvoLix;

[Transaction(TransactionMode.Manual)]
public sealed class ProjectLocationManager : IExternalCommand {
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) {
        var doc = Creation.Project(data); if (doc is null) return Result.Cancelled;
        try {
            var units = new ProjectLength(doc.GetUnits());
            var basePoint = BasePoint.GetProjectBasePoint(doc);
            var surveyPoint = BasePoint.GetSurveyPoint(doc);
            // This is the position of the internal origin (XYZ.Zero), the same point used when the
            // new position is written, so the edit replaces the shared coordinates of that point.
            var current = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
            var site = doc.SiteLocation;
            using var form = new ProjectLocationMapForm(units, basePoint, surveyPoint, current,
                site.Latitude, site.Longitude);
            if (form.ShowDialog(new RevitWindow(data.Application.MainWindowHandle))
                != DialogResult.OK) return Result.Cancelled;
            // The dialog can close with OK without requesting changes; that counts as success and
            // nothing is written.
            if (!form.ApplyChanges) return Result.Succeeded;
            var easting = units.Parse(form.Easting, "Survey Easting");
            var northing = units.Parse(form.Northing, "Survey Northing");
            var elevation = units.Parse(form.Elevation, "Survey Elevation");
            // Invariant culture means the decimal separator is always a dot. Because NaN and
            // infinity symbols parse successfully, they are rejected explicitly.
            if (!double.TryParse(form.Rotation, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var rotationDegrees) || double.IsNaN(rotationDegrees) || double.IsInfinity(rotationDegrees))
                throw new ArgumentException("True North rotation: enter a valid degree value.");
            var (latitude, longitude) = ParseGeographicLocation(form.MapsLink, form.Latitude, form.Longitude);
            // ProjectPosition takes its angle in radians, so for example 90° becomes about 1.5708.
            var angle = rotationDegrees * Math.PI / 180.0;
            var confirm = new TaskDialog("TalvoLix | Project Location Preview") {
                MainInstruction = "Update shared survey coordinates",
                MainContent = $"Easting: {units.Format(easting)}\nNorthing: {units.Format(northing)}\nElevation: {units.Format(elevation)}\nTrue North: {rotationDegrees:0.######}°\nLatitude: {latitude:0.######}°\nLongitude: {longitude:0.######}°\n\nModel elements will not be moved.",
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No
            };
            if (confirm.Show() != TaskDialogResult.Yes) return Result.Cancelled;
            using var transaction = new Transaction(doc, "TalvoLix - Project Location");
            transaction.Start();
            doc.ActiveProjectLocation.SetProjectPosition(XYZ.Zero,
                new ProjectPosition(easting, northing, elevation, angle));
            // SiteLocation stores radians, so the degree values are converted before they are
            // assigned.
            doc.SiteLocation.Latitude = latitude * Math.PI / 180.0;
            doc.SiteLocation.Longitude = longitude * Math.PI / 180.0;
            transaction.Commit();
            TaskDialog.Show("Project Base / Survey Location",
                "Shared Coordinates and Site Location were updated. Model geometry was not moved.");
            return Result.Succeeded;
        } catch (ArgumentException ex) {
            TaskDialog.Show("Project Base / Survey Location", ex.Message);
            return Result.Cancelled;
        } catch (Exception ex) { message = ErrorLog.Write(ex, "ProjectLocationManager"); return Result.Failed; }
    }

    /// <summary>
    /// A non-blank link takes priority and the latitude and longitude fields are ignored; if the
    /// link matches neither pattern an error is thrown instead of falling back to the fields.
    /// </summary>
    static (double, double) ParseGeographicLocation(string mapsLink, string latitudeText, string longitudeText) {
        if (!string.IsNullOrWhiteSpace(mapsLink)) {
            // The pattern has three alternatives, each with two capture groups: "@lat,lng", "q="
            // or "query=" followed by "lat,lng", and "!3dlat!4dlng". Numbers must be plain
            // decimals with an optional minus sign and no exponent or plus sign. The first match
            // anywhere in the text wins, so for example ".../@13.75,100.5,15z" gives 13.75 and
            // 100.5.
            var match = Regex.Match(mapsLink,
                @"@\s*(-?\d+(?:\.\d+)?)\s*,\s*(-?\d+(?:\.\d+)?)|(?:q|query)=\s*(-?\d+(?:\.\d+)?)\s*,\s*(-?\d+(?:\.\d+)?)|!3d\s*(-?\d+(?:\.\d+)?)!4d\s*(-?\d+(?:\.\d+)?)",
                RegexOptions.IgnoreCase);
            if (match.Success) {
                // Group 0 is the whole match and is skipped. Only the two groups of the
                // alternative that matched succeed, which yields the latitude and longitude pair.
                var coordinates = match.Groups.Cast<Group>()
                    .Skip(1)
                    .Where(g => g.Success)
                    .Select(g => double.Parse(g.Value, CultureInfo.InvariantCulture))
                    .ToArray();
                if (coordinates.Length == 2) return ValidateGeographic(coordinates[0], coordinates[1]);
            }

            // This fallback handles a bare coordinate pair; it is anchored, so the whole text must
            // be just "lat, lng" with optional spaces.
            var pair = Regex.Match(mapsLink,
                @"^\s*(-?\d+(?:\.\d+)?)\s*,\s*(-?\d+(?:\.\d+)?)\s*$");
            if (pair.Success)
                return ValidateGeographic(
                    double.Parse(pair.Groups[1].Value, CultureInfo.InvariantCulture),
                    double.Parse(pair.Groups[2].Value, CultureInfo.InvariantCulture));
            throw new ArgumentException("Google Maps link: paste a link containing @latitude,longitude, a q=latitude,longitude link, or latitude, longitude.");
        }
        return ValidateGeographic(ParseNumber(latitudeText, "Latitude"), ParseNumber(longitudeText, "Longitude"));
    }

    static double ParseNumber(string value, string field) {
        // Invariant culture without the thousands flag means "13,75" is rejected rather than read
        // as 13.75 or 1375.
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || double.IsNaN(number) || double.IsInfinity(number))
            throw new ArgumentException(field + ": enter a valid decimal degree value.");
        return number;
    }

    static (double, double) ValidateGeographic(double latitude, double longitude) {
        // The bounds are inclusive, so exactly 90, -90, 180 or -180 pass.
        if (latitude < -90 || latitude > 90 || longitude < -180 || longitude > 180)
            throw new ArgumentException("Latitude must be between -90 and 90, and Longitude between -180 and 180.");
        return (latitude, longitude);
    }
}
