/*
 * Shows WPF windows modally over a native owner handle and routes their exceptions into ErrorLog
 * plus a TaskDialog. ShowDialog attaches a dispatcher handler only while the dialog is open, and
 * Guard and Handler wrap callbacks so a throwing action is reported rather than rethrown.
 */
using Autodesk.Revit.UI;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace TalvoLix;

internal static class WpfHost
{
    public static bool? ShowDialog(Window window, nint owner, string title)
    {
        new WindowInteropHelper(window).Owner=owner;
        var dispatcher=window.Dispatcher;
        DispatcherUnhandledExceptionEventHandler handler=(_,e)=>
        {
            // Marking it handled keeps the dispatcher running, so the dialog stays open after the
            // report.
            e.Handled=true;
            Report(title,e.Exception);
        };
        dispatcher.UnhandledException+=handler;
        // The finally removes the handler so later exceptions on the same dispatcher are not
        // reported under this title.
        try{return window.ShowDialog();}
        finally{dispatcher.UnhandledException-=handler;}
    }

    public static Action Guard(string title,Action action)
    {
        return ()=>
        {
            try{action();}
            catch(Exception ex){Report(title,ex);}
        };
    }

    public static Action<T> Guard<T>(string title,Action<T> action)
    {
        return value=>
        {
            try{action(value);}
            catch(Exception ex){Report(title,ex);}
        };
    }

    public static RoutedEventHandler Handler(string title,Action action)
    {
        var guarded=Guard(title,action);
        return (_,_)=>guarded();
    }

    private static void Report(string title,Exception ex)
    {
        var path=ErrorLog.Write(ex,title);
        // Any failure showing the dialog is swallowed, so Report does not throw back into the
        // catch that called it.
        try{TaskDialog.Show("BrateRix | "+title,
            path+"\n\nNo model changes were kept for this step. Details were written to:\n"+ErrorLog.Folder);}
        catch{}
    }
}
