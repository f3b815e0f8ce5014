using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace TalvoLix;

/// <summary>
/// Groups measured rebar sets into bar marks for the Bar Bending Schedule. Lengths are
/// millimetres, totals metres and kilograms.
/// </summary>
static class BarSchedule
{
    /// <summary>One measured rebar set; Tag is the rebar element that receives the mark.</summary>
    public sealed record Bar(string Host, double DiameterMm, string Shape, double BarLengthMm, int Quantity, Element Tag, string HostKind);

    /// <summary>One bar mark; Tags holds every rebar element that carries it.</summary>
    public sealed record Line(string Mark, string Category, string Shape, double DiameterMm, double CutLengthMm, int Quantity, double TotalLengthM, double WeightKg, List<Element> Tags);

    /// <summary>
    /// Bars of one host kind, diameter and shape whose cut lengths round to the same 10 mm share a
    /// mark. The mark is the host kind's initial (C, B, F, S, W; O for other hosts) and a number
    /// counted per kind, by diameter, shape and cut length.
    /// </summary>
    public static List<Line> Build(IEnumerable<Bar> bars)
    {
        var kinds = new[] { "Column", "Beam", "Foundation", "Slab", "Wall" };
        var groups = bars.GroupBy(b => (b.HostKind, b.DiameterMm, b.Shape, CutMm: Math.Round(b.BarLengthMm / 10.0) * 10.0))
            // Kinds outside the list (-1) come last.
            .OrderBy(g => (uint)Array.IndexOf(kinds, g.Key.HostKind)).ThenBy(g => g.Key.HostKind).ThenBy(g => g.Key.DiameterMm).ThenBy(g => g.Key.Shape, StringComparer.Ordinal).ThenBy(g => g.Key.CutMm);
        var counters = new Dictionary<string, int>();
        var lines = new List<Line>();
        foreach (var g in groups)
        {
            counters[g.Key.HostKind] = counters.TryGetValue(g.Key.HostKind, out var n) ? n + 1 : 1;
            int quantity = g.Sum(b => b.Quantity);
            double totalM = quantity * g.Key.CutMm / 1000.0;
            lines.Add(new Line(g.Key.HostKind.Substring(0, 1).ToUpperInvariant() + counters[g.Key.HostKind], g.First().Host, g.Key.Shape,
                g.Key.DiameterMm, g.Key.CutMm, quantity, totalM, totalM * RebarCutting.KgPerMetre(g.Key.DiameterMm), g.Select(b => b.Tag).ToList()));
        }
        return lines;
    }
}
