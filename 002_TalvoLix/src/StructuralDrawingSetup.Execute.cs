/*
 * Creates structural drawings in one transaction: a plan per level, an overall section, a sheet
 * per view with a centred viewport and, optionally, member tags. Levels, members, view family
 * types and title blocks are gathered first, and the command stops before the dialog if any is
 * missing. Every created element gets a "DS:" key through SyncTags. Keep looks a key up in the map
 * read at the start and reuses the element it names. Only newly made views, sheets and tags are
 * counted in the final report.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace TalvoLix;

public sealed partial class StructuralDrawingSetup
{
  /// <summary>
  /// These categories decide both which members are tagged and which members the section box
  /// encloses.
  /// </summary>
  private static readonly BuiltInCategory[] MemberCategories =
    { BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralFoundation };

  /// <summary>
  /// Makes a structural plan for every level, one section through the whole structure, a sheet with
  /// the chosen title block for each of these views and, when asked, tags on the members in each
  /// plan. Everything made is keyed "DS:", so a re-run adds only what is missing.
  /// </summary>
  public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
  {
    Document? doc = Creation.Project(data);
    if (doc == null)
    {
      return Result.Cancelled;
    }

    // Ordered by elevation, so plans and their sheets are created from the lowest level up.
    Level[] levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.ProjectElevation).ToArray();
    List<Element> members = new FilteredElementCollector(doc).WhereElementIsNotElementType()
      .WherePasses(new ElementMulticategoryFilter(MemberCategories)).ToList();
    ViewFamilyType? planType = LevelGenerator.LevelGeneratorCommand.FindVft(doc, ViewFamily.StructuralPlan);
    ViewFamilyType? sectionType = LevelGenerator.LevelGeneratorCommand.FindVft(doc, ViewFamily.Section);
    FamilySymbol[] titleBlocks = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks)
      .WhereElementIsElementType().OfType<FamilySymbol>().ToArray();
    // Any missing prerequisite ends the command before the dialog, with nothing changed.
    if (levels.Length == 0 || members.Count == 0 || planType == null || sectionType == null || titleBlocks.Length == 0)
    {
      TaskDialog.Show("Structural Drawing Setup",
        "Create Levels and structural members, and load structural plan and section view types and a title block first.");
      return Result.Cancelled;
    }

    using SetupForm form = new("Structural Drawing Setup", 480);
    ChoiceField titleBlock = form.Choice("Title block", titleBlocks.Cast<object>());
    CheckField tag = form.Check("Tag structural members in the plans", false);
    form.Note("Creates a structural plan per level, one section through the whole structure and a sheet for each view. The next run adds only what is missing.");
    form.Finish("Create");
    if (form.ShowDialog(new RevitWindow(data.Application.MainWindowHandle)) != System.Windows.Forms.DialogResult.OK)
    {
      return Result.Cancelled;
    }

    try
    {
      // The key map is read once; keys made during this run are unique, so no lookup of them is
      // needed.
      Dictionary<string, ElementId> existing = SyncTags.Find(doc, "DS:");
      int views = 0, sheets = 0, tags = 0;

      // The element made earlier under the key, or a new one from create, named and keyed.
      T Keep<T>(string key, string name, Func<T> create, ref int count) where T : View
      {
        // A key whose element was deleted, or is not of the expected view type, gets a new element
        // under the same key.
        if (existing.TryGetValue(key, out ElementId id) && doc.GetElement(id) is T found)
        {
          return found;
        }

        T made = create();
        made.Name = UniqueViewName(doc, name);
        SyncTags.Set(made, key);
        count++;
        return made;
      }

      using Transaction transaction = new(doc, "TalvoLix - Structural Drawing Setup");
      transaction.Start();

      List<(string Key, View View, string SheetName)> drawings = new();
      foreach (Level level in levels)
      {
        // The level id in the key means a renamed level keeps its plan.
        string key = $"DS:PLAN:{level.Id.Value}";
        ViewPlan plan = Keep(key, $"Structural Plan - {level.Name}", () => ViewPlan.Create(doc, planType.Id, level.Id), ref views);
        drawings.Add((key, plan, $"{level.Name} - Structural Plan"));

        // Plans and sheets are still made when tagging is off.
        if (!tag.Checked)
        {
          continue;
        }

        // Only members whose LevelId equals this level are tagged in its plan.
        foreach (Element member in members.Where(m => m.LevelId == level.Id))
        {
          string tagKey = $"DS:TAG:{plan.Id.Value}:{member.Id.Value}";
          // Tags go at a point-based member's point or at a curve member's midpoint; members with
          // other locations are skipped.
          XYZ? point = member.Location switch
          {
            LocationPoint p => p.Point,
            LocationCurve c => (c.Curve.GetEndPoint(0) + c.Curve.GetEndPoint(1)) / 2,
            _ => null
          };
          // The plan id is part of the key, so a plan made anew on this run gets fresh tags.
          if (point == null || existing.ContainsKey(tagKey))
          {
            continue;
          }

          IndependentTag memberTag = IndependentTag.Create(doc, plan.Id, new Reference(member), false,
            TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, point);
          SyncTags.Set(memberTag, tagKey);
          tags++;
        }
      }

      // The section is keyed once, so later runs keep the first box even if the members have since
      // changed.
      ViewSection section = Keep("DS:SECTION", "Structural Section - Overall",
        () => ViewSection.CreateSection(doc, sectionType.Id, SectionBox(members)), ref views);
      drawings.Add(("DS:SECTION", section, "Overall - Structural Section"));

      foreach ((string key, View view, string sheetName) in drawings)
      {
        // Sheet keys come from view keys, e.g. "DS:PLAN:42" gives "DS:SHEET:PLAN:42" and
        // "DS:SECTION" gives "DS:SHEET:SECTION"; the chosen title block applies only to new
        // sheets.
        ViewSheet sheet = Keep(key.Replace("DS:", "DS:SHEET:"), sheetName,
          () => ViewSheet.Create(doc, ((FamilySymbol)titleBlock.SelectedItem!).Id), ref sheets);
        // A view already placed cannot be added again, so a re-run adds no second viewport.
        if (Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
        {
          // The viewport is centred on the sheet outline.
          Viewport.Create(doc, sheet.Id, view.Id,
            new XYZ((sheet.Outline.Min.U + sheet.Outline.Max.U) / 2, (sheet.Outline.Min.V + sheet.Outline.Max.V) / 2, 0));
        }
      }

      transaction.Commit();
      TaskDialog.Show("Structural Drawing Setup",
        $"Views created: {views}\nSheets created: {sheets}\nTags created: {tags}\n\nViews, sheets and tags made by earlier runs were kept.");
      return Result.Succeeded;
    }
    catch (Exception exception)
    {
      // The transaction was never committed, so disposing it rolls back everything made in this
      // run.
      message = ErrorLog.Write(exception, nameof(StructuralDrawingSetup));
      TaskDialog.Show("Structural Drawing Setup", exception.Message);
      return Result.Failed;
    }
  }

  /// <summary>
  /// The box of all members, 1500 mm larger on every side, seen from the front: the section plane
  /// runs along world X through the middle of the structure, and its depth reaches both sides.
  /// </summary>
  private static BoundingBoxXYZ SectionBox(IEnumerable<Element> members)
  {
    // Members without a bounding box are left out of the extents.
    List<BoundingBoxXYZ> boxes = members.Select(m => m.get_BoundingBox(null)).OfType<BoundingBoxXYZ>().ToList();
    XYZ min = new(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z));
    XYZ max = new(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z));
    XYZ half = (max - min) / 2;
    double margin = Creation.Millimeters(1500);
    // Local Y is the height (world Z) and local Z the depth (world Y). Example: extents of 40 × 20
    // × 30 ft give halves 20, 10 and 15. With the 1500 mm margin of about 4.92 ft, the box spans X
    // ±24.92, Y ±19.92 and Z ±14.92.
    return new BoundingBoxXYZ
    {
      Transform = new TransformWrapper((min + max) / 2).Value,
      Min = new XYZ(-half.X - margin, -half.Z - margin, -half.Y - margin),
      Max = new XYZ(half.X + margin, half.Z + margin, half.Y + margin)
    };
  }
}
