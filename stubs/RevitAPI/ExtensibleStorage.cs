// Stand-in for Revit's API: extensible storage (schemas, fields, entities on elements).
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public }

    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> registry = new();
        private readonly Dictionary<string, Field> fields;
        internal Schema(Guid guid, string name, IEnumerable<Field> fields)
        {
            GUID = guid; SchemaName = name; this.fields = fields.ToDictionary(f => f.FieldName);
        }
        internal Guid GUID { get; }
        internal string SchemaName { get; }
        /// <summary>The session-wide registry, as schemas live in the application, not in one document.</summary>
        public static Schema? Lookup(Guid guid) { lock (registry) return registry.TryGetValue(guid, out var s) ? s : null; }
        internal static Schema Register(Schema s) { lock (registry) return registry.TryGetValue(s.GUID, out var old) ? old : registry[s.GUID] = s; }
        public Field? GetField(string name) => fields.TryGetValue(name, out var f) ? f : null;
    }

    public class Field
    {
        internal Field(string name, Type type) { FieldName = name; ValueType = type; }
        public string FieldName { get; }
        internal Type ValueType { get; }
    }

    public class SchemaBuilder
    {
        private readonly Guid guid;
        private readonly List<Field> fields = new();
        private string name = "";
        public SchemaBuilder(Guid guid) { this.guid = guid; }
        public void SetSchemaName(string schemaName) => name = schemaName;
        /// <summary>
        /// This and the two access-level setters ignore their argument; Revit's builder records the
        /// vendor id and access levels.
        /// </summary>
        public void SetVendorId(string vendorId) { }
        public void SetReadAccessLevel(AccessLevel level) { }
        public void SetWriteAccessLevel(AccessLevel level) { }
        public void AddSimpleField(string fieldName, Type type) => fields.Add(new Field(fieldName, type));
        public Schema Finish() => Schema.Register(new Schema(guid, name, fields));
    }

    public class Entity
    {
        internal readonly Dictionary<string, object?> Values = new();
        internal Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        internal Entity(Entity other) { Schema = other.Schema; Values = new(other.Values); }
        public Schema? Schema { get; }
        public bool IsValid() => Schema != null;
        /// <summary>
        /// A missing value or one of another type gives the default here, and Set does not check
        /// the field's type; Revit checks both and throws.
        /// </summary>
        public T Get<T>(Field field) => Values.TryGetValue(field.FieldName, out var v) && v is T t ? t : default!;
        public void Set<T>(Field field, T value) => Values[field.FieldName] = value;
    }

    /// <summary>Passes elements that carry an entity of the schema.</summary>
    public class ExtensibleStorageFilter : ElementFilter
    {
        private readonly Guid guid;
        public ExtensibleStorageFilter(Guid schemaGuid) { guid = schemaGuid; }
        internal override bool Passes(Element e) => e.Entities.ContainsKey(guid);
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        internal Dictionary<Guid, Entity> Entities = new();
        public Entity GetEntity(Schema schema) => Entities.TryGetValue(schema.GUID, out var e) ? new Entity(e) : new Entity();
        public void SetEntity(Entity entity)
        {
            if (entity.Schema == null) throw new Exceptions.ArgumentException("The entity is not valid.");
            Entities[entity.Schema.GUID] = new Entity(entity);
        }
    }
}
