using System.IO;

namespace TalvoLix;

/// <summary>
/// Per-user error log. Write appends the full exception to the log file and returns the short text
/// that a command hands to Revit as its message or shows in a dialog.
/// </summary>
internal static class ErrorLog
{
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalvoLix", "Logs");

    public static string Write(Exception ex, string context)
    {
        // Logging is called from catch blocks, so a log that cannot be written is skipped rather
        // than raising a second error.
        try
        {
            Directory.CreateDirectory(Folder);
            File.AppendAllText(Path.Combine(Folder, "errors.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{context}]{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { }
        return ex.Message;
    }

    public static void HookUnhandled() =>
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Write(e.ExceptionObject as Exception ?? new Exception(Convert.ToString(e.ExceptionObject)), "Unhandled exception");
}
