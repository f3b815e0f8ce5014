using System.Collections.Generic;
using Autodesk.Revit.DB;
using BrateRix.Revit.Core;

namespace BrateRix.Revit.RevitIntegration
{
    /// <summary>Reads the BOQ data of the model into <see cref="ElementSample"/>s (no Revit types leave here).</summary>
    public static class ModelScanner
    {
        /// <summary>One sample per element (not type) with a non-empty <c>BOQ_ItemCode</c>; quantities in SI units.</summary>
        public static List<ElementSample> CollectBoqSamples(Document doc)
        {
            var samples = new List<ElementSample>();
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                string code = Text(BoqParameters.Find(e, doc, "BOQ_ItemCode"));
                if (string.IsNullOrEmpty(code)) continue;
                samples.Add(new ElementSample
                {
                    Code = code,
                    WorkScope = Text(BoqParameters.Find(e, doc, "BOQ_WorkScope")),
                    Name = ElementNames.FamilyTypeLabel(e, doc),
                    AreaSqm = Quantity(e, "Area", ReportBuilder.SqftToSqm),
                    LengthM = Quantity(e, "Length", ReportBuilder.FtToM),
                    VolumeCum = Quantity(e, "Volume", ReportBuilder.CuftToCum),
                });
            }
            return samples;
        }

        private static string Text(Parameter p)
        {
            return p != null && p.HasValue && p.StorageType == StorageType.String ? p.AsString() : null;
        }

        /// <summary>The element's own quantity parameter (internal units) times <paramref name="toSi"/>; null when it has none.
        /// Only the instance is read: a type's "Length" is a size of the family, not this element's quantity.</summary>
        private static double? Quantity(Element e, string name, double toSi)
        {
            Parameter p = e.LookupParameter(name);
            if (p == null || !p.HasValue || p.StorageType != StorageType.Double) return null;
            return p.AsDouble() * toSi;
        }
    }
}
