// Part of the stand-in for Revit's API (added for part 007: model lines and line styles): NewModelCurve,
// SketchPlane and Plane, ModelCurve and a curve element's LineStyle, Document.Settings
// .Categories with line subcategories. A subcategory lives in the model as its GraphicsStyle element
// (name, parent category, colour, weight), so it is saved, read back and undone like any element.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
    public enum GraphicsStyleType { Projection = 0, Cut = 1 }

    public partial class Document
    {
        private Categories categorias;
        public Settings Settings => new Settings(this);
        internal Categories Categorias => categorias ??= new Categories(this);
    }

    public partial class Settings
    {
        private readonly Document doc;
        internal Settings(Document d) { doc = d; }
        public Categories Categories => doc.Categorias;
    }

    public partial class Categories
    {
        private readonly Document doc;
        private readonly Dictionary<BuiltInCategory, Category> raizes = new Dictionary<BuiltInCategory, Category>();
        internal Categories(Document d) { doc = d; }

        public Category this[BuiltInCategory categoryId]
        {
            get
            {
                if (!raizes.TryGetValue(categoryId, out var c)) raizes[categoryId] = c = new Category(categoryId, doc);
                return c;
            }
        }

        public Category NewSubcategory(Category parentCategory, string name)
        {
            doc.ExigirTransacao();
            if (parentCategory?.documento != doc || parentCategory.estilo != null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A categoria-mãe não é uma categoria deste documento.");
            if (string.IsNullOrWhiteSpace(name) || parentCategory.SubCategories.Contains(name))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"Já existe a subcategoria '{name}'.");
            var s = doc.Adicionar(new GraphicsStyle { NomeProprio = name, CategoriaMae = parentCategory.BuiltInCategory });
            return new Category(s);
        }
    }

    public partial class Category
    {
        internal Document documento;
        internal GraphicsStyle estilo;
        private Color corRaiz = Color.InvalidColorValue;

        /// <summary>A category as seen from one document (its subcategories are that document's).</summary>
        internal Category(BuiltInCategory bic, Document doc) : this(bic) { documento = doc; }

        /// <summary>A subcategory, kept in the model as its projection GraphicsStyle.</summary>
        internal Category(GraphicsStyle s)
        {
            estilo = s;
            documento = s.Document;
            Id = s.Id;
            Name = s.Name;
            BuiltInCategory = BuiltInCategory.INVALID;
        }

        public CategoryNameMap SubCategories => new CategoryNameMap(documento == null || estilo != null ? new List<Category>()
            : documento.Elementos.OfType<GraphicsStyle>().Where(s => s.CategoriaMae == BuiltInCategory).Select(s => new Category(s)).ToList());

        public Color LineColor
        {
            get => estilo != null ? estilo.Cor : corRaiz;
            set
            {
                // On a top-level category the colour is kept only in this object: no transaction
                // is asked for, no undo is recorded and nothing is saved with the model, whereas
                // in Revit the change belongs to the document.
                if (estilo == null) { corRaiz = value; return; }
                estilo.Document.ExigirTransacao();
                var antes = estilo.Cor;
                var s = estilo;
                s.Cor = value;
                s.Document.RegistrarDesfazer(() => s.Cor = antes);
            }
        }

        public void SetLineWeight(int lineWeight, GraphicsStyleType graphicsStyleType)
        {
            if (lineWeight < 1 || lineWeight > 16) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("Espessura fora do intervalo 1–16.");
            // The style type is ignored, so a cut weight lands on the projection style, and a
            // top-level category keeps no weight at all, whereas Revit keeps projection and cut
            // weights apart for each category.
            if (estilo == null) return;
            estilo.Document.ExigirTransacao();
            var antes = estilo.Peso;
            var s = estilo;
            s.Peso = lineWeight;
            s.Document.RegistrarDesfazer(() => s.Peso = antes);
        }

        /// <summary>
        /// Cut always gives null, and a top-level category gives null for projection too, whereas
        /// Revit returns the category's graphics style where it has one.
        /// </summary>
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType graphicsStyleType) =>
            graphicsStyleType == GraphicsStyleType.Projection ? estilo : null;
    }

    public partial class CategoryNameMap
    {
        private readonly List<Category> lista;
        internal CategoryNameMap(List<Category> l) { lista = l; }
        public bool Contains(string key) => lista.Any(c => c.Name == key);
        public Category this[string key] => lista.FirstOrDefault(c => c.Name == key)
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"Não há a subcategoria '{key}'.");
    }

    public partial class GraphicsStyle : Element
    {
        internal BuiltInCategory CategoriaMae { get; set; } = BuiltInCategory.INVALID;
        internal Color Cor { get; set; } = Color.InvalidColorValue;
        internal int? Peso { get; set; }

        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            if (o["parentCategory"] != null) CategoriaMae = Enum.Parse<BuiltInCategory>((string)o["parentCategory"]);
            Cor = Json.Cor(o["color"]);
            Peso = (int?)o["weight"];
        }
        internal override void Gravar(JsonObject o)
        {
            base.Gravar(o);
            o["parentCategory"] = CategoriaMae.ToString();
            if (Json.De(Cor) is JsonNode c) o["color"] = c;
            if (Peso != null) o["weight"] = Peso;
        }
    }

    public partial class Plane
    {
        private Plane() { }
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            if (normal.IsZeroLength()) throw new Autodesk.Revit.Exceptions.ArgumentException("A normal do plano não pode ser nula.");
            var n = normal.Normalize();
            return new Plane { Normal = n, Origin = origin };
        }
        public XYZ Normal { get; private set; }
        public XYZ Origin { get; private set; }
        internal double Distancia(XYZ p) => (p - Origin).DotProduct(Normal);
    }

    public partial class SketchPlane : Element
    {
        private Plane plano;
        public Plane GetPlane() => plano;

        public static SketchPlane Create(Document document, Plane plane)
        {
            var s = new SketchPlane { plano = plane, NomeProprio = "" };
            return document.Adicionar(s);
        }

        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            plano = Plane.CreateByNormalAndOrigin(o["normal"] != null ? Json.Xyz(o["normal"]) : XYZ.BasisZ, o["origin"] != null ? Json.Xyz(o["origin"]) : XYZ.Zero);
        }
        internal override void Gravar(JsonObject o)
        {
            base.Gravar(o);
            o["normal"] = Json.De(plano.Normal);
            o["origin"] = Json.De(plano.Origin);
        }
    }

    public partial class CurveElement
    {
        private ElementId estiloId = ElementId.InvalidElementId;
        internal ElementId planoId = ElementId.InvalidElementId;

        public SketchPlane SketchPlane => Document?.GetElement(planoId) as SketchPlane;

        public Element LineStyle
        {
            get => Document?.GetElement(estiloId);
            set
            {
                if (!(value is GraphicsStyle s) || s.CategoriaMae != BuiltInCategory.OST_Lines)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("O estilo não é um estilo de linha.");
                Document.ExigirTransacao();
                var antes = estiloId;
                estiloId = s.Id;
                Document.RegistrarDesfazer(() => estiloId = antes);
            }
        }

        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            estiloId = Json.Id(o["lineStyleId"]);
            planoId = Json.Id(o["sketchPlaneId"]);
        }
        internal override void Gravar(JsonObject o)
        {
            base.Gravar(o);
            if (estiloId != ElementId.InvalidElementId) o["lineStyleId"] = estiloId.Value;
            if (planoId != ElementId.InvalidElementId) o["sketchPlaneId"] = planoId.Value;
        }
    }

    public partial class ModelCurve : CurveElement { }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane)
        {
            doc.ExigirTransacao();
            var plano = sketchPlane?.GetPlane() ?? throw new Autodesk.Revit.Exceptions.ArgumentException("Falta o plano de esboço.");
            // Only the two end points are tested against the plane, not the whole curve as in
            // Revit.
            if (Math.Abs(plano.Distancia(geometryCurve.GetEndPoint(0))) > 1e-6 || Math.Abs(plano.Distancia(geometryCurve.GetEndPoint(1))) > 1e-6)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A curva não está no plano de esboço.");
            var mc = new ModelCurve { Location = new LocationCurve(geometryCurve), planoId = sketchPlane.Id };
            mc.Category = Category.De(BuiltInCategory.OST_Lines);
            return doc.Adicionar(mc);
        }
    }
}
