/*
 * Two boundary placement choices, with OnBeam as the default zero value.
 */
namespace TalvoLix
{
    internal enum FloorBoundaryPlacement
    {
        OnBeam,
        InsideBeam
    }
}
