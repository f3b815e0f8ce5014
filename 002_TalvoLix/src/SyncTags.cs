/*
 * Attaches one string key to Revit elements through extensible storage and looks elements up by
 * that key. Set creates the schema on its first write, while Find and Read return empty or null
 * until it exists, so nothing is found before some key has been set. The key builders based on
 * Number give fixed text for coordinates, so the same geometry produces the same key.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalvoLix;

static class SyncTags
{
    private static readonly Guid SchemaId = new("5A7F65E4-126D-4C3B-A38D-A9BCE6579D41");
    private const string FieldName = "GeneratorKey";
    public static Dictionary<string, ElementId> Find(Document doc, params string[] prefixes)
    {
        Dictionary<string, ElementId> values = new(StringComparer.Ordinal);
        if (Schema.Lookup(SchemaId) == null) return values;
        foreach (var element in new FilteredElementCollector(doc).WhereElementIsNotElementType().WherePasses(new ExtensibleStorageFilter(SchemaId)))
        {
            var tag = Read(element);
            // With no prefixes every tagged element is kept. If two elements carry the same key,
            // the later one in collector order replaces the earlier.
            if (tag != null && (prefixes.Length == 0 || prefixes.Any(tag.StartsWith))) values[tag] = element.Id;
        }
        return values;
    }
    public static void Set(Element element, string key)
    {
        var schema = GetSchema(); Entity entity = new(schema); entity.Set(schema.GetField(FieldName), key); element.SetEntity(entity);
    }
    public static string Read(Element element)
    {
        var schema = Schema.Lookup(SchemaId); if (schema == null) return null;
        var entity = element.GetEntity(schema); return entity.IsValid() ? entity.Get<string>(schema.GetField(FieldName)) : null;
    }
    /// <summary>
    /// Rounds to six decimals and drops trailing zeros in invariant culture, so 2.50000004 becomes
    /// "2.5" whatever the user's locale.
    /// </summary>
    public static string Number(double value) => Math.Round(value, 6).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
    public static string LineKey(string kind, XYZ a, XYZ b) => $"{kind}:{Number(a.X)}:{Number(a.Y)}:{Number(a.Z)}:{Number(b.X)}:{Number(b.Y)}:{Number(b.Z)}";
    public static string LevelKey(string name, double elevation) => "LV:" + Number(elevation) + ":" + name.Trim().ToUpperInvariant();
    public static string NewLevelKey() => $"LV:{Guid.NewGuid():N}";
    public static string NewStructureLevelKey() => $"LV:STR:{Guid.NewGuid():N}";
    private static Schema GetSchema()
    {
        var schema = Schema.Lookup(SchemaId); if (schema != null) return schema;
        SchemaBuilder builder = new(SchemaId); builder.SetSchemaName("TalvoLixStructuralFrameElement"); builder.SetVendorId("DALNEVEX");
        builder.SetReadAccessLevel(AccessLevel.Public); builder.SetWriteAccessLevel(AccessLevel.Public); builder.AddSimpleField(FieldName, typeof(string));
        return builder.Finish();
    }
}
