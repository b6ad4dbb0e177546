// Part of the stand-in for Revit's API (added for part 004): family documents. EditFamily opens a
// loaded family as its own Document: its elements come from the family's "familyDocument" in the model
// form ({ "parameters": { name: { "storage", "instance", "spec", "formula" } }, "elements": [...] }),
// its types are the family's symbols with their parameter values. The FamilyManager adds parameters,
// sets formulas and values per type and associates element parameters; NewExtrusion draws extrusions;
// LoadFamily writes the types' values back to the project's symbols and keeps the edited document in
// the family. Formulas are kept as text (not evaluated).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
    public partial class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public string TypeId { get; }
        public override bool Equals(object o) => o is ForgeTypeId f && f.TypeId == TypeId;
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static partial class SpecTypeId
    {
        public static ForgeTypeId Length => new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static partial class Int { public static ForgeTypeId Integer => new ForgeTypeId("autodesk.spec:spec.int64-2.0.0"); }
        public static partial class Boolean { public static ForgeTypeId YesNo => new ForgeTypeId("autodesk.spec:spec.bool-1.0.0"); }
        public static partial class String { public static ForgeTypeId Text => new ForgeTypeId("autodesk.spec:spec.string-2.0.0"); }
    }

    public static partial class GroupTypeId
    {
        public static ForgeTypeId Geometry => new ForgeTypeId("autodesk.parameter.group:geometry-1.0.0");
        public static ForgeTypeId Data => new ForgeTypeId("autodesk.parameter.group:data-1.0.0");
        public static ForgeTypeId Visibility => new ForgeTypeId("autodesk.parameter.group:visibility-1.0.0");
    }

    public partial class Definition
    {
        internal ForgeTypeId TipoDado { get; set; }
        public ForgeTypeId GetDataType() => TipoDado ?? new ForgeTypeId("");

        internal static StorageType Armazenamento(ForgeTypeId spec) =>
            spec == SpecTypeId.Length ? StorageType.Double : spec == SpecTypeId.String.Text ? StorageType.String : StorageType.Integer;
    }

    public partial class FamilyParameter
    {
        internal FamilyParameter(string nome, StorageType tipo, ForgeTypeId spec, bool instancia, string formula)
        {
            Definition = new InternalDefinition { Name = nome, TipoDado = spec };
            StorageType = tipo; IsInstance = instancia; Formula = formula;
        }
        public Definition Definition { get; }
        public bool IsInstance { get; }
        public StorageType StorageType { get; }
        public string Formula { get; internal set; }
    }

    public partial class FamilyType
    {
        internal readonly Dictionary<string, object> valores = new Dictionary<string, object>();
        internal FamilyType(string nome) { Name = nome; }
        public string Name { get; }
        private object De(FamilyParameter p) => valores.TryGetValue(p.Definition.Name, out var v) ? v : null;
        public bool HasValue(FamilyParameter p) => De(p) != null;
        public string AsString(FamilyParameter p) => De(p) as string;
        public int? AsInteger(FamilyParameter p) => p.StorageType == StorageType.Integer && De(p) != null ? Convert.ToInt32(De(p)) : (int?)null;
        public double? AsDouble(FamilyParameter p) => p.StorageType == StorageType.Double && De(p) != null ? Convert.ToDouble(De(p)) : (double?)null;
        public ElementId AsElementId(FamilyParameter p) => De(p) as ElementId;
    }

    public partial class FamilyTypeSet : IEnumerable
    {
        private readonly List<FamilyType> lista;
        internal FamilyTypeSet(List<FamilyType> l) { lista = l; }
        public int Size => lista.Count;
        public bool IsEmpty => lista.Count == 0;
        public IEnumerator GetEnumerator() => lista.GetEnumerator();
    }

    public partial class FamilyParameterSet : IEnumerable
    {
        private readonly List<FamilyParameter> lista;
        internal FamilyParameterSet(List<FamilyParameter> l) { lista = l; }
        public int Size => lista.Count;
        public IEnumerator GetEnumerator() => lista.GetEnumerator();
    }

    public partial class FamilyManager
    {
        private readonly Document fd;
        internal readonly List<FamilyParameter> parametros = new List<FamilyParameter>();
        internal readonly List<FamilyType> tipos = new List<FamilyType>();
        internal readonly Dictionary<Parameter, FamilyParameter> associados = new Dictionary<Parameter, FamilyParameter>();
        private FamilyType atual;
        internal FamilyManager(Document d) { fd = d; }

        public FamilyTypeSet Types => new FamilyTypeSet(tipos);
        public FamilyParameterSet Parameters => new FamilyParameterSet(parametros);
        public IList<FamilyParameter> GetParameters() => parametros.ToList();
        public FamilyParameter get_Parameter(string name) => parametros.FirstOrDefault(p => p.Definition.Name == name);

        public FamilyType CurrentType
        {
            get => atual ?? tipos.FirstOrDefault();
            set
            {
                if (!tipos.Contains(value)) throw new Autodesk.Revit.Exceptions.ArgumentException("O tipo não é desta família.");
                atual = value;
            }
        }

        public FamilyParameter AddParameter(string parameterName, ForgeTypeId groupTypeId, ForgeTypeId specTypeId, bool isInstance)
        {
            fd.ExigirTransacao();
            if (get_Parameter(parameterName) != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException($"O parâmetro '{parameterName}' já existe.");
            var p = new FamilyParameter(parameterName, Definition.Armazenamento(specTypeId), specTypeId, isInstance, "");
            parametros.Add(p);
            fd.RegistrarDesfazer(() => parametros.Remove(p));
            return p;
        }

        public void SetFormula(FamilyParameter familyParameter, string formula)
        {
            fd.ExigirTransacao();
            if (!parametros.Contains(familyParameter)) throw new Autodesk.Revit.Exceptions.ArgumentException("O parâmetro não é desta família.");
            if (string.IsNullOrWhiteSpace(formula) == false && formula.Count(c => c == '(') != formula.Count(c => c == ')'))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A fórmula tem parênteses desencontrados.");
            string antes = familyParameter.Formula;
            familyParameter.Formula = formula ?? "";
            fd.RegistrarDesfazer(() => familyParameter.Formula = antes);
        }

        private void Gravar(FamilyParameter p, object v)
        {
            fd.ExigirTransacao();
            var t = CurrentType ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("A família não tem tipo.");
            bool tinha = t.valores.TryGetValue(p.Definition.Name, out var antes);
            t.valores[p.Definition.Name] = v;
            fd.RegistrarDesfazer(() => { if (tinha) t.valores[p.Definition.Name] = antes; else t.valores.Remove(p.Definition.Name); });
        }

        public void Set(FamilyParameter familyParameter, int value) => Gravar(familyParameter, familyParameter.StorageType == StorageType.Double ? (object)(double)value : value);
        public void Set(FamilyParameter familyParameter, double value) => Gravar(familyParameter, value);
        public void Set(FamilyParameter familyParameter, string value) => Gravar(familyParameter, value);

        public void AssociateElementParameterToFamilyParameter(Parameter elementParameter, FamilyParameter familyParameter)
        {
            fd.ExigirTransacao();
            if (elementParameter == null) throw new Autodesk.Revit.Exceptions.ArgumentException("O parâmetro do elemento é nulo.");
            associados.TryGetValue(elementParameter, out var antes);
            associados[elementParameter] = familyParameter;
            fd.RegistrarDesfazer(() => { if (antes == null) associados.Remove(elementParameter); else associados[elementParameter] = antes; });
        }

        public FamilyParameter GetAssociatedFamilyParameter(Parameter elementParameter) =>
            elementParameter != null && associados.TryGetValue(elementParameter, out var p) ? p : null;
    }

    public abstract partial class GenericForm : Element
    {
        public bool IsSolid => (bool?)Dados?["solid"] ?? solido;
        internal bool solido = true;

        internal override void Resolver()
        {
            foreach (var (nome, bip, tipo, valor) in new (string, BuiltInParameter, StorageType, object)[]
                     { ("Visível", BuiltInParameter.IS_VISIBLE_PARAM, StorageType.Integer, 1),
                       ("Material", BuiltInParameter.MATERIAL_ID_PARAM, StorageType.ElementId, ElementId.InvalidElementId) })
                if (get_Parameter(bip) == null) AdicionarParametro(nome, tipo, valor, false, bip);
        }
    }

    public partial class Extrusion : GenericForm { }

    public partial class BaseArray : Element
    {
        private IList<ElementId> Ids(string k) => (Dados?[k]?.AsArray() ?? new JsonArray()).Select(Json.Id).ToList();
        public IList<ElementId> GetOriginalMemberIds() => Ids("members");
        public IList<ElementId> GetCopiedMemberIds() => Ids("copies");
        public int NumMembers => GetOriginalMemberIds().Count + GetCopiedMemberIds().Count;
        public FamilyParameter Label => Document?.FamilyManager?.get_Parameter((string)Dados?["label"] ?? "");
    }

    public partial class GroupType : ElementType { }

    public partial class Group : Element
    {
        public GroupType GroupType => Document?.GetElement(GetTypeId()) as GroupType;
    }

    public partial class ConnectorElement : Element
    {
        public XYZ Origin => Dados?["origin"] is JsonNode o ? Json.Xyz(o) : XYZ.Zero;
        public Domain Domain => Dados?["domain"] is JsonNode d ? Enum.Parse<Domain>((string)d) : Domain.DomainUndefined;
    }

    public partial class Dimension : Element
    {
        public FamilyParameter FamilyLabel => Document?.FamilyManager?.get_Parameter((string)Dados?["label"] ?? "");
        public double? Value => (double?)Dados?["value"];
    }

    public partial class Document
    {
        public FamilyManager FamilyManager { get; private set; }
        internal Family familiaDeOrigem;
        private Autodesk.Revit.Creation.FamilyItemFactory fabrica;
        public Autodesk.Revit.Creation.FamilyItemFactory FamilyCreate =>
            FamilyManager == null ? throw new Autodesk.Revit.Exceptions.InvalidOperationException("O documento não é de família.")
                                  : fabrica ??= new Autodesk.Revit.Creation.FamilyItemFactory(this);

        /// <summary>Opens a loaded family as a family document (see the top of this file).</summary>
        public Document EditFamily(Family loadedFamily)
        {
            if (transacaoAberta != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Não é possível editar uma família com uma transação aberta.");
            if (loadedFamily == null || loadedFamily.Document != this) throw new Autodesk.Revit.Exceptions.ArgumentException("A família não é deste documento.");
            if (!loadedFamily.IsEditable) throw new Autodesk.Revit.Exceptions.ArgumentException("A família não pode ser editada.");
            var fd = new Document(Application) { Title = loadedFamily.Name, familiaDeOrigem = loadedFamily };
            var fm = fd.FamilyManager = new FamilyManager(fd);
            var dados = loadedFamily.Dados?["familyDocument"] as JsonObject;

            fd.carregando = true;
            try
            {
                foreach (JsonObject o in dados?["elements"]?.AsArray() ?? new JsonArray())
                {
                    var e = (Element)Activator.CreateInstance(TipoDe((string)o["class"] ?? "Element"), true);
                    e.Document = fd;
                    if (o["id"] != null) e.Id = new ElementId((long)o["id"]);
                    e.Ler((JsonObject)JsonNode.Parse(o.ToJsonString()));   // as read from a file: numbers of any kind
                    fd.Adicionar(e);
                }
                foreach (var e in fd.Elementos.ToList()) e.Resolver();
            }
            finally { fd.carregando = false; }

            var simbolos = Elementos.OfType<FamilySymbol>().Where(s => s.FamiliaId == loadedFamily.Id).ToList();
            if (dados?["parameters"] is JsonObject ps)
                foreach (var kv in ps)
                    fm.parametros.Add(new FamilyParameter(kv.Key, Enum.Parse<StorageType>((string)kv.Value["storage"] ?? "Integer"),
                        new ForgeTypeId((string)kv.Value["spec"] ?? ""), (bool?)kv.Value["instance"] ?? false, (string)kv.Value["formula"] ?? ""));
            foreach (var p in simbolos.SelectMany(s => s.parametros).Where(p => ((InternalDefinition)p.Definition).BuiltInParameter == BuiltInParameter.INVALID))
                if (fm.get_Parameter(p.Definition.Name) == null)
                    fm.parametros.Add(new FamilyParameter(p.Definition.Name, p.StorageType, ForgeTypeDe(p.StorageType), false, ""));
            foreach (var kv in loadedFamily.ParametrosInstancia)
                if (fm.get_Parameter(kv.Key) == null)
                {
                    var tmp = new FamilyInstance();
                    Json.LerParametro(tmp, kv.Key, kv.Value?.DeepClone());
                    fm.parametros.Add(new FamilyParameter(kv.Key, tmp.parametros[0].StorageType, ForgeTypeDe(tmp.parametros[0].StorageType), true, ""));
                }
            foreach (var s in simbolos)
            {
                var t = new FamilyType(s.Name);
                foreach (var p in s.parametros.Where(p => p.Valor != null)) t.valores[p.Definition.Name] = p.Valor;
                fm.tipos.Add(t);
            }
            return fd;
        }

        private static ForgeTypeId ForgeTypeDe(StorageType t) =>
            t == StorageType.Double ? SpecTypeId.Length : t == StorageType.String ? SpecTypeId.String.Text : SpecTypeId.Int.Integer;

        /// <summary>Loads the edited family back into the project: the types' values go to its symbols.</summary>
        public Family LoadFamily(Document document, IFamilyLoadOptions familyLoadOptions)
        {
            if (FamilyManager == null || familiaDeOrigem == null || familiaDeOrigem.Document != document)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Este documento não é de uma família daquele projeto.");
            if (transacaoAberta != null || document.transacaoAberta != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Não é possível carregar a família com uma transação aberta.");
            bool sobrescrever = true;
            if (familyLoadOptions != null && !familyLoadOptions.OnFamilyFound(true, out sobrescrever)) return null;
            var fam = familiaDeOrigem;
            foreach (var t in FamilyManager.tipos)
            {
                var s = document.Elementos.OfType<FamilySymbol>().FirstOrDefault(x => x.FamiliaId == fam.Id && x.Name == t.Name);
                if (s == null) continue;
                foreach (var p in FamilyManager.parametros.Where(p => !p.IsInstance))
                {
                    if (!t.valores.TryGetValue(p.Definition.Name, out var v)) continue;
                    var sp = s.LookupParameter(p.Definition.Name);
                    if (sp == null) s.AdicionarParametro(p.Definition.Name, p.StorageType, v);
                    else if (sobrescrever) sp.DefinirSemTransacao(v);
                }
            }
            foreach (var p in FamilyManager.parametros.Where(p => p.IsInstance && !fam.ParametrosInstancia.ContainsKey(p.Definition.Name)))
                fam.ParametrosInstancia[p.Definition.Name] = new JsonObject { ["value"] = p.StorageType == StorageType.Double ? 0.0 : p.StorageType == StorageType.String ? "" : (JsonNode)0, ["storage"] = p.StorageType.ToString() };

            var ps = new JsonObject();
            foreach (var p in FamilyManager.parametros)
                ps[p.Definition.Name] = new JsonObject { ["storage"] = p.StorageType.ToString(), ["spec"] = p.Definition.GetDataType().TypeId, ["instance"] = p.IsInstance, ["formula"] = p.Formula ?? "" };
            var els = new JsonArray();
            foreach (var e in Elementos)
            {
                var o = new JsonObject { ["id"] = e.Id.Value, ["class"] = e.GetType().Name };
                e.Gravar(o);
                els.Add(o);
            }
            if (fam.Dados != null) fam.Dados["familyDocument"] = new JsonObject { ["parameters"] = ps, ["elements"] = els };
            return fam;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class FamilyItemFactory
    {
        private readonly Autodesk.Revit.DB.Document fd;
        internal FamilyItemFactory(Autodesk.Revit.DB.Document d) { fd = d; }

        /// <summary>An extrusion of the profile from the sketch plane to 'end' along its normal.</summary>
        public Extrusion NewExtrusion(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end)
        {
            fd.ExigirTransacao();
            var pts = profile.lista.SelectMany(a => a.lista).SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }).ToList();
            if (pts.Count < 3) throw new Autodesk.Revit.Exceptions.ArgumentException("O perfil da extrusão está vazio.");
            var pl = sketchPlane.GetPlane();
            var topo = pts.Select(p => p + pl.Normal * end).ToList();
            var todos = pts.Concat(topo).ToList();
            var ext = new Extrusion { solido = isSolid };
            ext.Caixa = new BoundingBoxXYZ
            {
                Min = new XYZ(todos.Min(p => p.X), todos.Min(p => p.Y), todos.Min(p => p.Z)),
                Max = new XYZ(todos.Max(p => p.X), todos.Max(p => p.Y), todos.Max(p => p.Z)),
            };
            fd.Adicionar(ext);
            ext.AdicionarParametro("Início da extrusão", StorageType.Double, 0.0, false, BuiltInParameter.EXTRUSION_START_PARAM);
            ext.AdicionarParametro("Fim da extrusão", StorageType.Double, end, false, BuiltInParameter.EXTRUSION_END_PARAM);
            ext.Resolver();
            return ext;
        }
    }
}
