/*
 * Provides the shared base for the add-in's external commands, along with two command-availability
 * classes. Execute wraps each subclass's Run and turns user cancellation (the local
 * UserCancelledException or Revit's OperationCanceledException) into Cancelled. Cloud account and
 * license exceptions get their own dialogs, and any other exception is shown as an error. Static
 * helpers show task dialogs and resolve an IBoqDataSource: the local backend needs a license key,
 * and the cloud backend needs a session plus a valid license. The sign-in steps throw
 * UserCancelledException so that every caller unwinds straight back to Execute.
 */
using System;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrateRix.Revit.Core;
using BrateRix.Revit.RevitIntegration;
using BrateRix.Revit.UI;

namespace BrateRix.Revit.Commands
{
    /// <summary>User cancelled a dialog; silently abort the command.</summary>
    public sealed class UserCancelledException : Exception
    {
        /// <summary>
        /// The fixed message is never displayed, because Execute catches this type before the
        /// general handler.
        /// </summary>
        public UserCancelledException() : base("Cancelled by user") { }
    }

    public abstract class CommandBase : IExternalCommand
    {
        /// <summary>
        /// Used as the dialog caption by ReportData and by HandleCloudError.
        /// </summary>
        public const string Title = "Revit BOQ";

        protected abstract Result Run(UIApplication app);

        /// <summary>
        /// The ref message and elements arguments are left untouched, since errors are shown in
        /// this add-in's own dialogs.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                return Run(commandData.Application);
            }
            catch (UserCancelledException)
            {
                return Result.Cancelled;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // Account and license problems get their own dialog and count as Cancelled rather
                // than Failed.
                if (HandleCloudError(ex)) return Result.Cancelled;
                Error("เกิดข้อผิดพลาด", ex.Message);
                return Result.Failed;
            }
        }

        public static void Info(string title, string text)
        {
            new TaskDialog(title) { MainContent = text, CommonButtons = TaskDialogCommonButtons.Ok }.Show();
        }

        public static void Warn(string title, string text)
        {
            new TaskDialog(title) { MainContent = text, MainIcon = TaskDialogIcon.TaskDialogIconWarning, CommonButtons = TaskDialogCommonButtons.Ok }.Show();
        }

        public static void Error(string title, string text)
        {
            new TaskDialog(title) { MainContent = text, MainIcon = TaskDialogIcon.TaskDialogIconError, CommonButtons = TaskDialogCommonButtons.Ok }.Show();
        }

        /// <summary>
        /// With no common buttons only the two links can be chosen; closing the dialog any other
        /// way returns false.
        /// </summary>
        public static bool Confirm(string title, string text, string confirmText, string cancelText, bool warning = false)
        {
            var td = new TaskDialog(title)
            {
                MainContent = text,
                CommonButtons = TaskDialogCommonButtons.None,
            };
            if (warning) td.MainIcon = TaskDialogIcon.TaskDialogIconWarning;
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, confirmText);
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, cancelText);
            return td.Show() == TaskDialogResult.CommandLink1;
        }

        /// <summary>Resolve a data source for the configured backend. The local backend shows the
        /// settings dialog when no license key is set; Cloud signs in and checks the
        /// Revit Extension license before handing out the cloud client.</summary>
        protected static IBoqDataSource RequireDataSource()
        {
            BoqSettings settings = BoqSettings.Load();
            if (!settings.IsCloud)
            {
                if (!settings.HasLicenseKey)
                {
                    SettingsWindow dlg = new SettingsWindow(settings);
                    if (dlg.ShowDialog() != true) throw new UserCancelledException();
                    settings = BoqSettings.Load();
                    // If the user switched to the cloud backend in the dialog, re-enter through
                    // the cloud path; that branch does not recurse again.
                    if (settings.IsCloud) return RequireDataSource();
                }
                return new BoqApiClient(settings);
            }
            // The returned status is discarded; only the exception thrown on failure matters here.
            EnsureLicensed();
            return new CloudBoqClient();
        }

        /// <summary>Ensure a valid signed-in account with an active Revit Extension license.
        /// Loops through sign-in so the user can retry. Throws <see cref="UserCancelledException"/> if they give up.</summary>
        protected static LicenseStatus EnsureLicensed()
        {
            // Each expired-token result goes back to sign-in. After three such failures the loop
            // ends in cancellation.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (!AccountService.HasSession)
                {
                    LoginWindow login = new LoginWindow("เข้าสู่ระบบด้วยบัญชี BrateRix-th เพื่อใช้งาน BOQ Tools");
                    // Dismissing the login window cancels straight away, without using up further
                    // attempts.
                    if (login.ShowDialog() != true) throw new UserCancelledException();
                }
                LicenseStatus lic;
                try
                {
                    lic = AccountService.CheckLicense(false);
                }
                catch (SignInRequiredException)
                {
                    continue; // token expired mid-run; back to sign-in
                }
                if (lic.Valid) return lic;
                // The command cancels after this dialog even if the user signs in with another
                // account there; the new account is used on the next run.
                ShowLicenseRequired(lic);
                throw new UserCancelledException();
            }
            throw new UserCancelledException();
        }

        /// <summary>License-required dialog with a call to action (open product page / switch account).</summary>
        public static void ShowLicenseRequired(LicenseStatus lic)
        {
            CloudConfig cfg = AccountService.Config;
            var td = new TaskDialog("BrateRix-th — ต้องมี License")
            {
                MainIcon = TaskDialogIcon.TaskDialogIconWarning,
                MainContent = "บัญชี " + AccountService.SignedInEmail + " ยังไม่มีสิทธิ์ใช้งาน Revit Extension"
                    + (lic != null && lic.Reason != null ? " (" + lic.Reason + ")" : "")
                    + "\n\nซื้อ License หรือขอทดลองใช้ฟรี 7 วัน ได้ที่เว็บไซต์ BrateRix-th แล้วกลับมากดปุ่มอีกครั้ง",
                CommonButtons = TaskDialogCommonButtons.Close,
            };
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "ซื้อ License / ขอทดลองใช้ 7 วัน");
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "เข้าสู่ระบบด้วยบัญชีอื่น");
            TaskDialogResult res = td.Show();
            if (res == TaskDialogResult.CommandLink1)
            {
                LoginWindow.OpenUrl(cfg.ProductPageUrl);
            }
            else if (res == TaskDialogResult.CommandLink2)
            {
                // Signs out before opening the login window. The login result is ignored because
                // the caller cancels anyway.
                AccountService.SignOut();
                new LoginWindow().ShowDialog();
            }
        }

        /// <summary>Handle account/license exceptions that may surface from a cloud API call.
        /// Returns true if the exception was one of these (and has been handled).</summary>
        public static bool HandleCloudError(Exception ex)
        {
            // No status is available from the exception, so the dialog is shown without a reason.
            if (ex is LicenseRequiredException)
            {
                ShowLicenseRequired(null);
                return true;
            }
            if (ex is SignInRequiredException)
            {
                Warn(Title, ex.Message + "\n\nกดปุ่มอีกครั้งเพื่อเข้าสู่ระบบ");
                return true;
            }
            return false;
        }

        protected static Document ActiveDocument(UIApplication app)
        {
            UIDocument uiDoc = app.ActiveUIDocument;
            // Execute shows this exception as an error dialog and returns Failed.
            if (uiDoc == null) throw new InvalidOperationException("กรุณาเปิดโมเดล Revit ก่อน");
            return uiDoc.Document;
        }
    }

    public sealed class RequiresDocument : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            // Enables the command only when a project document is active; family documents are
            // excluded.
            return applicationData.ActiveUIDocument != null && !applicationData.ActiveUIDocument.Document.IsFamilyDocument;
        }
    }

    public sealed class AlwaysAvailable : IExternalCommandAvailability
    {
        /// <summary>
        /// Leaves the command enabled even when no document is open.
        /// </summary>
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories) { return true; }
    }
}
