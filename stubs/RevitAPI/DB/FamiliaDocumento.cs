// Part of the stand-in for Revit's API (added for part 004, on 008's family documents): what
// EditFamily reads besides the types — the family's "familyDocument" in the model form
// ({ "parameters": { name: { "storage", "instance", "spec", "formula" } }, "elements": [...] }) —
// and family editing: the FamilyManager adds parameters,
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
    public static partial class SpecTypeId
    {
        public static partial class Int { public static ForgeTypeId Integer => new ForgeTypeId("autodesk.spec:spec.int64-2.0.0"); }
    }

    public static partial class GroupTypeId
    {
        public static ForgeTypeId Geometry => new ForgeTypeId("autodesk.parameter.group:geometry-1.0.0");
        public static ForgeTypeId Data => new ForgeTypeId("autodesk.parameter.group:data-1.0.0");
        public static ForgeTypeId Visibility => new ForgeTypeId("autodesk.parameter.group:visibility-1.0.0");
    }

    public partial class FamilyParameter
    {
        internal FamilyParameter(string nome, StorageType tipo, ForgeTypeId spec, bool instancia, string formula)
        {
            Definition = new InternalDefinition { Name = nome, TipoDeDado = spec };
            StorageType = tipo; IsInstance = instancia; Formula = formula ?? "";
        }

        internal static StorageType Armazenamento(ForgeTypeId spec) =>
            spec == SpecTypeId.Length ? StorageType.Double : spec == SpecTypeId.String.Text ? StorageType.String : StorageType.Integer;
    }

    public partial class FamilyType
    {
        public ElementId AsElementId(FamilyParameter p) => valores.TryGetValue(p.Definition.Name, out var v) && v.StorageType == StorageType.ElementId ? v.AsElementId() : null;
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
        internal Document fd;
        internal readonly Dictionary<Parameter, FamilyParameter> associados = new Dictionary<Parameter, FamilyParameter>();
        private FamilyType atual;

        public FamilyParameterSet Parameters => new FamilyParameterSet(parametros);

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
            // The group argument is ignored here. In Revit it sets the group the new parameter is
            // shown under.
            var p = new FamilyParameter(parameterName, FamilyParameter.Armazenamento(specTypeId), specTypeId, isInstance, "");
            parametros.Add(p);
            fd.RegistrarDesfazer(() => parametros.Remove(p));
            return p;
        }

        public void SetFormula(FamilyParameter familyParameter, string formula)
        {
            fd.ExigirTransacao();
            if (!parametros.Contains(familyParameter)) throw new Autodesk.Revit.Exceptions.ArgumentException("O parâmetro não é desta família.");
            // Only unbalanced parentheses are rejected here, and the formula is kept as text.
            // Revit parses the formula and throws for any invalid one, such as one naming an
            // unknown parameter.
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
            // a new value object: the type's values may still be the project symbol's own parameters
            t.valores[p.Definition.Name] = new Parameter(null, p.Definition.Name, p.StorageType, v);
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
    }

    public partial class Document
    {
        internal Family familiaDeOrigem;
        private Autodesk.Revit.Creation.FamilyItemFactory fabrica;
        public Autodesk.Revit.Creation.FamilyItemFactory FamilyCreate =>
            FamilyManager == null ? throw new Autodesk.Revit.Exceptions.InvalidOperationException("O documento não é de família.")
                                  : fabrica ??= new Autodesk.Revit.Creation.FamilyItemFactory(this);

        /// <summary>Stand-in only: the family's drawing and its own parameter definitions ("familyDocument"), read into this family document.</summary>
        internal void LerDesenhoDaFamilia(Family loadedFamily)
        {
            familiaDeOrigem = loadedFamily;
            var fm = FamilyManager;
            fm.fd = this;
            var dados = loadedFamily.Dados?["familyDocument"] as JsonObject;
            carregando = true;
            try
            {
                foreach (JsonObject o in dados?["elements"]?.AsArray() ?? new JsonArray())
                {
                    var e = (Element)Activator.CreateInstance(TipoDe((string)o["class"] ?? "Element"), true);
                    e.Document = this;
                    if (o["id"] != null) e.Id = new ElementId((long)o["id"]);
                    e.Ler((JsonObject)JsonNode.Parse(o.ToJsonString()));   // as read from a file: numbers of any kind
                    Adicionar(e);
                }
                foreach (var e in Elementos.ToList()) e.Resolver();
            }
            finally { carregando = false; }
            if (dados?["parameters"] is JsonObject ps)
                foreach (var kv in ps)
                {
                    var existente = fm.get_Parameter(kv.Key);
                    if (existente != null) { existente.Formula = (string)kv.Value["formula"] ?? ""; continue; }
                    fm.parametros.Add(new FamilyParameter(kv.Key, Enum.Parse<StorageType>((string)kv.Value["storage"] ?? "Integer"),
                        new ForgeTypeId((string)kv.Value["spec"] ?? ""), (bool?)kv.Value["instance"] ?? false, (string)kv.Value["formula"] ?? ""));
                }
        }

        /// <summary>Loads the edited family back into the project: the types' values go to its symbols.</summary>
        public Family LoadFamily(Document document, IFamilyLoadOptions familyLoadOptions)
        {
            if (FamilyManager == null || familiaDeOrigem == null || familiaDeOrigem.Document != document)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Este documento não é de uma família daquele projeto.");
            if (transacaoAberta != null || document.transacaoAberta != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Não é possível carregar a família com uma transação aberta.");
            bool sobrescrever = true;
            // familyInUse is always passed as true here, whether or not the project has instances
            // of the family. Revit passes whether it does.
            if (familyLoadOptions != null && !familyLoadOptions.OnFamilyFound(true, out sobrescrever)) return null;
            var fam = familiaDeOrigem;
            foreach (var t in FamilyManager.tipos)
            {
                var s = document.Elementos.OfType<FamilySymbol>().FirstOrDefault(x => x.FamiliaId == fam.Id && x.Name == t.Name);
                if (s == null) continue;
                foreach (var p in FamilyManager.parametros.Where(p => !p.IsInstance))
                {
                    if (!t.valores.TryGetValue(p.Definition.Name, out var par) || par.Valor == null) continue;
                    object v = par.Valor;
                    var sp = s.LookupParameter(p.Definition.Name);
                    if (sp == null) s.AdicionarParametro(p.Definition.Name, p.StorageType, v);
                    else if (sobrescrever) sp.DefinirSemTransacao(v);
                }
            }
            foreach (var p in FamilyManager.parametros.Where(p => p.IsInstance))
                fam.AcrescentarParametroDeInstancia(p.Definition.Name, (JsonObject)JsonNode.Parse(
                    "{\"value\": " + (p.StorageType == StorageType.String ? "\"\"" : p.StorageType == StorageType.ElementId ? "-1" : "0") + ", \"storage\": \"" + p.StorageType + "\"}"));

            var ps = new JsonObject();
            foreach (var p in FamilyManager.parametros)
                ps[p.Definition.Name] = new JsonObject { ["storage"] = p.StorageType.ToString(), ["spec"] = p.Definition.GetDataType().TypeId, ["instance"] = p.IsInstance, ["formula"] = p.Formula ?? "" };
            var els = new JsonArray();
            foreach (var e in Elementos.Where(x => !(x is SharedParameterElement) && x != OwnerFamily))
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
            // Only the bounding box of the profile's end points and their offset copies is kept.
            // Revit builds the extrusion's solid and throws if the profile is not made of closed
            // loops.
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
