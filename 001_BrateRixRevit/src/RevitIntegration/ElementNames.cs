using Autodesk.Revit.DB;

namespace BrateRix.Revit.RevitIntegration
{
    public static class ElementNames
    {
        /// <summary>"Family: Type" of the element's type. A system type (wall, floor) has no loadable
        /// family, so its category stands in for the family; an element without a type gives its own name.</summary>
        public static string FamilyTypeLabel(Element element, Document doc)
        {
            ElementType type = doc.GetElement(element.GetTypeId()) as ElementType;
            if (type == null) return element.Name;
            string family = type is FamilySymbol symbol ? symbol.FamilyName : type.Category?.Name;
            return string.IsNullOrEmpty(family) ? type.Name : family + ": " + type.Name;
        }
    }
}
