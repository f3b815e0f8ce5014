/*
 * Lets the user pick a work mode, starting from the current one, and stores it with
 * WorkMode.SetCurrent. The other commands read WorkMode.Current on each run, so they pick up the
 * new mode.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrateRix.Revit.Core;
using BrateRix.Revit.UI;

namespace BrateRix.Revit.Commands
{
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class SetWorkModeCommand : CommandBase
    {
        protected override Result Run(UIApplication app)
        {
            ModePickerWindow picker = new ModePickerWindow(WorkMode.Current);
            // Cancelling, or picking nothing, leaves the current mode unchanged.
            if (picker.ShowDialog() != true || picker.Picked == null) return Result.Cancelled;
            WorkMode mode = picker.Picked;
            WorkMode.SetCurrent(mode);
            Info("ตั้งโหมดสำเร็จ", "ตั้งโหมดเป็น: " + mode.Label + "\n\nปุ่มอื่นๆ (Apply BOQ Code, Report BOQ, Export Excel) จะใช้โหมดนี้โดยอัตโนมัติจนกว่าจะสลับอีกครั้ง");
            return Result.Succeeded;
        }
    }
}
