// Stand-in for Revit's API (family documents): EditFamily opens a family of the model as its own
// Document, built from what the model holds of it: its types (the family's symbols and their
// parameters), its instance parameters ("instanceParameters" of the Family) and, for each shared one,
// a SharedParameterElement. What the model form keeps of the family's drawing (its "familyDocument",
// see FamiliaDocumento.cs) is read into it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ForgeTypeId
    {
        /// <summary>
        /// Every Double parameter gets the generic number spec here. In Revit a family parameter
        /// keeps its own spec, such as length.
        /// </summary>
        internal static ForgeTypeId De(StorageType t) => new ForgeTypeId(
            t == StorageType.String ? "autodesk.spec:spec.string-2.0.0"
            : t == StorageType.Integer ? "autodesk.spec:spec.int64-2.0.0"
            : t == StorageType.Double ? "autodesk.spec:spec.float64-2.0.0"
            : t == StorageType.ElementId ? "autodesk.spec:spec.reference-1.0.0" : "");
    }

    public partial class SharedParameterElement
    {
        internal static SharedParameterElement De(Parameter p) => new SharedParameterElement(p.Definition.Name, p.GUID, ForgeTypeId.De(p.StorageType));
    }

    public partial class FamilyParameter
    {
        internal FamilyParameter(Parameter modelo, bool instancia)
        {
            Definition = new InternalDefinition { Name = modelo.Definition.Name, TipoDeDado = ForgeTypeId.De(modelo.StorageType) };
            IsInstance = instancia; StorageType = modelo.StorageType; GUID = modelo.GUID;
        }
        public Definition Definition { get; }
        public bool IsInstance { get; }
        public StorageType StorageType { get; }
        public Guid GUID { get; }
        public bool IsShared => GUID != Guid.Empty;
        public string Formula { get; internal set; } = "";
    }

    public partial class FamilyType
    {
        internal readonly Dictionary<string, Parameter> valores;
        internal FamilyType(string nome, Dictionary<string, Parameter> v) { Name = nome; valores = v; }
        public string Name { get; }
        private Parameter De(FamilyParameter p) => valores.TryGetValue(p.Definition.Name, out var v) ? v : null;
        public bool HasValue(FamilyParameter p) => De(p)?.HasValue ?? false;
        public string AsValueString(FamilyParameter p) => De(p)?.AsValueString();
        public string AsString(FamilyParameter p) => De(p)?.StorageType == StorageType.String ? De(p).AsString() : null;
        public int? AsInteger(FamilyParameter p) => De(p)?.StorageType == StorageType.Integer ? De(p).AsInteger() : (int?)null;
        public double? AsDouble(FamilyParameter p) => De(p)?.StorageType == StorageType.Double ? De(p).AsDouble() : (double?)null;
    }

    public partial class FamilyTypeSet : IEnumerable
    {
        private readonly List<FamilyType> lista;
        internal FamilyTypeSet(List<FamilyType> l) { lista = l; }
        public int Size => lista.Count;
        public bool IsEmpty => lista.Count == 0;
        public IEnumerator GetEnumerator() => lista.GetEnumerator();
    }

    public partial class FamilyManager
    {
        internal readonly List<FamilyParameter> parametros;
        internal readonly List<FamilyType> tipos;
        internal FamilyManager(List<FamilyParameter> ps, List<FamilyType> ts) { parametros = ps; tipos = ts; }

        public FamilyTypeSet Types => new FamilyTypeSet(tipos);
        public IList<FamilyParameter> GetParameters() => parametros.ToList();
        public FamilyParameter get_Parameter(string name) => parametros.FirstOrDefault(p => p.Definition.Name == name);

        /// <summary>The family parameter that drives an element's parameter (see AssociateElementParameterToFamilyParameter).</summary>
        public FamilyParameter GetAssociatedFamilyParameter(Parameter elementParameter) =>
            elementParameter != null && associados.TryGetValue(elementParameter, out var p) ? p : null;
    }

    public partial class Document
    {
        public FamilyManager FamilyManager { get; private set; }
        public Family OwnerFamily { get; private set; }

        /// <summary>Opens a loaded family as a family document (read from the model; see the top of this file).</summary>
        public Document EditFamily(Family loadedFamily)
        {
            if (transacaoAberta != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Não é possível editar uma família com uma transação aberta.");
            // There is no check that the family can be edited. Revit throws for families that
            // cannot be opened for editing.
            if (loadedFamily == null || loadedFamily.Document != this) throw new Autodesk.Revit.Exceptions.ArgumentException("A família não é deste documento.");
            var fd = new Document(Application) { Title = loadedFamily.Name };
            fd.OwnerFamily = fd.AdicionarCarregando(new Family { NomeProprio = loadedFamily.Name, Category = loadedFamily.FamilyCategory });

            var simbolos = Elementos.OfType<FamilySymbol>().Where(s => s.FamiliaId == loadedFamily.Id).ToList();
            var instancia = loadedFamily.ParametrosDeInstancia().ToList();
            var doTipo = simbolos.SelectMany(s => s.parametros)
                .Where(p => ((InternalDefinition)p.Definition).BuiltInParameter == BuiltInParameter.INVALID)
                .GroupBy(p => p.Definition.Name).Select(g => g.First()).ToList();

            var parametros = instancia.Select(p => new FamilyParameter(p, true))
                .Concat(doTipo.Where(p => instancia.All(i => i.Definition.Name != p.Definition.Name)).Select(p => new FamilyParameter(p, false))).ToList();
            foreach (var p in instancia.Concat(doTipo).Where(p => p.IsShared).GroupBy(p => p.GUID).Select(g => g.First()))
                fd.AdicionarCarregando(SharedParameterElement.De(p));

            var tipos = simbolos.Select(s =>
            {
                var v = instancia.ToDictionary(p => p.Definition.Name, p => p);
                foreach (var p in s.parametros) v[p.Definition.Name] = p;
                return new FamilyType(s.Name, v);
            }).ToList();
            fd.FamilyManager = new FamilyManager(parametros, tipos);
            fd.LerDesenhoDaFamilia(loadedFamily);
            return fd;
        }
    }
}
