/*
 * Revit commands and availability checks that put tools behind a license. LicenseAvailability
 * turns a command on only when a non-family document is active and LicenseGate.Verify passes,
 * while AlwaysAvailable turns it on in every context. The login command returns Cancelled when
 * LicenseGate.Login reports false. The manage command shows its window as a dialog owned by
 * Revit's main window.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace TalvoLix
{
    internal sealed record LicenseInfo(
        string User, string Email, string ProductKey, string LicenseKey,
        string OrderDate, string Expires, string Status, bool IsOnline);

    public sealed class LicenseAvailability : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            var doc = applicationData.ActiveUIDocument?.Document;
            // Testing the document first means LicenseGate.Verify is skipped when no document is
            // open or a family is being edited.
            if (doc is null || doc.IsFamilyDocument)
            {
                return false;
            }
            return LicenseGate.Verify();
        }
    }

    public sealed class AlwaysAvailable : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            return true;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class LicenseLoginCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Passing Revit's main window handle lets the sign-in dialog be owned by Revit, and a
            // false result is reported to Revit as Cancelled.
            if (!LicenseGate.Login(new RevitWindow(commandData.Application.MainWindowHandle)))
            {
                return Result.Cancelled;
            }
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ManageLicenseCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            WpfHost.ShowDialog(new ManageLicenseWindow(), commandData.Application.MainWindowHandle, "Manage License");
            return Result.Succeeded;
        }
    }
}
