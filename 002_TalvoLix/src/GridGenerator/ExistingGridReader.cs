/*
 * Turns a selection of straight Revit grids into an ExistingGridLayout for an orthogonal grid:
 * origin, angle, spacings, overhangs, names and element ids. Read splits the grids into two
 * perpendicular families by comparing each direction with the first grid's. It picks the family
 * with more all-letter names as the X set, then projects every grid onto a right-handed u/v frame
 * to sort and measure it. Lengths stay in Revit internal feet until the result is built, and any
 * selection that cannot be described this way throws InvalidOperationException.
 */
namespace TalvoLix.GridGenerator;

using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

internal static class ExistingGridReader
{
    private sealed class Item { public Grid Grid = null!; public XYZ A = null!, B = null!; public double Along; }

    public static ExistingGridLayout Read(IReadOnlyList<Grid> grids, ForgeTypeId unit)
    {
        var lines = grids.Select(g =>
        {
            if (g.Curve is not Line l) throw new InvalidOperationException("Curved grids cannot be loaded in the orthogonal Grid Generator. Select only straight grids.");
            return new Item { Grid = g, A = l.GetEndPoint(0), B = l.GetEndPoint(1) };
        }).ToList();
        // Counts all-letter names minus all-digit names, so {A, B, 1} scores 1; on a tie, the
        // group parallel to the first grid becomes the X set.
        static int LetterScore(IEnumerable<Item> set) => set.Count(i => i.Grid.Name.All(char.IsLetter)) - set.Count(i => i.Grid.Name.All(char.IsDigit));
        if (lines.Count < 2) throw new InvalidOperationException("Select at least two straight grids in perpendicular directions.");
        XYZ Direction(Item item)
        {
            // Length is measured in plan only, and any Z change is rejected, so sloped grids fail
            // here.
            var d = item.B - item.A; var length = Math.Sqrt(d.X * d.X + d.Y * d.Y);
            if (length < 1e-4 || Math.Abs(d.Z) > 1e-4) throw new InvalidOperationException("Grid curves must be straight, horizontal, and have a measurable length.");
            return new XYZ(d.X / length, d.Y / length, 0);
        }
        XYZ first = Direction(lines[0]);
        var xGroup = new List<Item>(); var yGroup = new List<Item>();
        foreach (var line in lines)
        {
            double parallel = Math.Abs(Direction(line).DotProduct(first));
            if (parallel > 0.9999) xGroup.Add(line);
            else if (parallel < 0.0001) yGroup.Add(line);
            else throw new InvalidOperationException("Selected grids are not two perpendicular sets of parallel lines.");
        }
        if (xGroup.Count == 0 || yGroup.Count == 0) throw new InvalidOperationException("Select grids in both perpendicular directions to load their spacing.");
        var xs = LetterScore(xGroup) >= LetterScore(yGroup) ? xGroup : yGroup;
        var ys = ReferenceEquals(xs, xGroup) ? yGroup : xGroup;
        // u follows the numbered set, because lettered grids are spaced along it; it is flipped
        // toward +X, or +Y when vertical, so (-1,0) becomes (1,0) and the angle is 0.
        var u = Direction(ys[0]); if (u.X < -1e-8 || (Math.Abs(u.X) < 1e-8 && u.Y < 0)) u = -u;
        // Rotating u by 90 degrees counterclockwise keeps the frame right-handed.
        var v = new XYZ(-u.Y, u.X, 0);
        double AlongU(XYZ p) => p.DotProduct(u);
        double AlongV(XYZ p) => p.DotProduct(v);
        foreach (var item in xs)
        {
            // A lettered grid runs along v, so both of its ends must share one u coordinate; the
            // midpoint of the two becomes its position.
            if (Math.Abs(AlongU(item.A) - AlongU(item.B)) > 1e-4) throw new InvalidOperationException("A lettered grid is not parallel to the common grid direction.");
            item.Along = (AlongU(item.A) + AlongU(item.B)) / 2;
        }
        foreach (var item in ys)
        {
            if (Math.Abs(AlongV(item.A) - AlongV(item.B)) > 1e-4) throw new InvalidOperationException("A numbered grid is not parallel to the common grid direction.");
            item.Along = (AlongV(item.A) + AlongV(item.B)) / 2;
        }
        xs.Sort((a, b) => a.Along.CompareTo(b.Along));
        ys.Sort((a, b) => a.Along.CompareTo(b.Along));
        // After sorting, a gap under 1e-4 ft means two grids sit on one line, so positions must
        // strictly increase.
        if (xs.Zip(xs.Skip(1), (a, b) => b.Along - a.Along).Any(gap => gap < 1e-4) || ys.Zip(ys.Skip(1), (a, b) => b.Along - a.Along).Any(gap => gap < 1e-4)) throw new InvalidOperationException("Two grids occupy the same position. Select one grid per line.");
        double x0 = xs[0].Along, y0 = ys[0].Along, xLast = xs[^1].Along, yLast = ys[^1].Along;
        // Each grid's overhang is the mean of its extension past the first and last crossing
        // grids; crossing grids at 0 and 20 with ends at -3 and 25 give (3+5)/2 = 4. Negative
        // averages are clamped to zero in the result.
        double xOverhang = xs.Average(i => ((y0 - Math.Min(AlongV(i.A), AlongV(i.B))) + (Math.Max(AlongV(i.A), AlongV(i.B)) - yLast)) / 2);
        double yOverhang = ys.Average(i => ((x0 - Math.Min(AlongU(i.A), AlongU(i.B))) + (Math.Max(AlongU(i.A), AlongU(i.B)) - xLast)) / 2);
        double ToUnit(double feet) => UnitUtils.ConvertFromInternalUnits(feet, unit);
        // Consecutive gaps in the target unit are rounded to six decimals in invariant culture;
        // positions 0, 20 and 45 ft in feet give "20, 25".
        string Spacing(List<Item> group) => string.Join(", ", group.Zip(group.Skip(1), (a, b) => Math.Round(ToUnit(b.Along - a.Along), 6).ToString("0.######", CultureInfo.InvariantCulture)));
        // Intersection of the first lettered and first numbered grid, in model coordinates.
        var origin = u * x0 + v * y0;
        return new ExistingGridLayout
        {
            OriginX = ToUnit(origin.X), OriginY = ToUnit(origin.Y), Angle = Math.Atan2(u.Y, u.X) * 180 / Math.PI,
            XSpacing = Spacing(xs), YSpacing = Spacing(ys), XOverhang = Math.Max(0, ToUnit(xOverhang)), YOverhang = Math.Max(0, ToUnit(yOverhang)),
            XNames = xs.Select(i => i.Grid.Name).ToList(), YNames = ys.Select(i => i.Grid.Name).ToList(),
            XIds = xs.Select(i => i.Grid.Id.Value).ToList(), YIds = ys.Select(i => i.Grid.Id.Value).ToList(),
            TypeId = xs[0].Grid.GetTypeId().Value
        };
    }
}
