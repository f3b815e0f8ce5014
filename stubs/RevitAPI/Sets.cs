// Stand-in for Revit's API: the element and category sets handed to commands.
namespace Autodesk.Revit.DB;

public class ElementSet : List<Element> { }

public class CategorySet : List<Category> { }
