// Stand-in for Revit's API: the section sizes of MEP runs (the stand-in's runs are square, of their size).
namespace Autodesk.Revit.DB;

public partial class MEPCurve
{
    public double Diameter => Size;
    public double Width => Size;
    public double Height => Size;
}
