// Part of the stand-in for Revit's API (added for part 013): Document.Create and its
// NewFamilyInstance for a view-specific family (detail item or annotation symbol placed in a
// view), and a family's instance parameters (what every new instance of it carries).
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private Autodesk.Revit.Creation.Document criacao;
        public Autodesk.Revit.Creation.Document Create => criacao ??= new Autodesk.Revit.Creation.Document(this);
    }

    public partial class Family
    {
        /// <summary>
        /// Stand-in only: the instance parameters the family defines, with their default values, in
        /// the JSON parameter form ("instanceParameters"); each new instance gets its own copy.
        /// </summary>
        internal JsonObject ParametrosInstancia { get; private set; } = new JsonObject();

        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            if (o["instanceParameters"] is JsonObject ps) ParametrosInstancia = (JsonObject)ps.DeepClone();
        }

        internal override void Gravar(JsonObject o)
        {
            base.Gravar(o);
            if (ParametrosInstancia.Count > 0) o["instanceParameters"] = ParametrosInstancia.DeepClone();
        }
    }
}

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        private readonly Autodesk.Revit.DB.Document doc;
        internal Document(Autodesk.Revit.DB.Document d) { doc = d; }

        /// <summary>A view-specific instance (detail item, annotation symbol) at a point of the view.</summary>
        public FamilyInstance NewFamilyInstance(XYZ origin, FamilySymbol symbol, View specView)
        {
            if (symbol == null || symbol.Document != doc) throw new Autodesk.Revit.Exceptions.ArgumentException("O tipo de família não é deste documento.");
            if (specView == null || specView.Document != doc) throw new Autodesk.Revit.Exceptions.ArgumentException("A vista não é deste documento.");
            if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.InvalidOperationException("O tipo de família não está ativo (Activate).");
            var f = new FamilyInstance { tipoId = symbol.Id, OwnerViewId = specView.Id, Location = new LocationPoint(origin, 0) };
            doc.Adicionar(f);
            foreach (var kv in symbol.Family?.ParametrosInstancia ?? new JsonObject())
                Json.LerParametro(f, kv.Key, kv.Value?.DeepClone());
            return f;
        }
    }
}
