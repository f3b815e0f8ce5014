/*
 * Estimates rebar ordering: each bar length is split into stock-length pieces joined by laps, the
 * pieces are packed into stock bars, and the totals come back as a Plan. KgPerMetre stands apart
 * and gives mass per metre by diameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalvoLix;

static class RebarCutting
{
    // IRAM metric reference masses, including the usual round-number convention
    // for 10 mm. The fallback preserves the ideal D^2 / 162 law.
    public static double KgPerMetre(double diameterMm) => (int)Math.Round(diameterMm) switch
    {
        6 => .222, 9 => .499, 10 => .617, 12 => .888, 16 => 1.578,
        20 => 2.466, 25 => 3.853, 28 => 4.834, 32 => 6.313, 36 => 7.99, 40 => 9.865,
        _ => diameterMm * diameterMm / 162
    };

    // Model-length pieces combining a local remainder with the next stock
    // bar is the standard estimating method and cannot under-report bars.
    public static List<double> Pieces(double lengthMm, double stockMm, double lapMm)
    {
        var pieces = new List<double>();
        if (lengthMm <= 0) return pieces;
        // For 25000 with stock 12000 and lap 600: the first piece is 12000 and 13000 is left. That
        // exceeds 11400, so another 12000 leaves 1600, and the last piece is 2200. The pieces
        // total 26200, which is 25000 plus two laps.
        if (lengthMm <= stockMm + 1e-6) { pieces.Add(lengthMm); return pieces; }

        var remaining = lengthMm - stockMm;
        pieces.Add(stockMm);
        while (remaining > stockMm - lapMm + 1e-6)
        {
            pieces.Add(stockMm);
            remaining -= stockMm - lapMm;
        }
        pieces.Add(remaining + lapMm);
        return pieces;
    }

    // First-fit decreasing stock packing.
    public static Plan Cut(IEnumerable<double> barLengthsMm, double stockMm, double lapMm)
    {
        if (stockMm <= 0) throw new ArgumentOutOfRangeException(nameof(stockMm));
        // A lap shorter than the stock keeps stock minus lap positive, so the loop in Pieces
        // always shrinks the remaining length.
        if (lapMm < 0 || lapMm >= stockMm) throw new ArgumentOutOfRangeException(nameof(lapMm), "Lap length must be shorter than the stock bar.");

        var pieces = new List<double>();
        int laps = 0;
        double net = 0;
        foreach (var length in barLengthsMm)
        {
            if (length <= 0) continue;
            var split = Pieces(length, stockMm, lapMm);
            pieces.AddRange(split);
            laps += split.Count - 1;
            net += length;
        }

        var leftovers = new List<double>();
        foreach (var piece in pieces.OrderByDescending(p => p))
        {
            // Each leftover entry is the unused length of one opened stock bar. A piece goes into
            // the first bar that still fits it within 1e-6 mm; otherwise a new bar is opened.
            int match = leftovers.FindIndex(f => f >= piece - 1e-6);
            if (match < 0) leftovers.Add(stockMm - piece);
            else leftovers[match] -= piece;
        }
        return new Plan(leftovers.Count, laps, net, laps * lapMm, leftovers.Count * stockMm);
    }

    public sealed record Plan(int StockBars, int Laps, double NetMm, double LapMm, double OrderedMm)
    {
        public double CutMm => NetMm + LapMm;
        public double WasteMm => OrderedMm - CutMm;
        public double WastePercent => OrderedMm > 0 ? 100.0 * WasteMm / OrderedMm : 0;
    }

}
