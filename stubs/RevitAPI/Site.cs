// Stand-in for Revit's API: base points, the shared-coordinate position and the site location.
namespace Autodesk.Revit.DB;

public class BasePoint : Element
{
    internal bool IsShared;
    /// <summary>The project base point stays at the internal origin; the survey point sits at the shared origin.</summary>
    public XYZ Position => IsShared ? Document.All.OfType<ProjectLocation>().First().SharedOriginInternal : XYZ.Zero;
    public static BasePoint GetProjectBasePoint(Document document) => document.All.OfType<BasePoint>().First(p => !p.IsShared);
    public static BasePoint GetSurveyPoint(Document document) => document.All.OfType<BasePoint>().First(p => p.IsShared);
}

public class ProjectPosition
{
    public ProjectPosition(double eastWest, double northSouth, double elevation, double angle)
    {
        EastWest = eastWest; NorthSouth = northSouth; Elevation = elevation; Angle = angle;
    }
    public double EastWest { get; }
    public double NorthSouth { get; }
    public double Elevation { get; }
    public double Angle { get; }
}

/// <summary>Shared coordinates: a point at the internal origin has this position; angles are in radians.</summary>
public class ProjectLocation : Element
{
    private ProjectPosition position = new(0, 0, 0, 0);
    public ProjectPosition GetProjectPosition(XYZ point) => Shift(position, point);
    public void SetProjectPosition(XYZ point, ProjectPosition newPosition)
    {
        // Store the position of the internal origin, given the position at the point.
        var atPoint = Shift(new ProjectPosition(0, 0, 0, newPosition.Angle), point);
        position = new(newPosition.EastWest - atPoint.EastWest, newPosition.NorthSouth - atPoint.NorthSouth, newPosition.Elevation - atPoint.Elevation, newPosition.Angle);
    }
    private static ProjectPosition Shift(ProjectPosition origin, XYZ p)
    {
        double c = Math.Cos(origin.Angle), s = Math.Sin(origin.Angle);
        return new(origin.EastWest + p.X * c - p.Y * s, origin.NorthSouth + p.X * s + p.Y * c, origin.Elevation + p.Z, origin.Angle);
    }
    /// <summary>Where the shared origin lies in internal coordinates.</summary>
    internal XYZ SharedOriginInternal
    {
        get
        {
            double c = Math.Cos(position.Angle), s = Math.Sin(position.Angle), x = -position.EastWest, y = -position.NorthSouth;
            return new XYZ(x * c + y * s, -x * s + y * c, -position.Elevation);
        }
    }
}

public class SiteLocation : Element
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
}

public partial class Document
{
    public ProjectLocation ActiveProjectLocation => All.OfType<ProjectLocation>().First();
    public SiteLocation SiteLocation => All.OfType<SiteLocation>().First();
}
