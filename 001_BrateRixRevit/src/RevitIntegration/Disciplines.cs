using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace BrateRix.Revit.RevitIntegration
{
    /// <summary>The model categories behind the discipline boxes of the BOQ Material Manager.</summary>
    public static class Disciplines
    {
        public static readonly BuiltInCategory[] Structure =
        {
            BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_Floors,
        };

        public static readonly BuiltInCategory[] Architecture =
        {
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Ceilings,
        };

        public static readonly BuiltInCategory[] Mep =
        {
            BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_CableTray, BuiltInCategory.OST_Conduit,
        };

        /// <summary>The categories of the chosen disciplines, each once; empty when none is chosen.</summary>
        public static ICollection<BuiltInCategory> Select(bool structure, bool architecture, bool mep)
        {
            var cats = new HashSet<BuiltInCategory>();
            if (structure) cats.UnionWith(Structure);
            if (architecture) cats.UnionWith(Architecture);
            if (mep) cats.UnionWith(Mep);
            return cats;
        }
    }
}
