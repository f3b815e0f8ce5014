/*
 * Forwards six Revit commands to command types in a BrateRix assembly loaded from the current
 * user's Revit add-in folder for the running Revit version. Each public proxy passes a fixed type
 * name to LegacyBoqCommand.Execute. That method builds the path, loads the assembly, creates the
 * named type, and hands it the same command data, message and element set. Any failure is shown in
 * a dialog and returned as Result.Failed instead of being thrown to Revit.
 */
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace TalvoLix;

/// <summary>
/// Runs a command type from the separately installed BrateRix module, loaded by path at call time.
/// </summary>
internal static class LegacyBoqCommand
{
  internal static Result Execute(string commandType, ExternalCommandData commandData,
    ref string message, ElementSet elements)
  {
    try
    {
      // The version number picks the add-in subfolder, so each Revit release looks for its own
      // copy of the module.
      string revitVersion = commandData.Application.Application.VersionNumber;
      string assemblyPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Autodesk", "Revit", "Addins", revitVersion, "BrateRix", "BrateRix.Revit.dll");

      // Checked first so a missing install gives a message that includes the path, rather than a
      // load exception.
      if (!File.Exists(assemblyPath))
      {
        message = "BOQ module was not found: " + assemblyPath;
        TaskDialog.Show("BrateRix", message);
        return Result.Failed;
      }

      // Passing true makes GetType throw when the name is not found; the catch below turns that
      // into a Failed result.
      Type type = Assembly.LoadFrom(assemblyPath).GetType("BrateRix.Revit.Commands." + commandType, true);

      // The pattern test rejects types that exist but do not implement IExternalCommand.
      if (Activator.CreateInstance(type) is not IExternalCommand command)
      {
        throw new InvalidOperationException(type.FullName + " is not a Revit command.");
      }

      return command.Execute(commandData, ref message, elements);
    }
    catch (Exception ex)
    {
      // GetBaseException unwraps nested exceptions, such as the TargetInvocationException that
      // Activator.CreateInstance raises when a constructor throws, so the dialog shows the
      // innermost message.
      message = ex.GetBaseException().Message;
      TaskDialog.Show("BrateRix - BOQ", message);
      return Result.Failed;
    }
  }
}

[Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
public sealed class ApplyBoqCodeProxy : IExternalCommand
{
  public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
  {
    // The string must match a type name under BrateRix.Revit.Commands in the loaded module.
    return LegacyBoqCommand.Execute("ApplyBoqCodeCommand", data, ref message, elements);
  }
}

[Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
public sealed class CheckBoqApiProxy : IExternalCommand
{
  public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
  {
    return LegacyBoqCommand.Execute("CheckBoqApiCommand", data, ref message, elements);
  }
}

[Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
public sealed class ClearBoqCodesProxy : IExternalCommand
{
  public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
  {
    return LegacyBoqCommand.Execute("ClearBoqCodesCommand", data, ref message, elements);
  }
}

[Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
public sealed class SetWorkModeProxy : IExternalCommand
{
  public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
  {
    return LegacyBoqCommand.Execute("SetWorkModeCommand", data, ref message, elements);
  }
}

[Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
public sealed class ReportBoqProxy : IExternalCommand
{
  public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
  {
    return LegacyBoqCommand.Execute("ReportPor4Command", data, ref message, elements);
  }
}

[Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
public sealed class ExportExcelProxy : IExternalCommand
{
  public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
  {
    return LegacyBoqCommand.Execute("ExportExcelCommand", data, ref message, elements);
  }
}
