// Stand-in for Revit's API: the selection and interactive picks, answered on the console.
using System.Globalization;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection;

public enum ObjectType { Element, PointOnElement }

public interface ISelectionFilter
{
    bool AllowElement(Element elem);
    bool AllowReference(Reference reference, XYZ position);
}

/// <summary>
/// The pre-selection is what the caller last set. Picks read standard input: an element id per line
/// for PickObject, a line of ids (commas or spaces between them) for PickObjects, "x,y,z" in feet
/// for PickPoint. Ids the filter refuses are reported and asked again. An empty line or the end of
/// input cancels with <see cref="Autodesk.Revit.Exceptions.OperationCanceledException"/>.
/// </summary>
public class Selection
{
    private readonly Document doc;
    private List<ElementId> selected = new();
    internal Selection(Document doc) { this.doc = doc; }

    public ICollection<ElementId> GetElementIds() => selected.ToList();
    public void SetElementIds(ICollection<ElementId> elementIds) => selected = elementIds.ToList();

    private static string Ask(string prompt)
    {
        Console.Out.Write($"[Pick] {prompt}: ");
        var line = Console.In.ReadLine()?.Trim();
        Console.Out.WriteLine(line ?? "");
        if (string.IsNullOrEmpty(line)) throw new Exceptions.OperationCanceledException();
        return line!;
    }

    /// <summary>The elements named by the ids on one line, or null (after saying why) when one is unknown or refused.</summary>
    private List<Element>? Read(string line, ISelectionFilter? filter)
    {
        var found = new List<Element>();
        foreach (var part in line.Split(new[] { ',', ' ', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var e = long.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? doc.GetElement(new ElementId(id)) : null;
            if (e == null) { Console.Out.WriteLine($"No element has the id '{part}'."); return null; }
            if (filter != null && !filter.AllowElement(e)) { Console.Out.WriteLine($"Element {part} cannot be picked here."); return null; }
            found.Add(e);
        }
        return found;
    }

    public Reference PickObject(ObjectType objectType, string statusPrompt) => PickObject(objectType, null, statusPrompt);
    public Reference PickObject(ObjectType objectType, ISelectionFilter? selectionFilter, string statusPrompt)
    {
        while (true)
            if (Read(Ask(statusPrompt), selectionFilter) is { Count: 1 } one) return new Reference(one[0]);
    }

    public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter? selectionFilter, string statusPrompt)
    {
        while (true)
            if (Read(Ask(statusPrompt), selectionFilter) is { } many) return many.Select(e => new Reference(e)).ToList();
    }

    public XYZ PickPoint(string statusPrompt)
    {
        while (true)
        {
            var parts = Ask(statusPrompt).Split(',');
            var values = parts.Select(p => double.TryParse(p.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN).ToArray();
            if (values.Length == 3 && values.All(v => !double.IsNaN(v))) return new XYZ(values[0], values[1], values[2]);
            Console.Out.WriteLine("Enter a point as x,y,z in feet.");
        }
    }
}
