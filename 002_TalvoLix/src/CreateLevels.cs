/*
 * Revit external command that passes the whole Execute call, message reference included, to
 * LevelGenerator.LevelGeneratorCommand and returns its result unchanged.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace TalvoLix;

[Transaction(TransactionMode.Manual)]
public sealed class CreateLevels : IExternalCommand {
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) =>
        new LevelGenerator.LevelGeneratorCommand().Execute(data, ref message, elements);
}
