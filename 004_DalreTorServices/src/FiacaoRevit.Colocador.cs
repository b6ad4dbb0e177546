/*
 * Holds shared Revit helpers: lookup tables, geometry walks that grow a box in a local frame or
 * gather solids, and family-parameter helpers that find or add a parameter and try formula
 * fallbacks. PorDentes uses these rules to fill a family document with one extrusion per possible
 * tooth, each driven by formulas. LimparPentesAntigos deletes generated pente types that no
 * instance uses. The nested Colocador turns millimetre points in a board's local frame into world
 * points through its transform. It places instances either on a level with a rotation or on
 * reference planes cached by normal and offset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace DalreTor.Services
{
    public static partial class FiacaoRevit
    {
        /// <summary>
        /// Used to format the plane cache key, so the decimal separator does not depend on the
        /// user's culture.
        /// </summary>
        private static readonly System.Globalization.CultureInfo INV = System.Globalization.CultureInfo.InvariantCulture;

        private static readonly Guid ESQUEMA = new Guid("bcf94c90-62fe-4551-b9bf-712219e23ebf");

        private static readonly string[] CORES = { "Vermelho", "Preto", "Branco", "Azul", "Verde" };

        private static readonly string[] TOPO = { "DPS 1", "DPS 2", "DPS 3", "DPS 4", "Disjuntor Geral", "IDR",
                                                  "DPS 5", "DPS 6", "DPS 7", "DPS 8" };

        /// <summary>
        /// Lookups ignore case, so "vermelho" and "VERMELHO" both find the red entry.
        /// </summary>
        private static readonly Dictionary<string, Color> PADRAO = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
        {
            ["Vermelho"] = new Color(0xC8, 0x1E, 0x1E),
            ["Preto"]    = new Color(0x23, 0x23, 0x23),
            ["Branco"]   = new Color(0xF2, 0xF2, 0xF2),
            ["Azul"]     = new Color(0x1E, 0x6E, 0xDC),
            ["Verde"]    = new Color(0x14, 0x96, 0x3C),
        };

        private static readonly Dictionary<string, (double[,] alt, double[,] surrA, int surN)> MapasDeAltura
            = new Dictionary<string, (double[,] alt, double[,] surrA, int surN)>();

        private static readonly double[] COLUNAS = { -3.0, -1.5, 0.0, 1.5, 3.0 };
        private static readonly Dictionary<string, MapaQuadro> Mapas = new Dictionary<string, MapaQuadro>();
        private static readonly Dictionary<string, (int modulos, int posicao)> Medidas = new Dictionary<string, (int modulos, int posicao)>();
        private static readonly HashSet<string> LidoDoDisco = new HashSet<string>();

        internal static string Abreviacao(int tipo)
        {
            // Only zero gives "coment."; every other value, negatives included, gives "circ.".
            return tipo != 0 ? "circ." : "coment.";
        }

        /// <summary>
        /// Maps the world point into the local frame with a.inv and widens the per-axis minimum
        /// (a.a) and maximum (a.b). For example, local (2,5,−1) with a=(0,0,0) and b=(1,1,1) gives
        /// a=(0,0,−1) and b=(2,5,1). The box only grows, so a.a and a.b must start at values no
        /// real point can beat.
        /// </summary>
        static void TocarP(XYZ w, ref EstadoInversao a)
        {
            XYZ local = a.inv.OfPoint(w);
            a.a[0] = Math.Min(a.a[0], local.X);
            a.a[1] = Math.Min(a.a[1], local.Y);
            a.a[2] = Math.Min(a.a[2], local.Z);
            a.b[0] = Math.Max(a.b[0], local.X);
            a.b[1] = Math.Max(a.b[1], local.Y);
            a.b[2] = Math.Max(a.b[2], local.Z);
        }

        /// <summary>
        /// Recurses through nested instances, multiplying t by each instance transform so
        /// symbol-space points reach world space. Solids contribute their tessellated edge points,
        /// so curved edges add sampled points, not exact extremes. Solids without faces are
        /// skipped, and objects other than solids, instances and meshes add nothing.
        /// </summary>
        static void ColetarGeom(GeometryElement ge, Transform t, ref EstadoInversao a)
        {
            if (ge == null) return;
            foreach (GeometryObject obj in ge)
            {
                if (obj is Solid s)
                {
                    if (s.Faces.Size == 0) continue;
                    foreach (object edgeObj in s.Edges)
                        foreach (XYZ pt in ((Edge)edgeObj).Tessellate())
                            TocarP(t.OfPoint(pt), ref a);
                }
                else if (obj is GeometryInstance gi)
                {
                    ColetarGeom(gi.GetSymbolGeometry(), t.Multiply(gi.Transform), ref a);
                }
                else if (obj is Mesh m)
                {
                    for (int i = 0; i < m.Vertices.Count; i++) TocarP(t.OfPoint(m.Vertices[i]), ref a);
                }
            }
        }

        /// <summary>
        /// Keeps each solid with faces paired with its accumulated transform instead of
        /// transforming the solid itself. Meshes and other objects are ignored here.
        /// </summary>
        static void ColetarSolidos(GeometryElement ge, Transform t, ref EstadoSolidos a)
        {
            if (ge == null) return;
            foreach (GeometryObject obj in ge)
            {
                if (obj is Solid s)
                {
                    if (s.Faces.Size > 0) a.r.Add((s, t));
                }
                else if (obj is GeometryInstance gi)
                {
                    ColetarSolidos(gi.GetSymbolGeometry(), t.Multiply(gi.Transform), ref a);
                }
            }
        }

        /// <summary>
        /// Returns an empty string both when no family parameter drives the element's visibility
        /// and when any step of the lookup throws.
        /// </summary>
        private static string NomeVisibilidade(Element e, ref GerenteFamilia a)
        {
            try
            {
                return a.fm.GetAssociatedFamilyParameter(e.get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM))?.Definition.Name ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Group, spec and instance flag only matter when the parameter is added; an existing
        /// parameter with that name is returned unchanged.
        /// </summary>
        private static FamilyParameter ParamFamilia(string nome, ForgeTypeId grupo, ForgeTypeId spec, bool inst, ref GerenteFamiliaTipos a)
        {
            return a.fm.get_Parameter(nome) ?? a.fm.AddParameter(nome, grupo, spec, inst);
        }

        /// <summary>
        /// Stops at the first formula Revit accepts. If every one is rejected, it throws with the
        /// last error's message; with an empty array, that message part is null.
        /// </summary>
        private static void FormulaFamilia(FamilyParameter fp, string[] alternativas, ref GerenteFamiliaTipos a)
        {
            Exception ultimo = null;
            foreach (string alt in alternativas)
            {
                try { a.fm.SetFormula(fp, alt); return; }
                catch (Exception e) { ultimo = e; }
            }
            throw new InvalidOperationException(
                "o Revit recusou a fórmula de '" + fp.Definition.Name + "' (" + string.Join(" / ", alternativas) + "): " + (ultimo != null ? ultimo.Message : null));
        }

        internal static XYZ PontoMm(double xMm, double yMm)
        {
            // Z is always zero; millimetres are divided by MM_PE.
            return new XYZ(xMm / MM_PE, yMm / MM_PE, 0);
        }

        /// <summary>
        /// Runs inside an open family document. It needs 'Quantidade de conectores' and 'Diminuir
        /// barramento', derives the pin count and pin start/end parameters, and sets the type
        /// values on every type. It then builds one small extrusion per possible tooth, tying its
        /// depth, material and visibility to parameters. It returns the tooth count, and comp
        /// describes what happened to the length formula.
        /// </summary>
        private static int PorDentes(Document fd, FamilyManager fm, out string comp)
        {
            FamilyParameter Param(string nome, ForgeTypeId grupo, ForgeTypeId spec, bool inst)
                => fm.get_Parameter(nome) ?? fm.AddParameter(nome, grupo, spec, inst);

            void Formula(FamilyParameter fp, string[] alternativas)
            {
                Exception ultimo = null;
                foreach (string alt in alternativas)
                {
                    try { fm.SetFormula(fp, alt); return; }
                    catch (Exception e) { ultimo = e; }
                }
                throw new InvalidOperationException(
                    "o Revit recusou a fórmula de '" + fp.Definition.Name + "' (" + string.Join(" / ", alternativas) + "): " + (ultimo != null ? ultimo.Message : null));
            }

            XYZ P(double xMm, double yMm) => new XYZ(xMm / MM_PE, yMm / MM_PE, 0);

            // Both required parameters are checked before anything in the family is changed.
            FamilyParameter pinosIn = fm.get_Parameter("Quantidade de conectores");
            if (pinosIn == null) throw new InvalidOperationException("a família não tem o 'Quantidade de conectores'");
            if (fm.get_Parameter("Diminuir barramento") == null)
                throw new InvalidOperationException("a família não tem o 'Diminuir barramento'");

            // Maior "Quantidade de conectores" entre os tipos da família.
            List<FamilyType> todas = fm.Types.Cast<FamilyType>().ToList();
            int maior = 0;
            foreach (FamilyType t in todas)
            {
                // Types whose value is unset or unreadable count as 0.
                try { maior = Math.Max(maior, t.AsInteger(pinosIn) ?? 0); } catch { }
            }
            // Clamped to 24..60: a maximum of 12 builds 24 teeth, 40 builds 40 and 100 builds 60;
            // a family where every type reads 0 still gets 24.
            int dentes = Math.Max(24, Math.Min(60, maior));

            // The first formula keeps the pin count at least 1; the plain difference is only the
            // fallback if Revit rejects the if().
            Formula(Param("Pinos do pente", GroupTypeId.Geometry, SpecTypeId.Int.Integer, true),
                new[] { "if(Quantidade de conectores - Diminuir barramento < 1, 1, Quantidade de conectores - Diminuir barramento)",
                        "Quantidade de conectores - Diminuir barramento" });

            FamilyParameter pfParam = Param("Pinos para cima", GroupTypeId.Geometry, SpecTypeId.Boolean.YesNo, true);
            FamilyParameter versaoParam = Param("Versão Ralnetix", GroupTypeId.Data, SpecTypeId.Int.Integer, false);
            FamilyParameter wpsIn = Param("Ralnetix pino embaixo início", GroupTypeId.Geometry, SpecTypeId.Length, false);
            FamilyParameter wpsFim = Param("Ralnetix pino embaixo fim", GroupTypeId.Geometry, SpecTypeId.Length, false);
            FamilyParameter wps1In = Param("Ralnetix pino em cima início", GroupTypeId.Geometry, SpecTypeId.Length, false);
            FamilyParameter wps1Fim = Param("Ralnetix pino em cima fim", GroupTypeId.Geometry, SpecTypeId.Length, false);
            foreach (FamilyType ft in todas)
            {
                // fm.Set writes to the current type, so each type must be made current before its
                // values are written. The lengths below are in feet.
                fm.CurrentType = ft;
                fm.Set(versaoParam, VERSAO_PENTE);
                fm.Set(pfParam, 0);
                fm.Set(wpsIn, -0.01971784776902887);   // -6,01 mm
                fm.Set(wpsFim, 0.009908136482939632);  // 3,02 mm
                fm.Set(wps1In, 0.05255905511811023);   // 16,02 mm
                fm.Set(wps1Fim, 0.08218503937007873);  // 25,05 mm
            }
            FamilyParameter wpInicio = Param("Ralnetix pino início", GroupTypeId.Geometry, SpecTypeId.Length, true);
            FamilyParameter wpFim = Param("Ralnetix pino fim", GroupTypeId.Geometry, SpecTypeId.Length, true);
            // The instance-level start and end pick the upper or lower pair of type values
            // depending on 'Pinos para cima', which is set to 0 (no) above.
            Formula(wpInicio, new[] { "if(Pinos para cima, Ralnetix pino em cima início, Ralnetix pino embaixo início)" });
            Formula(wpFim, new[] { "if(Pinos para cima, Ralnetix pino em cima fim, Ralnetix pino embaixo fim)" });

            // Stays "as it was" when the family has no 'Comp. ajustado' or Revit rejects the
            // formula; for 10 pins the formula gives 191 mm.
            comp = "comprimento como estava";
            FamilyParameter compParam = fm.get_Parameter("Comp. ajustado");
            if (compParam != null)
            {
                try
                {
                    fm.SetFormula(compParam, "Pinos do pente * 18 mm + 11 mm");
                    comp = "comprimento = 18 mm × pinos + 11 mm";
                }
                catch { }
            }

            bool temFases = fm.get_Parameter("Fases") != null;
            FamilyParameter mtr = fm.get_Parameter("Barramento");

            // One sketch plane through the origin with normal Z is shared by every tooth
            // extrusion.
            SketchPlane sp = SketchPlane.Create(fd, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero));

            // Uma extrusão por dente possível, centrada em 14,5 + 18·(i−1) mm.
            for (int i = 1; i <= dentes; i++)
            {
                // Tooth i is centred at 14.5 + 18·(i−1) mm, so tooth 1 spans 11.67..17.33 mm and
                // tooth 3 is centred at 50.5 mm. Each is 5.66 mm wide.
                double cm = 14.5 + 18.0 * (i - 1);
                double xIni = cm - 2.83;
                double xFim = cm + 2.83;
                // z0 and z1 feed the Y coordinate of P, so each profile is a 5.66 × 2 mm rectangle
                // in the sketch plane.
                const double z0 = -3.0;
                const double z1 = -1.0;

                CurveArray loop = new CurveArray();
                loop.Append(Line.CreateBound(P(xIni, z0), P(xFim, z0)));
                loop.Append(Line.CreateBound(P(xFim, z0), P(xFim, z1)));
                loop.Append(Line.CreateBound(P(xFim, z1), P(xIni, z1)));
                loop.Append(Line.CreateBound(P(xIni, z1), P(xIni, z0)));
                CurveArrArray loops = new CurveArrArray();
                loops.Append(loop);

                // The 1 mm depth is only provisional, because the start and end are tied to the
                // Ralnetix parameters right after.
                Extrusion ext = fd.FamilyCreate.NewExtrusion(true, loops, sp, 1.0 / MM_PE);

                fm.AssociateElementParameterToFamilyParameter(
                    ext.get_Parameter(BuiltInParameter.EXTRUSION_START_PARAM), wpInicio);
                fm.AssociateElementParameterToFamilyParameter(
                    ext.get_Parameter(BuiltInParameter.EXTRUSION_END_PARAM), wpFim);
                // The material link is optional: without a 'Barramento' parameter, or if Revit
                // refuses it, the tooth keeps its own material.
                if (mtr != null)
                {
                    try { fm.AssociateElementParameterToFamilyParameter(
                        ext.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM), mtr); } catch { }
                }

                // Each tooth gets its own Yes/No parameter named with two digits, e.g. "Ralnetix
                // pino 07". With 'Pinos do pente' = 20, teeth 1..20 are visible and the rest
                // hidden. The '> i−1' form is the same test for integers, tried only if '>= i' is
                // rejected. When Fases exists, the last fallback drops the Fases > 0 condition.
                FamilyParameter vis = Param($"Ralnetix pino {i:00}", GroupTypeId.Visibility, SpecTypeId.Boolean.YesNo, true);
                if (temFases)
                {
                    Formula(vis, new[] { $"and(Pinos do pente >= {i}, Fases > 0)",
                                         $"and(Pinos do pente > {i - 1}, Fases > 0)",
                                         $"Pinos do pente >= {i}" });
                }
                else
                {
                    Formula(vis, new[] { $"Pinos do pente >= {i}",
                                         $"Pinos do pente > {i - 1}" });
                }

                fm.AssociateElementParameterToFamilyParameter(
                    ext.get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM), vis);
            }
            // Returns the number of teeth built, not the number visible.
            return dentes;
        }

        // Apaga os tipos de pente gerados antes que nenhuma instância usa mais.
        public static int LimparPentesAntigos(Autodesk.Revit.DB.Document doc)
        {
            // Candidates are symbols whose name contains " · Ralnetix " and whose family name,
            // after Montador.Norm, starts with "BARRAMENTO DE FASE".
            List<FamilySymbol> antigos = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(s => s.Name.Contains(" · Ralnetix ") && Montador.Norm(s.FamilyName).StartsWith("BARRAMENTO DE FASE"))
                .ToList();
            if (antigos.Count == 0) return 0;

            // Ids of the types used by every family instance in the document; a candidate found
            // here is kept.
            HashSet<long> usados = new HashSet<long>(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>().Select(f => f.Symbol.Id.Value));

            int removidos = 0;
            foreach (FamilySymbol simbolo in antigos.Where(s => !usados.Contains(s.Id.Value)))
            {
                // A symbol Revit refuses to delete is skipped and not counted.
                try { doc.Delete(simbolo.Id); removidos++; }
                catch { }
            }
            return removidos;
        }

        private sealed partial class Colocador
        {
            private readonly Document _doc;
            private readonly Transform _tf;
            /// <summary>
            /// The inverse is computed once and used by Medir and exposed through Inv.
            /// </summary>
            private readonly Transform _inv;
            private readonly string _quadro;

            /// <summary>
            /// Counts distinct reference planes created by this placer, not instances placed.
            /// </summary>
            public int Planos => _planos.Count;

            /// <summary>
            /// Keyed by "normal index|offset in mm", so components on the same face share one
            /// plane.
            /// </summary>
            private readonly Dictionary<string, ReferencePlane> _planos = new Dictionary<string, ReferencePlane>();
            public readonly List<(string, P3, P3)> Postas = new List<(string, P3, P3)>();

            public Colocador(Document doc, Transform tf, string quadro)
            {
                _doc = doc;
                _tf = tf;
                _inv = tf.Inverse;
                _quadro = quadro;
            }

            private static XYZ Dir(int n)
            {
                // 0 gives +X, 1 −X, 2 +Y, 3 −Y and 4 +Z; any other value gives −Z.
                switch (n)
                {
                    case 0: return XYZ.BasisX;
                    case 1: return -XYZ.BasisX;
                    case 2: return XYZ.BasisY;
                    case 3: return -XYZ.BasisY;
                    case 4: return XYZ.BasisZ;
                }
                return -XYZ.BasisZ;
            }

            private static XYZ DirX(int n)
            {
                // Normals ±X (0 and 1) get Z as the in-plane direction and all others get X, so
                // for indices 0..5 the result is perpendicular to Dir(n).
                return n > 1 ? XYZ.BasisX : XYZ.BasisZ;
            }

            public XYZ Mundo(P3 p)
            {
                // Local millimetres are converted to internal units, then mapped to world
                // coordinates by the board transform.
                return _tf.OfPoint(new XYZ(p.X / MM_PE, p.Y / MM_PE, p.Z / MM_PE));
            }

            public FamilyInstance Por(FamilySymbol s, P3 centro, int normal, string nome)
            {
                // An inactive symbol cannot be placed, so it is activated and the document
                // regenerated first.
                if (!s.IsActive)
                {
                    s.Activate();
                    _doc.Regenerate();
                }
                XYZ n = _tf.OfVector(Dir(normal));
                XYZ x = _tf.OfVector(DirX(normal));
                XYZ pw = Mundo(centro);

                if (s.Family.FamilyPlacementType != FamilyPlacementType.WorkPlaneBased)
                {
                    // The level comes from the board element when _quadro resolves to a family
                    // instance. Otherwise it is the level whose elevation is closest to the
                    // point's Z, and with no levels at all the instance is placed without one.
                    ElementId nivelId = (_doc.GetElement(_quadro) as FamilyInstance)?.LevelId;
                    Level nivel = nivelId != null ? _doc.GetElement(nivelId) as Level : null;
                    nivel = nivel ?? new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>()
                        .OrderBy(l => Math.Abs(l.Elevation - pw.Z)).FirstOrDefault();
                    FamilyInstance fi = nivel != null
                        ? _doc.Create.NewFamilyInstance(pw, s, nivel, StructuralType.NonStructural)
                        : _doc.Create.NewFamilyInstance(pw, s, StructuralType.NonStructural);
                    // Regenerates so that GetTransform reflects the new instance before measuring
                    // its rotation.
                    _doc.Regenerate();
                    XYZ atual = fi.GetTransform().BasisX;
                    XYZ alvo = new XYZ(x.X, x.Y, 0);
                    // x is flattened to the XY plane; for ±X normals, x is vertical, the length is
                    // 0 and no rotation is done.
                    if (alvo.GetLength() > 1e-6)
                    {
                        // Signed angle from the current to the target direction: current (1,0) and
                        // target (0,1) give atan2(1,0) = π/2, a quarter turn counter-clockwise
                        // about Z.
                        double ang = Math.Atan2(atual.X * alvo.Y - atual.Y * alvo.X, atual.X * alvo.X + atual.Y * alvo.Y);
                        if (Math.Abs(ang) > 1e-6)
                            ElementTransformUtils.RotateElement(_doc, fi.Id, Line.CreateUnbound(pw, XYZ.BasisZ), ang);
                    }
                    Marcar(fi, _quadro, nome);
                    return fi;
                }

                // The offset is the plane's distance along n in mm, rounded to 0.1: normal 4 at
                // offset 1234.56 gives "4|1234.6".
                string chave = string.Format("{0}|{1}", normal, Math.Round(n.DotProduct(pw) * MM_PE, 1).ToString(INV));
                if (!_planos.TryGetValue(chave, out ReferencePlane plano))
                {
                    plano = NovoPlano(pw, n, x);
                    // A plane that cannot be marked is still used and cached.
                    try { Marcar(plano, _quadro, "plano dos componentes"); } catch { }
                    _planos[chave] = plano;
                }
                FamilyInstance f = _doc.Create.NewFamilyInstance(plano.GetReference(), pw, x, s);
                Marcar(f, _quadro, nome);
                try
                {
                    // Flips the work plane when the instance's Z points against the requested
                    // normal. Errors here leave the instance as placed.
                    if (f.GetTransform().BasisZ.DotProduct(n) < 0 && f.CanFlipWorkPlane)
                        f.IsWorkPlaneFlipped = !f.IsWorkPlaneFlipped;
                }
                catch { }
                return f;
            }

            private ReferencePlane NovoPlano(XYZ p, XYZ n, XYZ x)
            {
                // Legs are 20 mm long, and a normal with |Z| > 0.9 counts as horizontal.
                XYZ y = n.CrossProduct(x).Normalize();
                double tam = 20.0 / MM_PE;
                bool horizontal = Math.Abs(n.Z) > 0.9;

                // Candidate views are tried in order: the active view first, then up to four of
                // the preferred kind (sections for horizontal planes, plans otherwise), then up to
                // two of the other kind.
                List<View> vistas = new List<View>();
                if (_doc.ActiveView != null) vistas.Add(_doc.ActiveView);
                vistas.AddRange(new FilteredElementCollector(_doc)
                    .OfClass(horizontal ? typeof(ViewSection) : typeof(ViewPlan)).Cast<View>()
                    .Where(v => !v.IsTemplate).Take(4));
                vistas.AddRange(new FilteredElementCollector(_doc)
                    .OfClass(horizontal ? typeof(ViewPlan) : typeof(ViewSection)).Cast<View>()
                    .Where(v => !v.IsTemplate).Take(2));

                Exception ultimo = null;
                foreach (View vista in vistas)
                {
                    // Each view is tried with the legs in both orders, which gives opposite
                    // normals for the same plane.
                    foreach ((XYZ a, XYZ b) in new[] { (x, y), (y, x) })
                    {
                        try
                        {
                            return _doc.Create.NewReferencePlane2(p, p + a * tam, p + b * tam, vista);
                        }
                        catch (Exception e)
                        {
                            ultimo = e;
                        }
                    }
                }
                // Thrown only after every view and order fails; "sem vista" means there was no
                // view to try.
                throw new InvalidOperationException("não consegui criar o plano de referência: " + (ultimo?.Message ?? "sem vista"));
            }

            public bool Medir(FamilyInstance fi, out P3 min, out P3 max)
            {
                // The box is returned in the board's local frame because Caixa receives the cached
                // inverse transform.
                return Caixa(fi, _inv, out min, out max);
            }

            public Transform Inv => _inv;
        }
    }
}
