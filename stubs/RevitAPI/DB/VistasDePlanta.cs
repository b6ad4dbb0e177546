// Part of the stand-in for Revit's API (added for part 012): plan views (level, view range, the
// elements hidden in them), view templates, and a ray-caster over wall faces.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
    public enum PlanViewPlane { TopClipPlane = 0, CutPlane = 1, BottomClipPlane = 2, UnderlayBottom = 3, ViewDepthPlane = 4 }

    public partial class PlanViewRange
    {
        private readonly Dictionary<PlanViewPlane, (ElementId Nivel, double Deslocamento)> planos;
        internal PlanViewRange(Dictionary<PlanViewPlane, (ElementId, double)> p) { planos = p; }
        public double GetOffset(PlanViewPlane plane) => planos[plane].Deslocamento;
        public ElementId GetLevelId(PlanViewPlane plane) => planos[plane].Nivel;
    }

    public partial class View
    {
        private ElementId modeloId = ElementId.InvalidElementId;

        public ElementId ViewTemplateId
        {
            get => modeloId;
            set
            {
                if (value != ElementId.InvalidElementId && !(Document.GetElement(value) is View m && m.IsTemplate))
                    throw new Autodesk.Revit.Exceptions.ArgumentException($"{value} não é um modelo de vista.");
                Document.ExigirTransacao();
                var antes = modeloId;
                modeloId = value;
                Document.RegistrarDesfazer(() => modeloId = antes);
            }
        }
    }

    /// <summary>JSON: "levelId" (the plan's level), "cutOffset" (feet above it, default 4), "hidden" (ids hidden in the view).</summary>
    public partial class ViewPlan
    {
        private double corte = 4.0;

        public Level GenLevel => Document?.GetElement(LevelId) as Level;

        public PlanViewRange GetViewRange() => new PlanViewRange(faixa != null ? new Dictionary<PlanViewPlane, (ElementId, double)>(faixa) : new Dictionary<PlanViewPlane, (ElementId, double)>
        {
            [PlanViewPlane.TopClipPlane] = (LevelId, Math.Max(corte, 7.5)),
            [PlanViewPlane.CutPlane] = (LevelId, corte),
            [PlanViewPlane.BottomClipPlane] = (LevelId, 0),
            [PlanViewPlane.UnderlayBottom] = (LevelId, 0),
            [PlanViewPlane.ViewDepthPlane] = (LevelId, 0),
        });

        internal override bool Mostra(Element e) => MostraNaVista(e);

        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            corte = (double?)o["cutOffset"] ?? corte;
            foreach (var id in o["hidden"]?.AsArray() ?? new JsonArray()) ocultos.Add(new ElementId((long)id));
        }

        internal override void Gravar(JsonObject o)
        {
            base.Gravar(o);
            o["cutOffset"] = corte;
            if (ocultos.Count > 0) o["hidden"] = new JsonArray(ocultos.Select(i => (JsonNode)i.Value).ToArray());
        }
    }

    public enum FindReferenceTarget { Element = 0, Mesh = 1, Edge = 2, Curve = 3, Face = 4, All = 5 }

    public partial class ReferenceWithContext
    {
        private readonly Reference referencia;
        internal ReferenceWithContext(Reference r, double proximidade) { referencia = r; Proximity = proximidade; }
        public double Proximity { get; }
        public Reference GetReference() => referencia;
    }

    /// <summary>Casts rays against the wall faces of the view's model (and of its links when asked).</summary>
    public partial class ReferenceIntersector
    {
        private readonly View3D vista;
        public ReferenceIntersector(View3D view3d) { vista = view3d; }
        public bool FindReferencesInRevitLinks { get; set; }
        public FindReferenceTarget TargetType { get; set; } = FindReferenceTarget.All;

        public IList<ReferenceWithContext> Find(XYZ origin, XYZ direction)
        {
            XYZ d = direction.Normalize();
            var achados = new List<ReferenceWithContext>();
            var fontes = new List<(Document Doc, RevitLinkInstance Link, Transform T)> { (vista.Document, null, Transform.Identity) };
            if (FindReferencesInRevitLinks)
                foreach (var li in vista.Document.Elementos.OfType<RevitLinkInstance>().Where(x => x.GetLinkDocument() != null))
                    fontes.Add((li.GetLinkDocument(), li, li.GetTotalTransform()));
            foreach (var (doc, link, T) in fontes)
            {
                Transform inv = T.Inverse;
                XYZ o = inv.OfPoint(origin), dl = inv.OfVector(d);
                foreach (var geo in doc.Elementos.OfType<Wall>().Select(w => w.get_Geometry(new Options { ComputeReferences = true })).Where(g => g != null))
                    foreach (PlanarFace f in geo.OfType<Solid>().SelectMany(s => s.Faces.Cast<Face>()).OfType<PlanarFace>())
                    {
                        double cos = f.FaceNormal.DotProduct(dl);
                        if (Math.Abs(cos) < 1e-9) continue;
                        double t = f.FaceNormal.DotProduct(f.Origin - o) / cos;
                        if (t < 0 || f.Project(o + dl * t) is null) continue;
                        f.Reference.GlobalPoint = T.OfPoint(o + dl * t);
                        achados.Add(new ReferenceWithContext(link != null ? f.Reference.CreateLinkReference(link) : f.Reference, t));
                    }
            }
            return achados;
        }
    }
}
