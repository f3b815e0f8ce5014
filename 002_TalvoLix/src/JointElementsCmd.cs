/*
 * Joins the geometry of intersecting structural and architectural elements so that a fixed
 * priority decides which one cuts the other. Candidates come from the current selection or, when
 * nothing is selected, from every non-type element in the project. Those with a bounding box are
 * sorted by minimum X and swept to find pairs whose boxes overlap. ResolveRule turns each
 * overlapping pair into a (cutting, cut) order, the user confirms the count, and one transaction
 * joins and reorders each pair.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace TalvoLix;

[Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
public sealed class JointElementsCmd : IExternalCommand
{
  public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
  {
    Document doc = Creation.Project(data);

    if (doc == null)
    {
      return Result.Cancelled;
    }

    ICollection<ElementId> selectedIds = data.Application.ActiveUIDocument.Selection.GetElementIds();
    IEnumerable<Element> candidates =
      selectedIds.Count > 0
      ? selectedIds.Select(doc.GetElement).Where(e => e != null)
      : new FilteredElementCollector(doc)
        .WhereElementIsNotElementType()
        .ToElements();

    (Element Element, BoundingBoxXYZ Bounds)[] items = candidates
      .Where(IsSupported)
      .Select(e => (e, Bounds: e.get_BoundingBox(null)))
      .Where(x => x.Bounds != null)
      .OrderBy(x => x.Bounds.Min.X)
      .ToArray();

    Element[] elementsToProcess = items.Select(x => x.Element).ToArray();

    // items and elementsToProcess have the same length, so fewer than two means no pair can exist.
    if (elementsToProcess.Length < 2)
    {
      TaskDialog.Show(
        "Auto Joint Elements",
        "The project (or selection) needs at least two Structural or Architecture elements to process.");
      return Result.Cancelled;
    }

    var pairs = new List<(Element First, Element Second)>();

    for (int index = 0; index < items.Length; index++)
    {
      BoundingBoxXYZ a = items[index].Bounds;

      // Because items are sorted by Min.X, once a later box starts beyond this box's Max.X every
      // following box does too, so the scan can stop there. For example, with boxes spanning X
      // 0–5, 3–8 and 6–9, the first is paired only with the second, since 6 > 5 ends its scan.
      for (int next = index + 1; next < items.Length && items[next].Bounds.Min.X <= a.Max.X; next++)
      {
        BoundingBoxXYZ b = items[next].Bounds;

        // X overlap is already guaranteed by the loop condition; this rejects pairs separated in Y
        // or Z. Boxes that only touch still count as overlapping.
        if (a.Min.Y > b.Max.Y || a.Max.Y < b.Min.Y || a.Min.Z > b.Max.Z || a.Max.Z < b.Min.Z)
        {
          continue;
        }

        (Element First, Element Second)? rule = ResolveRule(items[index].Element, items[next].Element,
          true, true, true, true, true, true);

        if (rule != null)
        {
          pairs.Add(rule.Value);
        }
      }
    }

    if (pairs.Count == 0)
    {
      TaskDialog.Show(
        "Auto Joint Elements",
        "No intersecting element pairs match the automatic join rules.");
      return Result.Succeeded;
    }

    bool confirmed = ChangePreview.Confirm(
      "Auto Joint Elements",
      $"Structure and Architecture elements scanned: {elementsToProcess.Length}\n" +
      $"Intersecting pairs to process: {pairs.Count}\n\n" +
      "All six BrateRix cutting rules will be applied.");

    if (!confirmed)
    {
      return Result.Cancelled;
    }

    try
    {
      int joined = 0;
      int orderCorrected = 0;
      int skipped = 0;

      using (Transaction transaction = new(doc, "BrateRix - Auto Joint Elements"))
      {
        transaction.Start();

        foreach ((Element cutting, Element cut) in pairs)
        {
          try
          {
            // A pair that is already joined is not joined again, but its order is still checked
            // below.
            if (!JoinGeometryUtils.AreElementsJoined(doc, cutting, cut))
            {
              JoinGeometryUtils.JoinGeometry(doc, cutting, cut);
              joined++;
            }

            // Makes the element chosen by ResolveRule the cutter, whether the join was just made
            // or existed before.
            if (!JoinGeometryUtils.IsCuttingElementInJoin(doc, cutting, cut))
            {
              JoinGeometryUtils.SwitchJoinOrder(doc, cutting, cut);
              orderCorrected++;
            }
          }
          catch (Autodesk.Revit.Exceptions.ArgumentException)
          {
            // A failing pair is counted and skipped so the remaining pairs still commit in the
            // same transaction.
            skipped++;
          }
          catch (Autodesk.Revit.Exceptions.InvalidOperationException)
          {
            skipped++;
          }
        }

        transaction.Commit();
        TaskDialog.Show("Joint Elements", $"Joined: {joined}\nCorrected cutting order: {orderCorrected}\nSkipped: {skipped}");
      }

      return Result.Succeeded;
    }
    catch (Exception exception)
    {
      message = ErrorLog.Write(exception, "JointElementsCommand");
      return Result.Failed;
    }
  }

  /// <summary>
  /// Returns the pair as (cutting, cut), or null when no enabled rule matches. Rules are tested in
  /// order and the first match wins. For mixed pairs, the element of the higher-priority kind is
  /// placed first whichever way round the pair arrived. For example, a beam first and a column
  /// second matches the third test and returns (column, beam).
  /// </summary>
  private static (Element First, Element Second)? ResolveRule(
    Element first, Element second,
    bool columns, bool beamsToColumns, bool floorsToColumns,
    bool beamsToFloors, bool structureToArchitecture, bool wallsToFinishes)
  {
    if (columns && IsColumn(first) && IsColumn(second))
    {
      // Two columns have no priority between them, so the one earlier in the Min.X sort cuts.
      return (first, second);
    }

    if (beamsToColumns && IsColumn(first) && IsBeam(second))
    {
      return (first, second);
    }

    if (beamsToColumns && IsBeam(first) && IsColumn(second))
    {
      return (second, first);
    }

    if (floorsToColumns && IsColumn(first) && IsStructuralFloor(second))
    {
      return (first, second);
    }

    if (floorsToColumns && IsStructuralFloor(first) && IsColumn(second))
    {
      return (second, first);
    }

    if (beamsToFloors && IsBeam(first) && IsStructuralFloor(second))
    {
      return (first, second);
    }

    if (beamsToFloors && IsStructuralFloor(first) && IsBeam(second))
    {
      return (second, first);
    }

    // Reached only when none of the rules above matched, so this covers any structural element
    // against a wall, a non-structural floor or a ceiling.
    if (structureToArchitecture && IsStructure(first) && IsArchitecture(second))
    {
      return (first, second);
    }

    if (structureToArchitecture && IsArchitecture(first) && IsStructure(second))
    {
      return (second, first);
    }

    if (wallsToFinishes && IsWall(first) && IsArchitectureFloorOrCeiling(second))
    {
      return (first, second);
    }

    if (wallsToFinishes && IsArchitectureFloorOrCeiling(first) && IsWall(second))
    {
      return (second, first);
    }

    return null;
  }

  private static bool IsSupported(Element element) => IsStructure(element) || IsArchitecture(element);
  private static bool IsColumn(Element element) => element.Category?.Id.Value == (long)BuiltInCategory.OST_StructuralColumns;
  private static bool IsBeam(Element element) => element.Category?.Id.Value == (long)BuiltInCategory.OST_StructuralFraming;
  private static bool IsWall(Element element) => element is Wall;

  private static bool IsStructuralFloor(Element element)
  {
    // A floor counts as structural only when its structural parameter exists and reads 1.
    return element is Floor floor && floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.AsInteger() == 1;
  }

  private static bool IsArchitectureFloorOrCeiling(Element element)
  {
    return element is Floor floor && !IsStructuralFloor(floor) || element.Category?.Id.Value == (int)BuiltInCategory.OST_Ceilings;
  }

  private static bool IsStructure(Element element) => IsColumn(element) || IsBeam(element) || IsStructuralFloor(element);
  private static bool IsArchitecture(Element element) => IsWall(element) || IsArchitectureFloorOrCeiling(element);
}
