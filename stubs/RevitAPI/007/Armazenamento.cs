// Part of the stand-in for Revit's API (Autodesk.Revit.DB.ExtensibleStorage): schemas registered for
// the session, entities kept per element (set in a transaction, undone by rollback), saved in the
// JSON model form under "entities" and read back (registering the schema, as opening a model does).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public = 1, Vendor = 2, Application = 3 }

    public partial class Field
    {
        internal Field(string nome, Type tipo) { FieldName = nome; ValueType = tipo; }
        public string FieldName { get; }
        public Type ValueType { get; }
    }

    public partial class FieldBuilder
    {
        internal FieldBuilder() { }
    }

    public partial class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registro = new Dictionary<Guid, Schema>();
        internal readonly List<Field> campos = new List<Field>();

        internal Schema(Guid guid) { GUID = guid; }
        public Guid GUID { get; }
        public string SchemaName { get; internal set; }
        public string VendorId { get; internal set; }
        public string Documentation { get; internal set; }
        public AccessLevel ReadAccessLevel { get; internal set; } = AccessLevel.Public;
        public AccessLevel WriteAccessLevel { get; internal set; } = AccessLevel.Public;

        public static Schema Lookup(Guid guid) { lock (Registro) return Registro.TryGetValue(guid, out var s) ? s : null; }
        public Field GetField(string fieldName) => campos.FirstOrDefault(f => f.FieldName == fieldName);

        internal static Schema Registrar(Schema s)
        {
            lock (Registro)
            {
                if (Registro.ContainsKey(s.GUID)) throw new Autodesk.Revit.Exceptions.InvalidOperationException($"O schema {s.GUID} já existe.");
                Registro[s.GUID] = s;
            }
            return s;
        }
    }

    public partial class SchemaBuilder
    {
        private readonly Schema s;
        public SchemaBuilder(Guid guid) { s = new Schema(guid); }
        public SchemaBuilder SetSchemaName(string schemaName) { s.SchemaName = schemaName; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel) { s.ReadAccessLevel = readAccessLevel; return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel) { s.WriteAccessLevel = writeAccessLevel; return this; }
        public SchemaBuilder SetVendorId(string vendorId) { s.VendorId = vendorId; return this; }
        public SchemaBuilder SetDocumentation(string documentation) { s.Documentation = documentation; return this; }
        public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
        {
            if (s.GetField(fieldName) != null) throw new Autodesk.Revit.Exceptions.ArgumentException($"O campo '{fieldName}' já existe.");
            s.campos.Add(new Field(fieldName, fieldType));
            return new FieldBuilder();
        }
        public Schema Finish()
        {
            if (string.IsNullOrEmpty(s.SchemaName)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("O schema precisa de um nome.");
            return Schema.Registrar(s);
        }
    }

    public partial class Entity
    {
        internal readonly Dictionary<string, object> valores = new Dictionary<string, object>();

        public Entity() { }
        public Entity(Schema schema) { Schema = schema ?? throw new Autodesk.Revit.Exceptions.ArgumentException("Falta o schema."); }
        public Entity(Entity other) { Schema = other.Schema; foreach (var kv in other.valores) valores[kv.Key] = kv.Value; }

        public Schema Schema { get; }
        public Guid SchemaGUID => Schema?.GUID ?? Guid.Empty;
        public bool IsValid() => Schema != null;

        private Field Campo(string nome, Type tipo)
        {
            if (Schema == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A entidade não é válida.");
            var f = Schema.GetField(nome) ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"O schema não tem o campo '{nome}'.");
            if (f.ValueType != tipo) throw new Autodesk.Revit.Exceptions.ArgumentException($"O campo '{nome}' não é {tipo.Name}.");
            return f;
        }

        public void Set<FieldType>(string fieldName, FieldType value) { Campo(fieldName, typeof(FieldType)); valores[fieldName] = value; }

        public FieldType Get<FieldType>(string fieldName)
        {
            Campo(fieldName, typeof(FieldType));
            if (valores.TryGetValue(fieldName, out var v)) return (FieldType)v;
            return typeof(FieldType) == typeof(string) ? (FieldType)(object)"" : default;
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        internal readonly Dictionary<Guid, Entity> entidades = new Dictionary<Guid, Entity>();

        public Entity GetEntity(Schema schema) =>
            schema != null && entidades.TryGetValue(schema.GUID, out var e) ? new Entity(e) : new Entity();

        public void SetEntity(Entity entity)
        {
            if (entity == null || !entity.IsValid()) throw new Autodesk.Revit.Exceptions.ArgumentException("A entidade não é válida.");
            Document?.ExigirTransacao();
            var g = entity.SchemaGUID;
            bool tinha = entidades.TryGetValue(g, out var antes);
            entidades[g] = new Entity(entity);
            Document?.RegistrarDesfazer(() => { if (tinha) entidades[g] = antes; else entidades.Remove(g); });
        }

        // ----- JSON: "entities": [{"schema", "name", "fields": {name: string}}] -----

        internal static void LerEntidades(Element e, JsonObject o)
        {
            foreach (JsonObject j in o["entities"]?.AsArray() ?? new JsonArray())
            {
                var g = Guid.Parse((string)j["schema"]);
                var campos = j["fields"] as JsonObject ?? new JsonObject();
                var s = Schema.Lookup(g);
                if (s == null)
                {
                    var b = new SchemaBuilder(g);
                    b.SetSchemaName((string)j["name"] ?? "Schema");
                    foreach (var kv in campos) b.AddSimpleField(kv.Key, typeof(string));
                    s = b.Finish();
                }
                var ent = new Entity(s);
                foreach (var kv in campos) ent.valores[kv.Key] = (string)kv.Value;
                e.entidades[g] = ent;
            }
        }

        internal static void GravarEntidades(Element e, JsonObject o)
        {
            if (e.entidades.Count == 0) return;
            o["entities"] = new JsonArray(e.entidades.Values.Select(ent =>
            {
                var campos = new JsonObject();
                foreach (var kv in ent.valores) campos[kv.Key] = kv.Value?.ToString();
                return (JsonNode)new JsonObject { ["schema"] = ent.SchemaGUID.ToString(), ["name"] = ent.Schema.SchemaName, ["fields"] = campos };
            }).ToArray());
        }
    }
}
