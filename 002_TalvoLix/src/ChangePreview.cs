using Autodesk.Revit.UI;

namespace TalvoLix;

/// <summary>
/// The Yes/No question asked before each model change. Anything but Yes leaves the model as it is.
/// </summary>
internal static class ChangePreview
{
    public static bool Confirm(string title, string text)
    {
        var preview = new TaskDialog("TalvoLix | Model Change Preview")
        {
            MainInstruction = title,
            MainContent = text,
            CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No
        };
        return preview.Show() == TaskDialogResult.Yes;
    }
}
