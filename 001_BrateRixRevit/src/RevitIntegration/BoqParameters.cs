using Autodesk.Revit.DB;

namespace BrateRix.Revit.RevitIntegration
{
    /// <summary>Finds a BOQ parameter (shared / project parameter) by name on an element or, failing that, on its type.</summary>
    public static class BoqParameters
    {
        /// <summary>The named parameter of the element, else of its type; null when neither has it.</summary>
        public static Parameter Find(Element element, Document doc, string name)
        {
            return element.LookupParameter(name) ?? TypeOf(element, doc)?.LookupParameter(name);
        }

        /// <summary>Like <see cref="Find"/>, but read-only parameters are passed over.</summary>
        public static Parameter FindWritable(Element element, Document doc, string name)
        {
            Parameter p = element.LookupParameter(name);
            if (p != null && !p.IsReadOnly) return p;
            p = TypeOf(element, doc)?.LookupParameter(name);
            return p != null && !p.IsReadOnly ? p : null;
        }

        private static Element TypeOf(Element element, Document doc)
        {
            ElementId typeId = element.GetTypeId();
            return typeId == null || typeId == ElementId.InvalidElementId ? null : doc.GetElement(typeId);
        }
    }
}
