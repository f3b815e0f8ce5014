/*
 * Tests the connection to whichever BOQ backend the stored settings select, and reports the
 * outcome in one Revit task dialog. For the cloud backend it makes sure there is a signed-in
 * session, checks the license and, only when the license is valid, counts PROJECT catalog items.
 * For the local backend it makes sure a license key exists, then calls the health endpoint and
 * counts MEP items. Any exception from either path becomes a failure message instead of reaching
 * the base class handler. The dialog's command link reopens the settings window.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrateRix.Revit.Core;
using BrateRix.Revit.UI;

namespace BrateRix.Revit.Commands
{
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class CheckBoqApiCommand : CommandBase
    {
        protected override Result Run(UIApplication app)
        {
            BoqSettings settings = BoqSettings.Load();
            if (settings.IsCloud && !AccountService.HasSession)
            {
                // A dismissed login opens the settings window so the user can change backend, but
                // the command cancels whatever they choose there.
                LoginWindow login = new LoginWindow();
                if (login.ShowDialog() != true)
                {
                    SettingsWindow dlg = new SettingsWindow(settings);
                    dlg.ShowDialog();
                    return Result.Cancelled;
                }
            }
            if (!settings.IsCloud && !settings.HasLicenseKey)
            {
                SettingsWindow dlg = new SettingsWindow(settings);
                if (dlg.ShowDialog() != true) return Result.Cancelled;
                // Reload after the dialog returns true, so the check below reads the stored values
                // and not the copy taken before the dialog.
                settings = BoqSettings.Load();
            }
            string message;
            bool ok;
            try
            {
                if (settings.IsCloud)
                {
                    LicenseStatus lic = AccountService.CheckLicense(true);
                    message = "บัญชี: " + AccountService.SignedInEmail + "\nLicense Revit Extension: " + lic.Describe();
                    // Catalog requests are sent only for a valid license; an unlicensed account
                    // gets the purchase message and ok = false.
                    if (lic.Valid)
                    {
                        CloudBoqClient cloud = new CloudBoqClient();
                        // A null discipline counts the whole PROJECT catalog, and "MEP" counts
                        // only the filtered subset, so the message reads for example "120 (MEP
                        // 35)".
                        int all = cloud.GetBoqItems("PROJECT", null).Count;
                        int mep = cloud.GetBoqItems("PROJECT", "MEP").Count;
                        message = "เชื่อมต่อ BrateRix-th Cloud สำเร็จ\n\n" + message + "\nCatalog PROJECT: " + all + " รายการ (MEP " + mep + " รายการ)";
                        ok = true;
                    }
                    else
                    {
                        message = "เข้าสู่ระบบสำเร็จ แต่ยังไม่มีสิทธิ์ใช้งาน\n\n" + message + "\n\nซื้อ License หรือขอทดลองใช้ 7 วันได้ที่ " + AccountService.Config.ProductPageUrl;
                        ok = false;
                    }
                }
                else
                {
                    BoqApiClient api = new BoqApiClient(settings);
                    // Health returns parsed JSON, and its "status" field is shown as "unknown"
                    // when it is absent.
                    var health = api.Health();
                    int mep = api.GetBoqItems("PROJECT", "MEP").Count;
                    message = "เชื่อมต่อ BOQ API สำเร็จ\n\nURL: " + api.BaseUrl +
                              "\nสถานะ: " + MiniJson.GetString(health, "status", "unknown") +
                              "\nรายการ MEP: " + mep + " รายการ";
                    ok = true;
                }
            }
            catch (System.Exception ex)
            {
                // This catch also takes license and sign-in exceptions, so for this command they
                // show up as plain connection failures.
                message = "เชื่อมต่อไม่สำเร็จ\n\n" + (settings.IsCloud ? "BrateRix-th Cloud" : "URL: " + settings.ApiBaseUrl) + "\n\n" + ex.Message;
                ok = false;
            }

            TaskDialog td = new TaskDialog("Revit BOQ — การเชื่อมต่อ")
            {
                MainContent = message,
                CommonButtons = TaskDialogCommonButtons.Close,
            };
            if (!ok) td.MainIcon = TaskDialogIcon.TaskDialogIconWarning;
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "บัญชีและการเชื่อมต่อ (เข้าสู่ระบบ / ออกจากระบบ / Server เดิม)");
            if (td.Show() == TaskDialogResult.CommandLink1)
            {
                new SettingsWindow(BoqSettings.Load()).ShowDialog();
            }
            // A failed check is returned as Failed rather than Cancelled, even after the dialog
            // has been shown.
            return ok ? Result.Succeeded : Result.Failed;
        }
    }
}
