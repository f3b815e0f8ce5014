// Stand-in for Revit's API: levels and grids.
namespace Autodesk.Revit.DB;

public partial class Level : Element
{
    public double Elevation { get; set; }
    /// <summary>The elevation above the project origin; the stand-in keeps no base-point offset.</summary>
    public double ProjectElevation => Elevation;
    public override string Name { get => base.Name; set => base.Name = Naming.Unique(this, value); }
    public static Level Create(Document document, double elevation)
    {
        var level = document.Add(new Level { Elevation = elevation, Category = Category.Get(-3900, "Levels") });
        level.TypeId = document.DefaultType<LevelType>();
        level.Define(BuiltInParameter.LEVEL_IS_BUILDING_STORY, StorageType.Integer, 1);
        level.Define(BuiltInParameter.LEVEL_IS_STRUCTURAL, StorageType.Integer, 0);
        level.Name = Naming.Next(document, "Level ", e => e is Level ? e.Name : null);
        return level;
    }
}

public class LevelType : ElementType { }

/// <summary>
/// Revit also has ViewSpecific, which this stub lacks.
/// </summary>
public enum DatumExtentType { Model }

public partial class Grid : Element
{
    public Curve Curve { get; internal set; } = null!;
    public override string Name { get => base.Name; set => base.Name = Naming.Unique(this, value); }
    public static Grid Create(Document document, Line line)
    {
        var grid = document.Add(new Grid { Curve = line, Category = Category.Get(BuiltInCategory.OST_Grids) });
        grid.TypeId = document.DefaultType(BuiltInCategory.OST_Grids);
        grid.Name = Naming.Next(document, "", e => e is Grid ? e.Name : null);
        return grid;
    }
    /// <summary>
    /// The mode and view are ignored and any curve is accepted, whereas Revit requires the curve to
    /// lie along the grid's line.
    /// </summary>
    public void SetCurveInView(DatumExtentType extentMode, View view, Curve curve) => Curve = curve;
}

/// <summary>Levels, grids and views need names unique among their kind, as in a project.</summary>
internal static class Naming
{
    public static string Unique(Element e, string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new Exceptions.ArgumentException("The name cannot be empty.");
        var kind = e is View ? typeof(View) : e.GetType();
        if (e.Document.All.Any(o => o != e && kind.IsInstanceOfType(o) && o.Name == name))
            throw new Exceptions.ArgumentException($"The name \"{name}\" is already in use.");
        return name;
    }
    /// <summary>The first free name of the prefix followed by a number.</summary>
    public static string Next(Document doc, string prefix, Func<Element, string?> name)
    {
        for (int i = 1; ; i++)
            if (!doc.All.Any(o => name(o) == prefix + i)) return prefix + i;
    }
}
