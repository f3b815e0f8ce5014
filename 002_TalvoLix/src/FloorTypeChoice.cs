using Autodesk.Revit.DB;

namespace TalvoLix;

/// <summary>
/// A floor type offered in a dialog list: ToString supplies the text shown, Id is what the
/// settings carry.
/// </summary>
internal sealed record FloorTypeChoice(ElementId Id, string Name)
{
    public override string ToString() => Name;
}
