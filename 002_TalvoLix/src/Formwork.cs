namespace TalvoLix;

/// <summary>
/// Which faces of a concrete member are shuttered: vertical faces of every member, and the
/// downward soffits of beams and slabs. Top faces and bearing faces (the underside of columns,
/// foundations and walls) never need formwork.
/// </summary>
internal static class Formwork
{
    /// <summary>Member types in report order; upper-cased they are the unit-rate codes.</summary>
    internal enum Member { Column, Beam, Foundation, Slab, Wall }

    // About 0.06 degrees: a face whose normal is this close to horizontal counts as vertical.
    private const double Vertical = 1e-3;

    public static bool NeedsFormwork(Member member, double normalZ)
    {
        if (Math.Abs(normalZ) < Vertical) return true;
        return normalZ < 0 && member is Member.Beam or Member.Slab;
    }
}
