/*
 * Runs a preliminary structural check and lets the user review it in a dialog, then optionally
 * saves a report and switches beams to suggested framing types. The report is first built with
 * defaults to fill the dialog. It is then rebuilt with the pile capacity and column load entered
 * there, so every later step uses the user's inputs.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace TalvoLix;

[Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
public sealed class StructuralCalculationReport : IExternalCommand
{
  public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
  {
    Document doc = Creation.Project(data);
    if (doc == null)
    {
      return Result.Cancelled;
    }

    try
    {
      StructuralCalculation.ReportData report = StructuralCalculation.Build(doc);

      using (StructuralCalculationDialog dialog = new(report, doc.Title))
      {
        // Anything other than OK ends the command before any report is written or any model change
        // is made.
        if (dialog.ShowDialog(new RevitWindow(data.Application.MainWindowHandle)) != System.Windows.Forms.DialogResult.OK)
        {
          return Result.Cancelled;
        }

        report = StructuralCalculation.Build(
          doc,
          dialog.PileAllowableTons,
          dialog.DefaultColumnLoadKn);

        if (dialog.ExportReport)
        {
          StructuralCalculation.WriteReport(report, doc, dialog.ProjectName, dialog.Designer);
        }

        if (dialog.ApplySuggestedTypes)
        {
          List<FamilySymbol> available = StructuralCalculation.FindBeamTypes(doc);
          // BuildTypeChanges receives the beams from the rebuilt report, so the suggestions
          // reflect the dialog inputs.
          List<StructuralCalculation.BeamChange> changes = StructuralCalculation.BuildTypeChanges(doc, report.Beams, available);

          if (changes.Count == 0)
          {
            TaskDialog.Show(
              "Structural Calculation",
              "No compatible larger framing type was found. Load or create a suitable Structural Framing type, then run the check again.");
          }
          else
          {
            bool confirmed = ChangePreview.Confirm(
              "Apply preliminary beam sizes",
              $"Suggested beam type changes: {changes.Count}\n\n" +
              "These are preliminary span/depth recommendations, not a final code design. Confirm load combinations, connections, lateral stability and reinforcement before issuing drawings.");

            if (confirmed)
            {
              using (Transaction transaction = new(doc, "TalvoLix - Apply preliminary beam sizes"))
              {
                transaction.Start();

                // All type changes share one transaction, so they form a single undo step.
                foreach (StructuralCalculation.BeamChange change in changes)
                {
                  change.Beam.Symbol = change.Type;
                }

                transaction.Commit();
                TaskDialog.Show("Structural Calculation", $"Applied {changes.Count} preliminary beam type change(s).{(dialog.ExportReport ? " A calculation report was saved for review." : "")}");
              }
            }
          }
        }

        // Succeeded is also returned when the user declines the confirmation or no compatible type
        // exists.
        return Result.Succeeded;
      }
    }
    catch (Exception exception)
    {
      // Any exception, including one from building the report or changing types, is logged, and
      // the text that ErrorLog.Write returns becomes the command's failure message.
      message = ErrorLog.Write(exception, "StructuralCalculation");
      return Result.Failed;
    }
  }
}
