// Part of the stand-in for Revit's API: definitions and their data types, shared-parameter files
// (Revit's tab-separated text form), project parameters (ParameterElement, SharedParameterElement)
// and their category bindings (BindingMap). A binding lives on its parameter element, so the map is
// read from the model, and binding adds the parameter to every element (or type) of its categories.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
    public abstract partial class Definition
    {
        internal ForgeTypeId TipoDeDado { get; set; }
        public ForgeTypeId GetDataType() => TipoDeDado ?? new ForgeTypeId();
    }

    public partial class InternalDefinition
    {
        /// <summary>Stand-in only: the project parameter this definition belongs to.</summary>
        internal ParameterElement Elemento { get; set; }

        public ElementId Id => Elemento?.Id
            ?? (BuiltInParameter != BuiltInParameter.INVALID ? new ElementId(BuiltInParameter) : ElementId.InvalidElementId);

        public ForgeTypeId GetGroupTypeId() => Elemento?.Grupo ?? new ForgeTypeId();

        public ICollection<ElementId> SetAllowVaryBetweenGroups(Document document, bool allowVaryBetweenGroups)
        {
            document.ExigirTransacao();
            bool antes = VariesAcrossGroups;
            VariesAcrossGroups = allowVaryBetweenGroups;
            document.RegistrarDesfazer(() => VariesAcrossGroups = antes);
            return new List<ElementId>();
        }
    }

    public partial class Parameter
    {
        /// <summary>Stand-in only: an element's value of a project parameter.</summary>
        internal Parameter(Element dono, InternalDefinition definicao, StorageType tipo, Guid guid, ElementId id)
        {
            Element = dono;
            Definition = definicao;
            StorageType = tipo;
            GUID = guid;
            Id = id;
        }
    }

    // ----- shared-parameter files -----

    public partial class ExternalDefinition : Definition
    {
        internal ExternalDefinition() { }
        public Guid GUID { get; internal set; }
        public bool Visible { get; internal set; } = true;
        public string Description { get; internal set; } = "";
        public DefinitionGroup OwnerGroup { get; internal set; }
    }

    public partial class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; Type = dataType; }
        public string Name { get; set; }
        public ForgeTypeId Type { get; set; }
        public Guid GUID { get; set; } = Guid.Empty;
        public bool Visible { get; set; } = true;
        public string Description { get; set; } = "";
    }

    /// <summary>A shared-parameter file; every change is written back to it at once.</summary>
    public partial class DefinitionFile
    {
        private static readonly Dictionary<string, ForgeTypeId> Tipos = new Dictionary<string, ForgeTypeId>
        {
            ["TEXT"] = SpecTypeId.String.Text, ["NUMBER"] = SpecTypeId.Number,
            ["YESNO"] = SpecTypeId.Boolean.YesNo, ["LENGTH"] = SpecTypeId.Length,
        };

        internal DefinitionFile(string caminho)
        {
            Filename = caminho;
            Groups = new DefinitionGroups(this);
            var grupos = new Dictionary<string, DefinitionGroup>();
            foreach (var linha in File.ReadAllLines(caminho))
            {
                var c = linha.Split('\t');
                if (c[0] == "GROUP" && c.Length >= 3) grupos[c[1]] = Groups.Novo(c[2]);
                else if (c[0] == "PARAM" && c.Length >= 7 && grupos.TryGetValue(c[5], out var g))
                    g.Definitions.Nova(new ExternalDefinition
                    {
                        GUID = Guid.Parse(c[1]), Name = c[2],
                        TipoDeDado = Tipos.TryGetValue(c[3], out var t) ? t : new ForgeTypeId(c[3]),
                        Visible = c[6] == "1", Description = c.Length > 7 ? c[7] : "",
                    });
            }
        }

        public string Filename { get; }
        public DefinitionGroups Groups { get; }

        internal void Gravar()
        {
            var l = new List<string>
            {
                "# This is a Revit shared parameter file.", "# Do not edit manually.",
                "*META\tVERSION\tMINVERSION", "META\t2\t1", "*GROUP\tID\tNAME",
            };
            var grupos = Groups.Cast<DefinitionGroup>().ToList();
            for (int i = 0; i < grupos.Count; i++) l.Add($"GROUP\t{i + 1}\t{grupos[i].Name}");
            l.Add("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE");
            for (int i = 0; i < grupos.Count; i++)
                foreach (ExternalDefinition d in grupos[i].Definitions)
                {
                    var tipo = Tipos.FirstOrDefault(k => k.Value == d.GetDataType()).Key ?? d.GetDataType().TypeId;
                    l.Add($"PARAM\t{d.GUID}\t{d.Name}\t{tipo}\t\t{i + 1}\t{(d.Visible ? 1 : 0)}\t{d.Description}\t1\t0");
                }
            File.WriteAllLines(Filename, l);
        }
    }

    public partial class DefinitionGroups : IEnumerable
    {
        private readonly DefinitionFile arquivo;
        private readonly List<DefinitionGroup> grupos = new List<DefinitionGroup>();
        internal DefinitionGroups(DefinitionFile f) { arquivo = f; }

        internal DefinitionGroup Novo(string nome)
        {
            var g = new DefinitionGroup(arquivo, nome);
            grupos.Add(g);
            return g;
        }

        public DefinitionGroup Create(string name)
        {
            if (grupos.Any(g => g.Name == name)) throw new Autodesk.Revit.Exceptions.ArgumentException($"O grupo '{name}' já existe.");
            var g = Novo(name);
            arquivo.Gravar();
            return g;
        }

        public int Size => grupos.Count;
        public DefinitionGroup this[string name] => grupos.FirstOrDefault(g => g.Name == name);
        public IEnumerator GetEnumerator() => grupos.GetEnumerator();
    }

    public partial class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile f, string nome) { Name = nome; Definitions = new Definitions(f, this); }
        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public partial class Definitions : IEnumerable
    {
        private readonly DefinitionFile arquivo;
        private readonly DefinitionGroup grupo;
        private readonly List<ExternalDefinition> lista = new List<ExternalDefinition>();
        internal Definitions(DefinitionFile f, DefinitionGroup g) { arquivo = f; grupo = g; }

        internal void Nova(ExternalDefinition d) { d.OwnerGroup = grupo; lista.Add(d); }

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (lista.Any(d => d.Name == options.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"O parâmetro '{options.Name}' já existe no grupo.");
            var d = new ExternalDefinition
            {
                Name = options.Name, TipoDeDado = options.Type, Visible = options.Visible, Description = options.Description ?? "",
                GUID = options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID,
            };
            Nova(d);
            arquivo.Gravar();
            return d;
        }

        public int Size => lista.Count;
        public Definition this[string name] => lista.FirstOrDefault(d => d.Name == name);
        public IEnumerator GetEnumerator() => lista.GetEnumerator();
    }

    // ----- bindings -----

    public abstract partial class Binding { }

    public abstract partial class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories ?? new CategorySet(); }
        public CategorySet Categories { get; set; }
    }

    public partial class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    public partial class TypeBinding : ElementBinding
    {
        public TypeBinding(CategorySet categories) : base(categories) { }
    }

    public partial class CategorySet : IEnumerable
    {
        private readonly List<Category> lista = new List<Category>();
        public CategorySet() { }
        public bool Insert(Category item)
        {
            if (item == null || Contains(item)) return false;
            lista.Add(item);
            return true;
        }
        public bool Contains(Category item) => item != null && lista.Any(c => c.Id == item.Id);
        public int Size => lista.Count;
        public bool IsEmpty => lista.Count == 0;
        public IEnumerator GetEnumerator() => lista.GetEnumerator();
    }

    public partial class Category
    {
        public bool AllowsBoundParameters => BuiltInCategory != BuiltInCategory.INVALID;
    }

    public partial class Document
    {
        public BindingMap ParameterBindings => new BindingMap(this);
    }

    /// <summary>The project's parameter bindings, read from its parameter elements.</summary>
    public partial class BindingMap : IEnumerable
    {
        private readonly Document doc;
        internal BindingMap(Document d) { doc = d; }

        private List<ParameterElement> Vinculados => doc.Elementos.OfType<ParameterElement>().Where(p => p.Vinculo != null).ToList();

        public int Size => Vinculados.Count;
        public bool Contains(Definition key) => Achar(key)?.Vinculo != null;
        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(Vinculados);
        public IEnumerator GetEnumerator() => Vinculados.Select(p => p.Vinculo).GetEnumerator();

        /// <summary>Binds a definition that is not bound yet; false when it already is.</summary>
        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            doc.ExigirTransacao();
            var pe = Achar(key);
            if (pe?.Vinculo != null) return false;
            pe.Vincular((ElementBinding)item, groupTypeId ?? GroupTypeId.IdentityData);
            return true;
        }

        /// <summary>Binds the definition anew, replacing the binding it has.</summary>
        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            doc.ExigirTransacao();
            var pe = Achar(key);
            pe.Vincular((ElementBinding)item, groupTypeId ?? pe.Grupo ?? GroupTypeId.IdentityData);
            return true;
        }

        /// <summary>The project parameter of a definition; a shared definition new to the project makes one.</summary>
        private ParameterElement Achar(Definition key)
        {
            switch (key)
            {
                case InternalDefinition i when i.Elemento != null: return i.Elemento;
                case ExternalDefinition e:
                    return SharedParameterElement.Lookup(doc, e.GUID)
                        ?? doc.Adicionar(new SharedParameterElement(e.Name, e.GUID, e.GetDataType()));
                default:
                    throw new Autodesk.Revit.Exceptions.ArgumentException($"'{key?.Name}' não é um parâmetro de projeto.");
            }
        }
    }

    public partial class DefinitionBindingMapIterator
    {
        private readonly List<ParameterElement> lista;
        private int i = -1;
        internal DefinitionBindingMapIterator(List<ParameterElement> l) { lista = l; }
        public void Reset() => i = -1;
        public bool MoveNext() => ++i < lista.Count;
        public Definition Key => lista[i].Definicao;
        public object Current => lista[i].Vinculo;
    }

    /// <summary>A project parameter: its definition and, once bound, its binding and group.</summary>
    public partial class ParameterElement : Element
    {
        internal ParameterElement() { }
        internal InternalDefinition Definicao { get; private set; }
        internal ElementBinding Vinculo { get; private set; }
        internal ForgeTypeId Grupo { get; private set; }
        internal virtual Guid Guid => Guid.Empty;

        public InternalDefinition GetDefinition() => Definicao;

        protected void Definir(string nome, ForgeTypeId tipo, bool varia = false)
        {
            NomeProprio = nome;
            Definicao = new InternalDefinition { Name = nome, TipoDeDado = tipo, Elemento = this, VariesAcrossGroups = varia };
        }

        /// <summary>Binds the parameter and adds it to each element (or type) of its categories that lacks it.</summary>
        internal void Vincular(ElementBinding vinculo, ForgeTypeId grupo)
        {
            var (v0, g0) = (Vinculo, Grupo);
            (Vinculo, Grupo) = (vinculo, grupo);
            Document.RegistrarDesfazer(() => (Vinculo, Grupo) = (v0, g0));
            var tipo = Definicao.GetDataType();
            var armazenamento = tipo == SpecTypeId.Number || tipo == SpecTypeId.Length ? StorageType.Double
                : tipo == SpecTypeId.Boolean.YesNo ? StorageType.Integer : StorageType.String;
            foreach (var e in Document.Elementos)
            {
                if (e is ParameterElement || (e is ElementType) != (vinculo is TypeBinding) || !vinculo.Categories.Contains(e.Category)) continue;
                if (e.parametros.Any(p => p.Definition == Definicao || (Guid != Guid.Empty && p.GUID == Guid))) continue;
                var par = new Parameter(e, Definicao, armazenamento, Guid, Id);
                e.parametros.Add(par);
                Document.RegistrarDesfazer(() => e.parametros.Remove(par));
            }
        }

        // ----- JSON model form -----
        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            Definir(NomeProprio, new ForgeTypeId((string)o["spec"]), (bool?)o["variesAcrossGroups"] ?? false);
            if (o["binding"] == null) return;
            var cats = new CategorySet();
            foreach (var c in o["categories"]?.AsArray() ?? new JsonArray()) cats.Insert(Category.De(Enum.Parse<BuiltInCategory>((string)c)));
            Vinculo = (string)o["binding"] == "type" ? new TypeBinding(cats) : new InstanceBinding(cats);
            Grupo = new ForgeTypeId((string)o["group"]);
        }

        internal override void Gravar(JsonObject o)
        {
            base.Gravar(o);
            o["spec"] = Definicao.GetDataType().TypeId;
            if (Definicao.VariesAcrossGroups) o["variesAcrossGroups"] = true;
            if (Vinculo == null) return;
            o["binding"] = Vinculo is TypeBinding ? "type" : "instance";
            o["categories"] = new JsonArray(Vinculo.Categories.Cast<Category>().Select(c => (JsonNode)c.BuiltInCategory.ToString()).ToArray());
            o["group"] = Grupo.TypeId;
        }
    }

    public partial class SharedParameterElement : ParameterElement
    {
        internal SharedParameterElement() { }
        internal SharedParameterElement(string nome, Guid guid, ForgeTypeId tipo) { GuidValue = guid; Definir(nome, tipo); }

        public Guid GuidValue { get; private set; }
        internal override Guid Guid => GuidValue;

        public static SharedParameterElement Lookup(Document document, Guid guid) =>
            document.Elementos.OfType<SharedParameterElement>().FirstOrDefault(p => p.GuidValue == guid);

        internal override void Ler(JsonObject o) { base.Ler(o); GuidValue = Guid.Parse((string)o["guid"]); }
        internal override void Gravar(JsonObject o) { base.Gravar(o); o["guid"] = GuidValue.ToString(); }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;

    public partial class Application
    {
        private Autodesk.Revit.Creation.Application criacao;

        /// <summary>The session's shared-parameter file.</summary>
        public string SharedParametersFilename { get; set; } = "";

        /// <summary>The session's shared-parameter file, or null when none is set or it does not exist.</summary>
        public DefinitionFile OpenSharedParameterFile() =>
            string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename) ? null : new DefinitionFile(SharedParametersFilename);

        public Autodesk.Revit.Creation.Application Create => criacao ??= new Autodesk.Revit.Creation.Application();
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Application
    {
        internal Application() { }
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding(categorySet);
        public TypeBinding NewTypeBinding(CategorySet categorySet) => new TypeBinding(categorySet);
    }
}
