/*
 * Lists four measured quantity kinds: count, area, length and volume.
 */
namespace BrateRix.Revit.Core
{
    public enum QuantityKind
    {
        Count,
        Area,
        Length,
        Volume,
    }
}
