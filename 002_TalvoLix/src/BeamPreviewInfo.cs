/*
 * Immutable value record of a beam's size, span count and run, with a short text label.
 */
namespace TalvoLix;

internal sealed record BeamPreviewInfo(
    long Id,
    string TypeName,
    double Width,
    double Depth,
    double Length,
    int ClearSpans,
    int RunNumber)
{
    /// <summary>
    /// The label uses only Id and RunNumber, e.g. "Beam 7  ·  Run 2".
    /// </summary>
    public override string ToString() => $"Beam {Id}  ·  Run {RunNumber}";
}
