/*
 * Carries the column rebar choices out of the dialog. BarTypeItem wraps one bar type with its
 * nominal diameter and derives cross-section area and mass per metre. ColumnRebarSettings is a
 * plain snapshot of the dialog's values that is handed to the apply step.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using TalvoLix;
namespace BrateRix.RebarStudio.UI.ColumnRebar
{
    public sealed class BarTypeItem
    {
        public string Name { get; }
        public double DiameterMm { get; }
        /// <summary>
        /// Circular bar area from the nominal diameter; for example, Ø20 gives π·400/4 ≈ 314.2 mm².
        /// </summary>
        public double AreaMm2 => Math.PI * DiameterMm * DiameterMm / 4.0;
        /// <summary>
        /// For example, the Ø20 area of 314.2 mm² gives 7850 × 314.2 / 1e6 ≈ 2.47 kg/m.
        /// </summary>
        public double MassKgPerM => 7850.0 * AreaMm2 / 1.0e6;  // kg/m: density steel × area(m²) × 1m
        /// <summary>
        /// The Revit command stores the bar type's ElementId here so the type can be looked up
        /// again at apply time.
        /// </summary>
        public object Tag { get; }

        public BarTypeItem(string name, double diameterMm, object tag = null)
        {
            Name = name; DiameterMm = diameterMm; Tag = tag;
        }

        /// <summary>
        /// The "0.#" format drops a trailing zero, so 20 shows as Ø20 and 12.5 as Ø12.5.
        /// </summary>
        public string Display => $"{Name}  ·  Ø{DiameterMm:0.#}";
        public override string ToString() => Display;
    }

    public sealed class ColumnRebarSettings
    {
        public int MemberModeIndex;  // 1 = BIM member

        public BarTypeItem MainBar;
        public int BarsOnXFaces;
        public int BarsOnYFaces;

        public StirrupShape StirrupShape;
        public BarTypeItem StirrupBar;
        public double CoverMm;
        public DistributionStandard Standard;
        public string TopHook = "None", BottomHook = "None";
        public string StirrupHookStart = "", StirrupHookEnd = "";
        /// <summary>
        /// Stirrup zones listed from the bottom up as (length, spacing) pairs in millimetres: one
        /// zone for uniform spacing, otherwise three.
        /// </summary>
        public List<(double LengthMm, double SpacingMm)> Zones = new();

        public bool CreateDowels;
        public DowelShape DowelShape;
        public BarTypeItem DowelBar;
        public double LapFactor;
        public double LapLengthMm;
    }
}
