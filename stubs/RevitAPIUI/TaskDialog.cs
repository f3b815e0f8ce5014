// Stand-in for Revit's API: task dialogs, answered on the console.
namespace Autodesk.Revit.UI;

[Flags]
public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Close = 32 }

public enum TaskDialogResult { Ok = 1, Cancel = 2, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002 }

public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002 }

public enum TaskDialogIcon { TaskDialogIconNone, TaskDialogIconWarning, TaskDialogIconError }

/// <summary>
/// Prints its title, texts and choices to standard output. With more than one choice it reads the
/// chosen one's name (Yes, No, Ok, Cancel, Close, CommandLink1 ...; any case) from standard
/// input; an empty line or the end of input answers Cancel, or Close where Cancel is not offered.
/// </summary>
public class TaskDialog
{
    private readonly List<(TaskDialogCommandLinkId Id, string Text, string? Description)> links = new();
    public TaskDialog(string title) { Title = title; }
    public string Title { get; }
    public string MainInstruction { get; set; } = "";
    public string MainContent { get; set; } = "";
    public TaskDialogIcon MainIcon { get; set; }
    public TaskDialogCommonButtons CommonButtons { get; set; }

    public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) => AddCommandLink(id, mainContent, null);
    public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string? supportingText) => links.Add((id, mainContent, supportingText));

    public static TaskDialogResult Show(string title, string mainInstruction) => new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
    public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) =>
        new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();

    public TaskDialogResult Show()
    {
        var choices = links.Select(l => (TaskDialogResult)(int)l.Id).ToList();
        foreach (var b in new[] { TaskDialogCommonButtons.Ok, TaskDialogCommonButtons.Yes, TaskDialogCommonButtons.No, TaskDialogCommonButtons.Cancel, TaskDialogCommonButtons.Close })
            if (CommonButtons.HasFlag(b)) choices.Add((TaskDialogResult)Enum.Parse(typeof(TaskDialogResult), b.ToString()));
        // A dialog with neither buttons nor links shows a Close button.
        if (choices.Count == 0) choices.Add(TaskDialogResult.Close);

        var o = Console.Out;
        o.WriteLine($"[TaskDialog] {Title}");
        if (MainIcon != TaskDialogIcon.TaskDialogIconNone) o.WriteLine($"  ({MainIcon.ToString().Replace("TaskDialogIcon", "")})");
        if (MainInstruction != "") o.WriteLine("  " + MainInstruction.Replace("\n", "\n  "));
        if (MainContent != "") o.WriteLine("  " + MainContent.Replace("\n", "\n  "));
        foreach (var (id, text, description) in links)
            o.WriteLine($"  [{id}] {text}" + (string.IsNullOrEmpty(description) ? "" : $" - {description}"));
        o.WriteLine("  Buttons: " + string.Join(", ", choices));
        if (choices.Count == 1) return choices[0];

        var fallback = choices.Contains(TaskDialogResult.Cancel) ? TaskDialogResult.Cancel : TaskDialogResult.Close;
        while (true)
        {
            o.Write("  Choose: ");
            var line = Console.In.ReadLine()?.Trim();
            if (string.IsNullOrEmpty(line)) { o.WriteLine(fallback); return fallback; }
            var pick = choices.Where(c => string.Equals(c.ToString(), line, StringComparison.OrdinalIgnoreCase)).ToList();
            if (pick.Count == 1) { o.WriteLine(pick[0]); return pick[0]; }
            o.WriteLine($"'{line}' is not one of the choices.");
        }
    }
}
