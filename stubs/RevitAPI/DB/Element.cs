// Stand-in for Revit's API (Autodesk.Revit.DB elements): Element and its types, families and
// locations, held by an in-memory Document and read from / written to the JSON model form.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        private string nome;
        private Category categoria;
        internal readonly List<Parameter> parametros = new List<Parameter>();
        internal ElementId tipoId = ElementId.InvalidElementId;

        internal Element() { }

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        /// <summary>
        /// The part before the dash is the document's short Identificador, not the GUID that starts
        /// a Revit UniqueId ahead of the dash and the id's eight hex digits.
        /// </summary>
        public string UniqueId => Document == null ? Id.ToString() : $"{Document.Identificador}-{Id.Value:x8}";
        public bool IsValidObject { get; internal set; } = true;

        public virtual string Name
        {
            get => nome ?? "";
            set
            {
                Document?.ExigirTransacao();
                ValidarNome(value);
                string antigo = nome;
                nome = value;
                Document?.RegistrarDesfazer(() => nome = antigo);
            }
        }
        internal string NomeProprio { get => nome; set => nome = value; }
        protected virtual void ValidarNome(string novo)
        {
            if (string.IsNullOrWhiteSpace(novo)) throw new Autodesk.Revit.Exceptions.ArgumentException("O nome não pode ser vazio.");
        }

        public virtual Category Category
        {
            get => categoria ?? (Document?.GetElement(tipoId) as ElementType)?.categoria;
            internal set => categoria = value;
        }

        public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
        public Location Location { get; internal set; }
        internal BoundingBoxXYZ Caixa { get; set; }

        public ElementId GetTypeId() => tipoId;
        /// <summary>
        /// Any id is accepted here, even one that is not a type or not a type this element can
        /// take, where Revit throws an ArgumentException.
        /// </summary>
        public virtual void ChangeTypeId(ElementId id)
        {
            Document?.ExigirTransacao();
            var antigo = tipoId;
            tipoId = id;
            Document?.RegistrarDesfazer(() => tipoId = antigo);
        }

        public ParameterSet Parameters => new ParameterSet(parametros);
        public IList<Parameter> GetOrderedParameters() => parametros.ToList();
        public Parameter LookupParameter(string name) => parametros.FirstOrDefault(p => p.Definition.Name == name);
        public IList<Parameter> GetParameters(string name) => parametros.Where(p => p.Definition.Name == name).ToList();
        public Parameter get_Parameter(BuiltInParameter bip) =>
            parametros.FirstOrDefault(p => ((InternalDefinition)p.Definition).BuiltInParameter == bip);
        public Parameter get_Parameter(Guid guid) => parametros.FirstOrDefault(p => p.GUID == guid);
        public Parameter get_Parameter(Definition d) => parametros.FirstOrDefault(p => p.Definition == d || p.Definition.Name == d?.Name);

        /// <summary>
        /// The view argument is ignored, so the same box comes back for every view, while Revit
        /// uses it to give the element's box as shown in that view.
        /// </summary>
        public virtual BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (Caixa != null) return new BoundingBoxXYZ { Min = Caixa.Min, Max = Caixa.Max };
            if (Location is LocationCurve lc && lc.Curve != null)
            {
                XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
                return new BoundingBoxXYZ
                {
                    Min = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)),
                    Max = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)),
                };
            }
            return null;
        }

        /// <summary>Stand-in only: adds a parameter (the model's JSON and the stand-in's own creators use it).</summary>
        internal Parameter AdicionarParametro(string nome, StorageType tipo, object valor, bool somenteLeitura = false,
            BuiltInParameter bip = BuiltInParameter.INVALID)
        {
            var p = new Parameter(this, nome, tipo, valor) { IsReadOnly = somenteLeitura };
            ((InternalDefinition)p.Definition).BuiltInParameter = bip;
            if (bip != BuiltInParameter.INVALID) p.Id = new ElementId(bip);
            parametros.Add(p);
            return p;
        }

        // ----- JSON model form -----
        internal virtual void Ler(JsonObject o)
        {
            Dados = o;
            nome = (string)o["name"];
            if (o["category"] != null)
            {
                string c = (string)o["category"];
                categoria = Category.De(Enum.TryParse(c, out BuiltInCategory bic) ? bic : (BuiltInCategory)long.Parse(c));
            }
            tipoId = Json.Id(o["typeId"]);
            OwnerViewId = Json.Id(o["ownerViewId"]);
            LevelId = Json.Id(o["levelId"]);
            if (o["point"] != null) Location = new LocationPoint(Json.Xyz(o["point"]), (double?)o["rotation"] ?? 0);
            if (o["curve"] != null) Location = new LocationCurve(Json.Curva(o["curve"]));
            if (o["bbox"] is JsonArray bb) Caixa = new BoundingBoxXYZ { Min = Json.Xyz(bb[0]), Max = Json.Xyz(bb[1]) };
            if (o["parameters"] is JsonObject ps)
                foreach (var kv in ps) Json.LerParametro(this, kv.Key, kv.Value);
            foreach (var l in LeitoresExtras) l(this, o);
        }

        internal virtual void Gravar(JsonObject o)
        {
            if (nome != null) o["name"] = nome;
            if (categoria != null) o["category"] = categoria.BuiltInCategory.ToString();
            if (tipoId != ElementId.InvalidElementId) o["typeId"] = tipoId.Value;
            if (OwnerViewId != ElementId.InvalidElementId) o["ownerViewId"] = OwnerViewId.Value;
            if (LevelId != ElementId.InvalidElementId) o["levelId"] = LevelId.Value;
            if (Location is LocationPoint lp) { o["point"] = Json.De(lp.Point); if (lp.Rotation != 0) o["rotation"] = lp.Rotation; }
            if (Location is LocationCurve lc && lc.Curve != null) o["curve"] = Json.De(lc.Curve);
            if (Caixa != null) o["bbox"] = new JsonArray(Json.De(Caixa.Min), Json.De(Caixa.Max));
            if (parametros.Count > 0)
            {
                var ps = new JsonObject();
                foreach (var p in parametros) if (!ps.ContainsKey(p.Definition.Name)) ps[p.Definition.Name] = Json.DeParametro(p);
                o["parameters"] = ps;
            }
            foreach (var g in GravadoresExtras) g(this, o);
            // What the model form held that no class wrote back is kept as it was read.
            if (Dados != null) foreach (var kv in Dados) if (!o.ContainsKey(kv.Key)) o[kv.Key] = kv.Value?.DeepClone();
        }

        /// <summary>Stand-in only: the JSON the element was read from (the stand-in's parts read their own keys from it).</summary>
        internal JsonObject Dados { get; private set; }

        /// <summary>Stand-in only: readers and writers of the JSON keys a part's stand-in adds (registered by its module initializer).</summary>
        internal static readonly List<Action<Element, JsonObject>> LeitoresExtras = new List<Action<Element, JsonObject>>();
        internal static readonly List<Action<Element, JsonObject>> GravadoresExtras = new List<Action<Element, JsonObject>>();

        /// <summary>Called once every element of a loaded model is in place (names resolved to ids).</summary>
        internal virtual void Resolver() { }
    }

    public partial class ElementType : Element
    {
        public virtual string FamilyName => "";
    }

    public partial class Family : Element
    {
        public Category FamilyCategory => base.Category;
        /// <summary>As in Revit, a family element has no category of its own (see FamilyCategory).</summary>
        public override Category Category => null;
        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(
            Document.Elementos.OfType<FamilySymbol>().Where(s => s.FamiliaId == Id).Select(s => s.Id));
    }

    public partial class FamilySymbol : ElementType
    {
        internal ElementId FamiliaId { get; set; } = ElementId.InvalidElementId;
        public Family Family => Document?.GetElement(FamiliaId) as Family;
        public override string FamilyName => Family?.Name ?? "";
        public override Category Category => base.Category ?? Family?.FamilyCategory;
        public bool IsActive { get; private set; } = true;
        /// <summary>
        /// Here activation needs no open transaction, registers no undo and regenerates nothing,
        /// unlike Revit, where Activate changes the document and must run inside a transaction.
        /// </summary>
        public void Activate() { IsActive = true; }

        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            FamiliaId = Json.Id(o["familyId"]);
        }
        internal override void Gravar(JsonObject o)
        {
            base.Gravar(o);
            if (FamiliaId != ElementId.InvalidElementId) o["familyId"] = FamiliaId.Value;
        }
        internal override void Resolver()
        {
            if (FamiliaId == ElementId.InvalidElementId && TextoFamilia != null)
            {
                var f = Document.Elementos.OfType<Family>().FirstOrDefault(x => x.Name == TextoFamilia)
                        ?? Document.AdicionarCarregando(new Family { NomeProprio = TextoFamilia, Category = base.Category });
                FamiliaId = f.Id;
            }
        }
        internal string TextoFamilia { get; set; }
    }

    public partial class FamilyInstance : Instance
    {
        public FamilySymbol Symbol => Document?.GetElement(tipoId) as FamilySymbol;
        public override string Name { get => NomeProprio ?? Symbol?.Name ?? ""; set => base.Name = value; }
        public override Category Category => base.Category ?? Symbol?.Category;
        public Element Host => Document?.GetElement(HostId);
        internal ElementId HostId { get; set; } = ElementId.InvalidElementId;

        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            HostId = Json.Id(o["hostId"]);
            familiaTexto = (string)o["family"];
            tipoTexto = (string)o["type"];
            LerMep(o);
        }
        internal override void Gravar(JsonObject o)
        {
            base.Gravar(o);
            if (HostId != ElementId.InvalidElementId) o["hostId"] = HostId.Value;
            GravarMep(o);
        }
        private string familiaTexto, tipoTexto;

        /// <summary>"family" and "type" by name: the symbol (and its family) is found or made.</summary>
        internal override void Resolver()
        {
            if (tipoId != ElementId.InvalidElementId || (familiaTexto == null && tipoTexto == null)) return;
            string fam = familiaTexto ?? tipoTexto, tip = tipoTexto ?? familiaTexto;
            var s = Document.Elementos.OfType<FamilySymbol>().FirstOrDefault(x => x.Name == tip && x.FamilyName == fam);
            if (s == null)
            {
                s = new FamilySymbol { NomeProprio = tip, TextoFamilia = fam, Category = base.Category };
                Document.AdicionarCarregando(s);
                s.Resolver();
            }
            tipoId = s.Id;
        }
    }

    public partial class Location { }

    public partial class LocationPoint : Location
    {
        internal LocationPoint(XYZ p, double rot) { Point = p; Rotation = rot; }
        public XYZ Point { get; internal set; }
        public double Rotation { get; internal set; }
    }

    public partial class LocationCurve : Location
    {
        internal LocationCurve(Curve c) { Curve = c; }
        /// <summary>
        /// The setter needs no open transaction and registers no undo, so a rollback leaves the new
        /// curve in place, while Revit only allows this change inside a transaction.
        /// </summary>
        public Curve Curve { get; set; }
    }
}
