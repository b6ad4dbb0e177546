// Part of the stand-in for Revit's API (added for part 012): extensible storage — schemas kept
// for the session, entities of simple fields stored on elements (set under a transaction).
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public = 1, Vendor = 2, Application = 3 }

    public partial class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registradas = new Dictionary<Guid, Schema>();
        internal readonly Dictionary<string, Type> campos = new Dictionary<string, Type>();
        internal Schema(Guid guid, string nome) { GUID = guid; SchemaName = nome; }

        public Guid GUID { get; }
        public string SchemaName { get; }
        public string VendorId { get; internal set; }
        public string Documentation { get; internal set; }
        public AccessLevel ReadAccessLevel { get; internal set; } = AccessLevel.Public;
        public AccessLevel WriteAccessLevel { get; internal set; } = AccessLevel.Public;

        public static Schema Lookup(Guid guid) { lock (Registradas) return Registradas.TryGetValue(guid, out var s) ? s : null; }

        internal static Schema Registrar(Schema s)
        {
            lock (Registradas)
            {
                if (Registradas.ContainsKey(s.GUID)) throw new Autodesk.Revit.Exceptions.InvalidOperationException($"O esquema {s.GUID} já existe.");
                return Registradas[s.GUID] = s;
            }
        }
    }

    public partial class FieldBuilder
    {
        internal FieldBuilder(string nome) { Nome = nome; }
        internal string Nome { get; }
        /// <summary>
        /// The documentation is ignored in this stub, unlike Revit, which keeps it on the field.
        /// </summary>
        public FieldBuilder SetDocumentation(string documentation) => this;
    }

    public partial class SchemaBuilder
    {
        private readonly Guid guid;
        private string nome, vendor, doc;
        private AccessLevel leitura = AccessLevel.Public, escrita = AccessLevel.Public;
        private readonly Dictionary<string, Type> campos = new Dictionary<string, Type>();

        public SchemaBuilder(Guid guid) { this.guid = guid; }
        public SchemaBuilder SetSchemaName(string schemaName) { nome = schemaName; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel) { leitura = readAccessLevel; return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel) { escrita = writeAccessLevel; return this; }
        public SchemaBuilder SetVendorId(string vendorId) { vendor = vendorId; return this; }
        public SchemaBuilder SetDocumentation(string documentation) { doc = documentation; return this; }

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
        {
            if (campos.ContainsKey(fieldName)) throw new Autodesk.Revit.Exceptions.ArgumentException($"O campo '{fieldName}' já existe.");
            campos[fieldName] = fieldType;
            return new FieldBuilder(fieldName);
        }

        public Schema Finish()
        {
            if (string.IsNullOrEmpty(nome)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("O esquema precisa de um nome.");
            var s = new Schema(guid, nome) { VendorId = vendor, Documentation = doc, ReadAccessLevel = leitura, WriteAccessLevel = escrita };
            foreach (var kv in campos) s.campos[kv.Key] = kv.Value;
            return Schema.Registrar(s);
        }
    }

    public partial class Entity
    {
        internal readonly Dictionary<string, object> valores = new Dictionary<string, object>();
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Entity(Entity other) { Schema = other.Schema; foreach (var kv in other.valores) valores[kv.Key] = kv.Value; }

        public Schema Schema { get; }
        public bool IsValid() => Schema != null;

        private Type Campo(string nome) =>
            Schema != null && Schema.campos.TryGetValue(nome, out var t) ? t
                : throw new Autodesk.Revit.Exceptions.ArgumentException($"O campo '{nome}' não existe no esquema.");

        /// <summary>
        /// No unit is asked for here. Revit requires a unit argument for measurable fields such as
        /// double, and throws without one.
        /// </summary>
        public void Set<FieldType>(string fieldName, FieldType value)
        {
            if (Campo(fieldName) != typeof(FieldType)) throw new Autodesk.Revit.Exceptions.ArgumentException($"O campo '{fieldName}' é de outro tipo.");
            valores[fieldName] = value;
        }

        public FieldType Get<FieldType>(string fieldName)
        {
            if (Campo(fieldName) != typeof(FieldType)) throw new Autodesk.Revit.Exceptions.ArgumentException($"O campo '{fieldName}' é de outro tipo.");
            return valores.TryGetValue(fieldName, out var v) ? (FieldType)v : default;
        }
    }
}

namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.DB.ExtensibleStorage;

    public partial class Element
    {
        private readonly Dictionary<Guid, Entity> entidades = new Dictionary<Guid, Entity>();

        /// <summary>The element's entity of the schema; an invalid one when it has none.</summary>
        public Entity GetEntity(Schema schema) => entidades.TryGetValue(schema.GUID, out var e) ? new Entity(e) : new Entity();

        public void SetEntity(Entity entity)
        {
            // The schema's write access level is not checked here, unlike Revit, which refuses
            // writes the level does not allow.
            if (entity == null || !entity.IsValid()) throw new Autodesk.Revit.Exceptions.ArgumentException("Entidade inválida.");
            Document?.ExigirTransacao();
            bool tinha = entidades.TryGetValue(entity.Schema.GUID, out var antes);
            entidades[entity.Schema.GUID] = new Entity(entity);
            Document?.RegistrarDesfazer(() => { if (tinha) entidades[entity.Schema.GUID] = antes; else entidades.Remove(entity.Schema.GUID); });
        }
    }
}
