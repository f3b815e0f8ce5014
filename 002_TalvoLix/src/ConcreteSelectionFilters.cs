using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Exceptions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media.Effects;


namespace TalvoLix
{
    internal sealed class ConcreteBeamFilter : ISelectionFilter
    {
        /// <summary>
        /// Allows only structural framing instances that are valid rebar hosts.
        /// </summary>
        public bool AllowElement(Element element)
        {
            if (element is FamilyInstance fi)
            {
                // Comparing the category id with the built-in enum value keeps the check
                // independent of the category's display name; a null category yields null, which
                // never matches, so the element is rejected.
                if (fi.Category?.Id.Value == (long)BuiltInCategory.OST_StructuralFraming)
                {
                    // Being in the framing category is not enough: only instances the API accepts
                    // as rebar hosts may be picked, so later rebar creation does not fail on them.
                    return RebarHostData.IsValidHost(fi);
                }
            }

            return false;
        }

        /// <summary>
        /// Picking references such as faces or edges is always refused, so only whole elements can
        /// be selected.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ point)
        {
            return false;
        }
    }


    internal sealed class ConcreteColumnFilter : ISelectionFilter
    {
        /// <summary>
        /// Allows only structural column instances that are valid rebar hosts.
        /// </summary>
        public bool AllowElement(Element e)
        {
            if (e is FamilyInstance fi)
            {
                if (fi.Category?.Id.Value == (long)BuiltInCategory.OST_StructuralColumns)
                {
                    // Columns outside the rebar-host set are rejected here just as beams are in
                    // the framing filter.
                    return RebarHostData.IsValidHost(fi);
                }
            }

            return false;
        }

        public bool AllowReference(Reference reference, XYZ point)
        {
            return false;
        }
    }

    /// <summary>
    /// A collection of data for collecting base information for generating rebar in 
    /// a column, including: host, key, curves, normal, style, type, hooks, set length,
    /// spacing, start orientation and whether a set keeps its first bar
    /// </summary>
    internal sealed record ColumnBarPlan(
        FamilyInstance Host, string Key, IList<Curve> Curves, XYZ Normal,
        RebarStyle Style, RebarBarType Type, RebarHookType StartHook, RebarHookType EndHook,
        double SetLength, double Spacing,
        RebarTerminationOrientation StartOrientation = RebarTerminationOrientation.Automatic, bool IncludeFirst = true);
}
