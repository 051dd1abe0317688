// Stand-in for Revit's API (extensible storage): only the members the add-ins call. Schemas live for the session;
// each element keeps a copy of the entity set on it, in memory, until it is replaced.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public }

    public class Field
    {
        internal Field(string name, Type valueType, bool isArray) { FieldName = name; ValueType = valueType; IsArray = isArray; }
        public string FieldName { get; }
        public Type ValueType { get; }
        internal bool IsArray { get; }
    }

    public class FieldBuilder
    {
        internal FieldBuilder(Field field) { Field = field; }
        internal Field Field { get; }
        public FieldBuilder SetDocumentation(string documentation) => this;
    }

    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registered = new();
        private readonly List<Field> _fields;

        internal Schema(Guid guid, List<Field> fields) { GUID = guid; _fields = fields; }

        public Guid GUID { get; }

        /// <summary>The session's schema with that guid, or null.</summary>
        public static Schema Lookup(Guid guid)
        {
            lock (Registered) return Registered.TryGetValue(guid, out var s) ? s : null;
        }

        public Field GetField(string fieldName) => _fields.FirstOrDefault(f => f.FieldName == fieldName);

        internal static Schema Register(Schema schema)
        {
            lock (Registered)
            {
                if (Registered.ContainsKey(schema.GUID))
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("A schema with this GUID already exists.");
                Registered[schema.GUID] = schema;
            }
            return schema;
        }
    }

    public class SchemaBuilder
    {
        private readonly Guid _guid;
        private readonly List<FieldBuilder> _fields = new();
        private string _name;

        public SchemaBuilder(Guid guid) { _guid = guid; }

        public SchemaBuilder SetSchemaName(string schemaName) { _name = schemaName; return this; }
        public SchemaBuilder SetVendorId(string vendorId) => this;
        public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel) => this;
        public SchemaBuilder SetDocumentation(string documentation) => this;

        public FieldBuilder AddArrayField(string fieldName, Type fieldType) => Add(new Field(fieldName, fieldType, true));

        private FieldBuilder Add(Field field)
        {
            if (_fields.Any(f => f.Field.FieldName == field.FieldName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A field named " + field.FieldName + " already exists.");
            var builder = new FieldBuilder(field);
            _fields.Add(builder);
            return builder;
        }

        /// <summary>Registers the schema for the session; a guid registered before is refused.</summary>
        public Schema Finish()
        {
            if (string.IsNullOrEmpty(_name)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The schema has no name.");
            return Schema.Register(new Schema(_guid, _fields.Select(f => f.Field).ToList()));
        }
    }

    /// <summary>The values of one schema's fields; an Entity without a schema is invalid.</summary>
    public class Entity
    {
        private readonly Dictionary<string, object> _values = new();

        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }

        internal Entity(Entity source) : this(source.Schema)
        {
            foreach (var kv in source._values) _values[kv.Key] = Copy(kv.Value);
        }

        public Schema Schema { get; }
        public bool IsValid() => Schema != null;

        public void Set<FieldType>(string fieldName, FieldType value) => _values[FieldOf(fieldName).FieldName] = Copy(value);

        /// <summary>The field's value; an array field never set reads as an empty list.</summary>
        public FieldType Get<FieldType>(string fieldName)
        {
            Field field = FieldOf(fieldName);
            if (_values.TryGetValue(field.FieldName, out var v)) return (FieldType)Copy(v);
            if (field.IsArray) return (FieldType)Activator.CreateInstance(typeof(List<>).MakeGenericType(field.ValueType));
            return default;
        }

        private Field FieldOf(string fieldName) =>
            (Schema ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The entity is not valid.")).GetField(fieldName)
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The schema has no field named " + fieldName + ".");

        /// <summary>Stored lists are copied, so the caller's list and the stored data stay apart.</summary>
        private static object Copy(object value) =>
            value is System.Collections.IList list && value.GetType().IsGenericType
                ? Activator.CreateInstance(typeof(List<>).MakeGenericType(value.GetType().GetGenericArguments()[0]), list)
                : value;
    }

    /// <summary>An element that only holds extensible-storage data.</summary>
    public class DataStorage : Element
    {
        private DataStorage() { }
        public static DataStorage Create(Document document) => document.Create(new DataStorage());
    }
}

namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.DB.ExtensibleStorage;

    public partial class Element
    {
        private readonly Dictionary<Guid, Entity> _entities = new();

        /// <summary>A copy of the entity of <paramref name="schema"/> set on the element, or an invalid entity.</summary>
        public Entity GetEntity(Schema schema) => _entities.TryGetValue(schema.GUID, out var e) ? new Entity(e) : new Entity();

        /// <summary>Stores a copy of the entity, replacing the one of its schema.</summary>
        public void SetEntity(Entity entity)
        {
            if (!entity.IsValid()) throw new Autodesk.Revit.Exceptions.ArgumentException("The entity is not valid.");
            Guid key = entity.Schema.GUID;
            bool had = _entities.TryGetValue(key, out var old);
            Change(() => { if (had) _entities[key] = old; else _entities.Remove(key); });
            _entities[key] = new Entity(entity);
        }
    }
}
