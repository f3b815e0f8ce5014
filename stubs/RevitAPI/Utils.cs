// Stand-in for Revit's API: geometry joins and element moves and rotations.
namespace Autodesk.Revit.DB;

public partial class Document
{
    /// <summary>Joined pairs, the cutting element first.</summary>
    internal readonly List<(ElementId Cutting, ElementId Cut)> joins = new();
    private void Unjoin(ICollection<ElementId> ids) => joins.RemoveAll(j => ids.Contains(j.Cutting) || ids.Contains(j.Cut));
    internal int JoinIndex(Element a, Element b) => joins.FindIndex(j => (j.Cutting == a.Id && j.Cut == b.Id) || (j.Cutting == b.Id && j.Cut == a.Id));
}

public static class JoinGeometryUtils
{
    public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement) => document.JoinIndex(firstElement, secondElement) >= 0;

    /// <summary>The first element cuts the second. Elements that do not touch, or are already joined, cannot be joined.</summary>
    public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
    {
        if (firstElement.Id == secondElement.Id || AreElementsJoined(document, firstElement, secondElement))
            throw new Exceptions.ArgumentException("The elements are already joined or are the same element.");
        BoundingBoxXYZ? a = firstElement.get_BoundingBox(null), b = secondElement.get_BoundingBox(null);
        const double tol = 1e-6;
        if (a == null || b == null || a.Min.X > b.Max.X + tol || b.Min.X > a.Max.X + tol || a.Min.Y > b.Max.Y + tol || b.Min.Y > a.Max.Y + tol || a.Min.Z > b.Max.Z + tol || b.Min.Z > a.Max.Z + tol)
            throw new Exceptions.ArgumentException("The elements cannot be joined: they do not touch.");
        document.joins.Add((firstElement.Id, secondElement.Id));
    }

    public static bool IsCuttingElementInJoin(Document document, Element firstElement, Element secondElement)
    {
        int i = document.JoinIndex(firstElement, secondElement);
        if (i < 0) throw new Exceptions.ArgumentException("The elements are not joined.");
        return document.joins[i].Cutting == firstElement.Id;
    }

    public static void SwitchJoinOrder(Document document, Element firstElement, Element secondElement)
    {
        int i = document.JoinIndex(firstElement, secondElement);
        if (i < 0) throw new Exceptions.ArgumentException("The elements are not joined.");
        document.joins[i] = (document.joins[i].Cut, document.joins[i].Cutting);
    }
}

public static class ElementTransformUtils
{
    public static void MoveElement(Document document, ElementId elementToMove, XYZ translation) =>
        Transform(document, elementToMove, p => p + translation, 0);

    public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
    {
        XYZ o = axis.Origin;
        // The turn is always about a vertical line through the axis origin, and the axis direction
        // is ignored, whereas Revit turns about the line as given.
        XYZ Turn(XYZ p)
        {
            double x = p.X - o.X, y = p.Y - o.Y;
            return new XYZ(o.X + x * Math.Cos(angle) - y * Math.Sin(angle), o.Y + x * Math.Sin(angle) + y * Math.Cos(angle), p.Z);
        }
        Transform(document, elementToRotate, Turn, angle);
    }

    /// <summary>Moves or turns (about a vertical axis) whatever places the element.</summary>
    private static void Transform(Document document, ElementId id, Func<XYZ, XYZ> map, double angle)
    {
        var e = document.GetElement(id) ?? throw new Exceptions.ArgumentException("The element does not exist.");
        switch (e)
        {
            case Grid g: g.Curve = g.Curve.Transformed(map); break;
            case Level l: l.Elevation = map(new XYZ(0, 0, l.Elevation)).Z; break;
            case Floor f: f.Boundary = f.Boundary.Select(loop => loop.Select(map).ToList()).ToList(); break;
        }
        switch (e.Location)
        {
            case LocationPoint lp:
                e.Location = new LocationPoint(map(lp.Point), lp.Rotation + angle);
                // A column keeps its levels and takes a vertical move into its offsets.
                double dz = map(lp.Point).Z - lp.Point.Z;
                foreach (var p in new[] { BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM })
                    if (e.Get(p) is double offset) e.SetValue(p, offset + dz);
                break;
            case LocationCurve lc: e.Location = new LocationCurve(lc.Curve.Transformed(map)); break;
        }
    }
}
