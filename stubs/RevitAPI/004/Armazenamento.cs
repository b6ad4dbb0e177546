// Part of the stand-in for Revit's API (added for part 004; the same shape as part 008's):
// (Autodesk.Revit.DB.ExtensibleStorage): schemas registered for the session
// by GUID, entities kept on elements (set under a transaction, undone by a rollback) and the filter
// that finds elements carrying an entity of a schema. Entities live in memory only (not in the JSON form).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public = 1, Vendor = 2, Application = 3 }

    public partial class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registrados = new Dictionary<Guid, Schema>();
        internal readonly Dictionary<string, Type> campos;

        internal Schema(Guid guid, string nome, Dictionary<string, Type> c) { GUID = guid; SchemaName = nome; campos = c; }

        public Guid GUID { get; }
        public string SchemaName { get; }

        public static Schema Lookup(Guid guid) { lock (Registrados) return Registrados.TryGetValue(guid, out var s) ? s : null; }

        internal static Schema Registrar(Schema s)
        {
            lock (Registrados)
            {
                if (Registrados.ContainsKey(s.GUID))
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException($"O esquema {s.GUID} já existe.");
                return Registrados[s.GUID] = s;
            }
        }
    }

    public partial class FieldBuilder
    {
        internal FieldBuilder(string nome) { Nome = nome; }
        internal string Nome { get; }
    }

    public partial class SchemaBuilder
    {
        private readonly Guid guid;
        private string nome;
        private readonly Dictionary<string, Type> campos = new Dictionary<string, Type>();

        public SchemaBuilder(Guid guid) { this.guid = guid; }

        public SchemaBuilder SetSchemaName(string schemaName) { nome = schemaName; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel access) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel access) => this;

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
        {
            if (campos.ContainsKey(fieldName)) throw new Autodesk.Revit.Exceptions.ArgumentException($"O campo '{fieldName}' já existe.");
            campos[fieldName] = fieldType;
            return new FieldBuilder(fieldName);
        }

        public Schema Finish()
        {
            if (string.IsNullOrEmpty(nome)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("O esquema precisa de um nome.");
            return Schema.Registrar(new Schema(guid, nome, new Dictionary<string, Type>(campos)));
        }
    }

    public partial class Entity
    {
        private readonly Dictionary<string, object> valores = new Dictionary<string, object>();

        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        internal Entity(Entity outra) { Schema = outra.Schema; foreach (var kv in outra.valores) valores[kv.Key] = kv.Value; }

        public Schema Schema { get; }
        public bool IsValid() => Schema != null;

        public void Set<FieldType>(string fieldName, FieldType value)
        {
            if (Schema == null || !Schema.campos.TryGetValue(fieldName, out var t))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"O campo '{fieldName}' não existe no esquema.");
            if (t != typeof(FieldType)) throw new Autodesk.Revit.Exceptions.ArgumentException($"O campo '{fieldName}' é do tipo {t.Name}.");
            valores[fieldName] = value;
        }

        public FieldType Get<FieldType>(string fieldName)
        {
            if (Schema == null || !Schema.campos.TryGetValue(fieldName, out var t))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"O campo '{fieldName}' não existe no esquema.");
            if (t != typeof(FieldType)) throw new Autodesk.Revit.Exceptions.ArgumentException($"O campo '{fieldName}' é do tipo {t.Name}.");
            return valores.TryGetValue(fieldName, out var v) ? (FieldType)v : default;
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        private readonly Dictionary<Guid, Entity> entidades = new Dictionary<Guid, Entity>();

        public void SetEntity(Entity entity)
        {
            if (entity == null || !entity.IsValid()) throw new Autodesk.Revit.Exceptions.ArgumentException("A entidade não é válida.");
            Document?.ExigirTransacao();
            var guid = entity.Schema.GUID;
            bool tinha = entidades.TryGetValue(guid, out var antes);
            entidades[guid] = new Entity(entity);
            Document?.RegistrarDesfazer(() => { if (tinha) entidades[guid] = antes; else entidades.Remove(guid); });
        }

        /// <summary>The element's entity of this schema; an invalid entity when it has none.</summary>
        public Entity GetEntity(Schema schema) =>
            entidades.TryGetValue(schema.GUID, out var e) ? new Entity(e) : new Entity();

        internal bool TemEntidade(Guid guid) => entidades.ContainsKey(guid);
    }

    public partial class ExtensibleStorageFilter : ElementFilter
    {
        private readonly Guid guid;
        public ExtensibleStorageFilter(Guid schemaGuid) { guid = schemaGuid; }
        internal override bool Testa(Element e) => e.TemEntidade(guid);
    }
}
