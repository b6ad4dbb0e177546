/*
 * Finds electrical points in a Revit plan view, proposes one or two dimensions for each and draws
 * them. It collects points from the host document and from links judged electrical, walls from the
 * host and every visible link, and doors and windows, all in host coordinates and feet. Coletar
 * fills Disps, Faces (structural faces), FacesRevestimento (cladding faces) and Aberturas. Propor
 * then casts rays against those faces to find the wall behind each point and the nearest corner,
 * in-wall gap or door/window leaf along it, or two orthogonal walls for ceiling points. It then
 * removes duplicates and stacks the offsets. CotarNaVista or CriarEmVistaDeTeste turn Propostas
 * into dimensions inside one transaction, and Comparar reports on the dimensions already in the
 * view, so Coletar and Propor must run first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace DalreTor
{
    /// <summary>
    /// Cota ELE: acha os pontos elétricos (no arquivo e nos links de elétrica), as paredes
    /// da arquitetura e as portas/janelas, propõe a cota de cada ponto até o canto, o vão
    /// ou a folha mais perto e desenha as cotas na planta.
    /// </summary>
    internal partial class CotaMotor
    {
        private const double AFASTAMENTO_PAREDE_MM = 5d;
        private const double PASSO_EMPILHAR_MM = 4d;
        private const double AFASTAMENTO_TETO_MM = 3d;
        /// <summary>
        /// Preferred dimension type name; TipoDeCota compares it after Norm, so case, accents,
        /// hyphens and underscores do not matter.
        /// </summary>
        private const string NOME_TIPO_COTA = "COTA PADRÃO";
        /// <summary>
        /// When true, CotarNaVista adds 3D ray diagnostics to each dimension that ends on a door or
        /// window leaf, using a temporary 3D view.
        /// </summary>
        private const bool DIAGNOSTICO_RAIO_3D = false;

        /// <summary>
        /// Substrings of the normalized "family type" text that mark a point as an internal panel
        /// part; AddDisp drops such points unless they are electrical equipment.
        /// </summary>
        private static readonly string[] INTERNOS_QUADRO;
        /// <summary>
        /// Name patterns used by EhRevestimento, together with PADROES_ACABAMENTO and PADROES_OSSO,
        /// to sort walls into cladding and structural.
        /// </summary>
        private static readonly string[] PADROES_REVESTIMENTO;
        private static readonly string[] PADROES_ACABAMENTO;
        private static readonly string[] PADROES_OSSO;
        /// <summary>
        /// Categories whose instances are collected as electrical points.
        /// </summary>
        private static readonly BuiltInCategory[] CATS_ELE;
        private static readonly CultureInfo INV = CultureInfo.InvariantCulture;

        private readonly Document _doc;
        private readonly ViewPlan _vista;
        /// <summary>
        /// Plan scale, kept at 1 or more so that paper offsets computed from it never collapse to
        /// zero.
        /// </summary>
        private readonly int _escala;
        /// <summary>
        /// Offset of the cut plane above its level, in feet; ceiling searches and in-wall gap rays
        /// run at this height above each point's floor.
        /// </summary>
        private readonly double _corte;
        /// <summary>
        /// Absolute height of the view's cut plane; AlinharAlturas and ParadaPorProjecao use it to
        /// pick wall faces the plan actually cuts.
        /// </summary>
        private readonly double _zCorteVista;
        /// <summary>
        /// Counters and tallies gathered during collection and proposal, used only for the log
        /// lines.
        /// </summary>
        private int _dentroDeQuadro;
        private int _repetidasParede;
        private int _pontosForaDeEle;
        private int _apoioRevestimento;
        private int _alturaTrocada;
        /// <summary>
        /// Concrete and cladding faces together, built at the start of Propor so
        /// AcharParedeNaAltura can use it as its second try.
        /// </summary>
        private List<FaceCand> _todasFaces;

        /// <summary>
        /// Word lists matched against tokens of a link's name and title; a match in
        /// SIGLAS_NAO_COTAR overrides a match in SIGLAS_ELE.
        /// </summary>
        private static readonly string[] SIGLAS_ELE;
        private static readonly string[] SIGLAS_NAO_COTAR;
        /// <summary>
        /// Static cache shared by every instance: for each opening family symbol and leaf side, it
        /// remembers which reference type and index produced a matching dimension, so later
        /// openings of that family try it first.
        /// </summary>
        private static readonly Dictionary<string, (FamilyInstanceReferenceType, int)> _refAbertura = new Dictionary<string, (FamilyInstanceReferenceType, int)>();

        /// <summary>
        /// Converts metres to Revit internal feet; every distance in the class is in feet.
        /// </summary>
        static double M(double metros) { return metros / 0.3048; }

        /// <summary>
        /// Decides whether a link's points are dimensioned. It normalizes the instance name plus
        /// the linked document title and splits on any character that is not A–Z or 0–9, so only
        /// whole words count, not substrings. Any excluding word rejects the link before the
        /// electrical words are checked.
        /// </summary>
        private static bool LinkDeEletrica(RevitLinkInstance li, Document ld)
        {
            HashSet<string> palavras = new HashSet<string>(Regex.Split(Norm(li.Name + " " + ld?.Title), "[^A-Z0-9]+").Where(x => x.Length > 0));
            if (SIGLAS_NAO_COTAR.Any(palavras.Contains))
                return false;
            return SIGLAS_ELE.Any(palavras.Contains);
        }

        /// <summary>
        /// Points to dimension, in host coordinates, filled by Coletar and trimmed by
        /// RemoverInternosDeQuadro.
        /// </summary>
        public readonly List<Disp> Disps = new List<Disp>();
        /// <summary>
        /// Vertical planar faces of structural walls; rays search only these unless a list is
        /// passed.
        /// </summary>
        public readonly List<FaceCand> Faces = new List<FaceCand>();
        /// <summary>
        /// Faces of walls that EhRevestimento classified as cladding, kept apart so dimensions
        /// reach the structure behind them.
        /// </summary>
        public readonly List<FaceCand> FacesRevestimento = new List<FaceCand>();
        public readonly List<Abertura> Aberturas = new List<Abertura>();
        /// <summary>
        /// Not readonly because Deduplicar replaces the list with the kept subset.
        /// </summary>
        public List<Proposta> Propostas = new List<Proposta>();
        public readonly StringBuilder Log = new StringBuilder();

        /// <summary>
        /// Keyed by wall type name: width at the first sighting, number of walls seen and the
        /// cladding flag from the first sighting.
        /// </summary>
        private readonly Dictionary<string, (double, int, bool)> _tiposParede = new Dictionary<string, (double, int, bool)>();
        private readonly Dictionary<string, int> _internosIgnorados = new Dictionary<string, int>();
        /// <summary>
        /// Keyed by "Family : Type" of doors and windows without a usable width: count and the
        /// first instance, whose length parameters are logged.
        /// </summary>
        private readonly Dictionary<string, (int, FamilyInstance)> _semLargura = new Dictionary<string, (int, FamilyInstance)>();
        /// <summary>
        /// Keyed by ChaveTipo: votes for the wall direction, with index 0 for the family's sideways
        /// Z axis, 1 for facing and 2 for hand.
        /// </summary>
        private readonly Dictionary<string, int[]> _votosEixo = new Dictionary<string, int[]>();

        public CotaMotor(Document doc, ViewPlan vista)
        {
            _doc = doc;
            _vista = vista;
            _escala = Math.Max(1, vista.Scale);
            // Default cut offset of 1.2 m, kept when the view range can't be read.
            _corte = M(1.2);
            try
            {
                _corte = vista.GetViewRange().GetOffset(PlanViewPlane.CutPlane);
            }
            catch
            {
            }
            // First estimate of the cut height from the view's own level; the block below replaces
            // it when the cut plane names its own level.
            _zCorteVista = (vista.GenLevel?.Elevation ?? 0d) + _corte;
            try
            {
                PlanViewRange faixa = vista.GetViewRange();
                Level nivel = doc.GetElement(faixa.GetLevelId(PlanViewPlane.CutPlane)) as Level;
                if (nivel != null)
                    _zCorteVista = nivel.Elevation + faixa.GetOffset(PlanViewPlane.CutPlane);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Gathers everything Propor needs. Host elements come from the view, then each loaded,
        /// visible link, and after that points inside panels are removed and link heights are
        /// aligned to the architecture.
        /// </summary>
        public void Coletar()
        {
            ElementMulticategoryFilter filtroEle = new ElementMulticategoryFilter(CATS_ELE.ToList());
            ElementMulticategoryFilter filtroAberturas = new ElementMulticategoryFilter(new List<BuiltInCategory> { BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows });

            // Host elements are collected through the view, so only what the plan shows is used.
            ColetarDe(null, Transform.Identity,
                new FilteredElementCollector(_doc, _vista.Id).WherePasses(filtroEle).WhereElementIsNotElementType().ToElements(),
                new FilteredElementCollector(_doc, _vista.Id).OfClass(typeof(Wall)).ToElements(),
                new FilteredElementCollector(_doc, _vista.Id).WherePasses(filtroAberturas).WhereElementIsNotElementType().ToElements(),
                "arquivo", "vista");

            // Each link instance is handled on its own, with its transform, so the same linked
            // file placed twice yields two sets of geometry.
            foreach (RevitLinkInstance link in new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                Document ld = link.GetLinkDocument();
                // An unloaded link has no document and contributes nothing.
                if (ld == null)
                    continue;
                bool oculto = false;
                try
                {
                    // A link hidden in this view is skipped; if the check throws, the link is
                    // treated as visible.
                    oculto = link.IsHidden(_vista);
                }
                catch
                {
                }
                if (oculto)
                    continue;

                Transform T;
                try
                {
                    T = link.GetTotalTransform();
                }
                catch
                {
                    continue;
                }

                string modo = "vista";
                IList<Element> pontos, paredes, abert;
                try
                {
                    // Collects the link's elements as this view shows them. If the platform
                    // refuses the view filter for a link, the whole linked document is used and
                    // the log notes the fallback and the exception type.
                    pontos = new FilteredElementCollector(_doc, _vista.Id, link.Id).WherePasses(filtroEle).WhereElementIsNotElementType().ToElements();
                    paredes = new FilteredElementCollector(_doc, _vista.Id, link.Id).OfClass(typeof(Wall)).ToElements();
                    abert = new FilteredElementCollector(_doc, _vista.Id, link.Id).WherePasses(filtroAberturas).WhereElementIsNotElementType().ToElements();
                }
                catch (Exception ex)
                {
                    modo = "link inteiro (" + ex.GetType().Name + ")";
                    pontos = new FilteredElementCollector(ld).WherePasses(filtroEle).WhereElementIsNotElementType().ToElements();
                    paredes = new FilteredElementCollector(ld).OfClass(typeof(Wall)).ToElements();
                    abert = new FilteredElementCollector(ld).WherePasses(filtroAberturas).WhereElementIsNotElementType().ToElements();
                }

                // A link that isn't electrical still provides walls and openings, but its points
                // are dropped and counted. Only top-level instances are counted, to match what
                // AddDisp would keep.
                if (!LinkDeEletrica(link, ld))
                {
                    int ignorados = pontos.Count(e => e is FamilyInstance inst && inst.SuperComponent == null);
                    if (ignorados > 0)
                    {
                        _pontosForaDeEle += ignorados;
                        Log.AppendLine(string.Format("   link '{0}': {1} ponto(s) IGNORADO(S) — não é link de ELE (só referência)", link.Name, ignorados));
                    }
                    pontos = new List<Element>();
                }
                ColetarDe(link, T, pontos, paredes, abert, "link '" + link.Name + "'", modo);
            }

            // Panel removal runs before height alignment because its boxes come from unshifted
            // bounding boxes. Shifting the points first would move them out of the boxes they
            // belong to.
            RemoverInternosDeQuadro();
            AlinharAlturas();

            if (_internosIgnorados.Count > 0)
                Log.AppendLine("   ignorados por serem peça interna de quadro: " + string.Join(" · ", _internosIgnorados.OrderByDescending(k => k.Value).Select(k => string.Format("{0}={1}", k.Key, k.Value))));
            if (_dentroDeQuadro > 0)
                Log.AppendLine(string.Format("   ignorados por estarem DENTRO de um quadro: {0}", _dentroDeQuadro));

            // For openings that had no readable width, the most frequent family has its length
            // parameters listed, from the instance and from its type, up to 25 distinct entries,
            // so the parameter holding the width can be spotted in the log.
            if (_semLargura.Count > 0)
            {
                Log.AppendLine(string.Format("   portas/janelas SEM LARGURA lida ({0}) — nelas a cota vai até o vão da parede: ", _semLargura.Values.Sum(x => x.Item1))
                    + string.Join(" · ", _semLargura.OrderByDescending(k => k.Value.Item1).Select(k => string.Format("'{0}' ×{1}", k.Key, k.Value.Item1))));
                KeyValuePair<string, (int, FamilyInstance)> maisComum = _semLargura.OrderByDescending(k => k.Value.Item1).First();
                List<string> comprimentos = new List<string>();
                foreach (Element el in new Element[] { maisComum.Value.Item2, maisComum.Value.Item2?.Symbol })
                {
                    if (el == null)
                        continue;
                    foreach (Parameter par in el.Parameters)
                    {
                        try
                        {
                            // Only length-typed doubles that hold a value are listed; parameters
                            // that throw while being read are skipped.
                            if (par.StorageType != StorageType.Double || !par.HasValue || par.Definition?.GetDataType() != SpecTypeId.Length)
                                continue;
                            comprimentos.Add(par.Definition.Name + "=" + Mt(par.AsDouble()));
                        }
                        catch
                        {
                        }
                    }
                }
                Log.AppendLine("      comprimentos de '" + maisComum.Key + "': " + (comprimentos.Count > 0 ? string.Join(" · ", comprimentos.Distinct().Take(25)) : "nenhum"));
            }

            // Lists wall types by frequency with the flag AddFaces gave them.
            Log.AppendLine("   tipos de parede (REV = revestimento, ignorado; a cota vai até o concreto):");
            foreach (KeyValuePair<string, (double, int, bool)> tipo in _tiposParede.OrderByDescending(k => k.Value.Item2))
                Log.AppendLine(string.Format("      {0} {1} · {2} m · {3}×", tipo.Value.Item3 ? "REV  " : "OSSO ", tipo.Key, Mt(tipo.Value.Item1), tipo.Value.Item2));
        }

        /// <summary>
        /// Adds one source's points, wall faces and openings, then logs what that source added.
        /// Counts are taken before and after so each source reports only its own share. Nothing is
        /// logged when it adds no points and no openings and has no walls.
        /// </summary>
        private void ColetarDe(RevitLinkInstance li, Transform T, IList<Element> pontos, IList<Element> paredes, IList<Element> abert, string origem, string modo)
        {
            int dispsAntes = Disps.Count;
            int facesAntes = Faces.Count;
            int aberturasAntes = Aberturas.Count;
            foreach (Element e in pontos)
                AddDisp(li, T, e);
            foreach (Element e in paredes)
                AddFaces(li, T, e);
            foreach (Element e in abert)
                AddAbertura(li, T, e);
            if (Disps.Count > dispsAntes || paredes.Count > 0 || Aberturas.Count > aberturasAntes)
                Log.AppendLine(string.Format("   {0}: {1} ponto(s), {2} parede(s) / {3} face(s) de concreto, ", origem, Disps.Count - dispsAntes, paredes.Count, Faces.Count - facesAntes)
                    + string.Format("{0} porta(s)/janela(s) · coleta: {1}", Aberturas.Count - aberturasAntes, modo));
        }

        /// <summary>
        /// Turns one electrical instance into a Disp in host coordinates. Nested components and
        /// instances without a point location are skipped, so each family is counted once at its
        /// top level.
        /// </summary>
        private void AddDisp(RevitLinkInstance li, Transform T, Element e)
        {
            FamilyInstance fi = e as FamilyInstance;
            if (fi == null || fi.SuperComponent != null)
                return;
            LocationPoint lp = fi.Location as LocationPoint;
            if (lp == null)
                return;

            // Hand and facing are flattened to the plan; either becomes null when the family's
            // axis is vertical.
            Disp d = new Disp
            {
                Link = li,
                T = T,
                Fi = fi,
                P = T.OfPoint(lp.Point),
                Hand = Horiz(T.OfVector(fi.HandOrientation)),
                Facing = Horiz(T.OfVector(fi.FacingOrientation)),
                Familia = fi.Symbol?.FamilyName ?? "",
                Tipo = fi.Symbol?.Name ?? "",
                Categoria = fi.Category?.Name ?? ""
            };
            try
            {
                // When the instance's local Z lies almost flat (|Z| below 0.2), the family is
                // placed on its side. That flattened axis becomes a third candidate direction for
                // the wall behind it.
                XYZ eixoZ = T.OfVector(fi.GetTransform().BasisZ);
                if (Math.Abs(eixoZ.Z) < 0.2)
                    d.Z = Horiz(eixoZ);
            }
            catch
            {
            }
            // Keeps the insertion height before any correction; RelatorioDosTipos reports it next
            // to the height used in the calculations.
            d.ZOrigem = d.P.Z;
            try
            {
                // If the insertion point lies more than 2 cm outside the vertical span of the
                // transformed bounding box, the point is moved to the box's mid-height. For
                // example, an origin at the floor with a box spanning 0.30–0.40 m becomes 0.35 m.
                BoundingBoxXYZ bb = fi.get_BoundingBox(null);
                if (bb != null)
                {
                    double zMin = double.MaxValue;
                    double zMax = double.MinValue;
                    foreach (double x in new[] { bb.Min.X, bb.Max.X })
                        foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                            foreach (double z in new[] { bb.Min.Z, bb.Max.Z })
                            {
                                double zw = T.OfPoint(bb.Transform.OfPoint(new XYZ(x, y, z))).Z;
                                zMin = Math.Min(zMin, zw);
                                zMax = Math.Max(zMax, zw);
                            }
                    if (d.P.Z < zMin - M(0.02) || d.P.Z > zMax + M(0.02))
                        d.P = new XYZ(d.P.X, d.P.Y, (zMin + zMax) / 2d);
                }
            }
            catch
            {
            }

            string n = Norm(d.Familia + " " + d.Tipo);
            // Internal panel parts are recognized by name but never among electrical equipment
            // itself; they are tallied by family and not added.
            if (fi.Category?.Id.Value != (long)BuiltInCategory.OST_ElectricalEquipment && INTERNOS_QUADRO.Any(p => n.Contains(p)))
            {
                int vistos;
                _internosIgnorados[d.Familia] = _internosIgnorados.TryGetValue(d.Familia, out vistos) ? vistos + 1 : 1;
                return;
            }
            // These name markers mark ceiling points, which skip the wall search.
            d.Teto = n.Contains("OCTOGONAL") || n.Contains("PONTO DE LUZ");
            d.Piso = PisoDe(fi, T);
            // A lighting fixture with no sideways axis standing more than 2.25 m above its level
            // is also treated as a ceiling point.
            if (!d.Teto && d.Z == null && d.Piso.HasValue && d.P.Z - d.Piso.Value > M(2.25))
            {
                if (fi.Category?.Id.Value == (long)BuiltInCategory.OST_LightingFixtures)
                    d.Teto = true;
            }
            Disps.Add(d);
        }

        /// <summary>
        /// Moves each source's points vertically so their floor matches the base of the walls the
        /// plan cuts. The base is the most frequent bottom height among faces crossing the cut
        /// height, in 1 cm buckets. For example, walls based at 0.00 and a link whose points sit on
        /// a level at 3.00 give a shift of −3.00 m.
        /// </summary>
        private void AlinharAlturas()
        {
            List<FaceCand> cortadas = Faces.Where(f => f.Min.Z <= _zCorteVista + M(0.01) && f.Max.Z >= _zCorteVista - M(0.01)).ToList();
            if (cortadas.Count == 0)
            {
                Log.AppendLine("   altura: nenhuma parede da arquitetura cortada pela planta — os pontos ficaram na altura deles");
                return;
            }
            // Ties between buckets keep the first bucket seen, since OrderByDescending is stable.
            double baseParedes = cortadas.GroupBy(f => Math.Round(f.Min.Z / M(0.01))).OrderByDescending(g => g.Count()).First().First().Min.Z;

            // Host points have LinkId 0, so they form their own group.
            foreach (IGrouping<long, Disp> grupo in Disps.GroupBy(d => d.LinkId))
            {
                List<double> pisos = grupo.Where(d => d.Piso.HasValue).Select(d => d.Piso.Value).ToList();
                string origem = grupo.Key == 0L ? "pontos do arquivo" : "link '" + grupo.First().Link?.Name + "'";
                if (pisos.Count == 0)
                {
                    Log.AppendLine("   altura: " + origem + " sem nível nos pontos — ficaram na altura deles");
                    continue;
                }
                // The group's floor is the most frequent level height in 1 cm buckets; shifts
                // under 10 cm are ignored.
                double piso = pisos.GroupBy(z => Math.Round(z / M(0.01))).OrderByDescending(x => x.Count()).First().First();
                double delta = baseParedes - piso;
                if (Math.Abs(delta) < M(0.1))
                    continue;
                foreach (Disp d in grupo)
                {
                    // The floor height moves with the point, so heights above the floor used later
                    // stay the same.
                    d.P = new XYZ(d.P.X, d.P.Y, d.P.Z + delta);
                    if (d.Piso.HasValue)
                        d.Piso = d.Piso.Value + delta;
                }
                Log.AppendLine("   altura: " + origem + " está " + Mt(Math.Abs(delta)) + " m " + (delta < 0d ? "acima" : "abaixo")
                    + " da arquitetura (piso dos pontos " + Mt(piso) + " · base das paredes cortadas " + Mt(baseParedes)
                    + ") — as contas usam a altura deles sobre o piso da arquitetura");
            }
        }

        /// <summary>
        /// Drops points whose position falls inside the bounding box of an electrical equipment
        /// instance, grown by 3 cm on every side. A box never removes its own instance, but it does
        /// remove other equipment lying inside it.
        /// </summary>
        private void RemoverInternosDeQuadro()
        {
            long catEquip = (long)BuiltInCategory.OST_ElectricalEquipment;
            List<(Disp, XYZ, XYZ)> caixas = new List<(Disp, XYZ, XYZ)>();
            foreach (Disp quadro in Disps.Where(d => d.Fi.Category != null && d.Fi.Category.Id.Value == catEquip))
            {
                BoundingBoxXYZ bb = null;
                try
                {
                    bb = quadro.Fi.get_BoundingBox(null);
                }
                catch
                {
                }
                if (bb == null)
                    continue;
                // The eight box corners are transformed into host coordinates and a new
                // axis-aligned box is taken around them, so rotated links still give a correct
                // extent.
                List<XYZ> cantos = new List<XYZ>();
                foreach (double x in new[] { bb.Min.X, bb.Max.X })
                    foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                        foreach (double z in new[] { bb.Min.Z, bb.Max.Z })
                            cantos.Add(quadro.T.OfPoint(bb.Transform.OfPoint(new XYZ(x, y, z))));
                double folga = M(0.03);
                caixas.Add((quadro,
                    new XYZ(cantos.Min(p => p.X) - folga, cantos.Min(p => p.Y) - folga, cantos.Min(p => p.Z) - folga),
                    new XYZ(cantos.Max(p => p.X) + folga, cantos.Max(p => p.Y) + folga, cantos.Max(p => p.Z) + folga)));
            }
            int antes = Disps.Count;
            Disps.RemoveAll(d => caixas.Any(c => c.Item1 != d
                && d.P.X >= c.Item2.X && d.P.X <= c.Item3.X
                && d.P.Y >= c.Item2.Y && d.P.Y <= c.Item3.Y
                && d.P.Z >= c.Item2.Z && d.P.Z <= c.Item3.Z));
            _dentroDeQuadro = antes - Disps.Count;
        }

        /// <summary>
        /// Adds a wall's vertical planar faces to the structural or the cladding list. Faces must
        /// have a reference so they can later be dimensioned. Their normal, origin and tessellated
        /// edge box are converted to host coordinates, while the inverse transform is kept for
        /// projecting onto the face in its own document.
        /// </summary>
        private void AddFaces(RevitLinkInstance li, Transform T, Element el)
        {
            Wall parede = el as Wall;
            if (parede == null)
                return;
            string tipo = parede.WallType?.Name ?? parede.Name;
            double largura = 0d;
            try
            {
                largura = parede.Width;
            }
            catch
            {
            }
            // The wall type is registered on every call, even when its geometry later fails, so
            // the log counts all walls seen.
            bool revestimento = EhRevestimento(tipo, largura);
            (double, int, bool) registro;
            (double, int, bool) visto = _tiposParede.TryGetValue(tipo, out registro) ? registro : (largura, 0, revestimento);
            _tiposParede[tipo] = (visto.Item1, visto.Item2 + 1, visto.Item3);

            List<FaceCand> destino = revestimento ? FacesRevestimento : Faces;
            GeometryElement geo;
            try
            {
                // References must be computed here, or the faces could not be used as dimension
                // ends.
                geo = parede.get_Geometry(new Options { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine });
            }
            catch
            {
                return;
            }
            if (geo == null)
                return;

            Transform Tinv = T.Inverse;
            foreach (GeometryObject obj in geo)
            {
                Solid solido = obj as Solid;
                if (solido == null || solido.Faces.Size == 0)
                    continue;
                foreach (Face face in solido.Faces)
                {
                    PlanarFace pf = face as PlanarFace;
                    // Only faces whose normal is within about 6° of horizontal, and that carry a
                    // reference, are kept.
                    if (pf == null || Math.Abs(pf.FaceNormal.Z) > 0.1 || pf.Reference == null)
                        continue;
                    FaceCand fc = new FaceCand { Link = li, Tinv = Tinv, Elem = parede, Face = pf, N = T.OfVector(pf.FaceNormal).Normalize(), O = T.OfPoint(pf.Origin) };
                    double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                    double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                    foreach (EdgeArray laco in pf.EdgeLoops)
                        foreach (Edge aresta in laco)
                            foreach (XYZ pt in aresta.Tessellate())
                            {
                                XYZ w = T.OfPoint(pt);
                                minX = Math.Min(minX, w.X);
                                minY = Math.Min(minY, w.Y);
                                minZ = Math.Min(minZ, w.Z);
                                maxX = Math.Max(maxX, w.X);
                                maxY = Math.Max(maxY, w.Y);
                                maxZ = Math.Max(maxZ, w.Z);
                            }
                    // A face whose edges yield no points has no box and is skipped.
                    if (minX == double.MaxValue)
                        continue;
                    fc.Min = new XYZ(minX, minY, minZ);
                    fc.Max = new XYZ(maxX, maxY, maxZ);
                    destino.Add(fc);
                }
            }
        }

        /// <summary>
        /// Rules are checked in order. A width under 3 cm always means cladding, then a name
        /// starting with "REV ", then the structural patterns win over the cladding patterns.
        /// Finish patterns count only below 6 cm. For example, a 4 cm wall matching a finish
        /// pattern is cladding, but at 8 cm it is structural. A width of 0 (unread) skips the width
        /// rules.
        /// </summary>
        private static bool EhRevestimento(string tipo, double largura)
        {
            if (largura > 0d && largura < M(0.03))
                return true;
            string n = Norm(tipo);
            if (n.StartsWith("REV "))
                return true;
            if (PADROES_OSSO.Any(p => n.Contains(p)))
                return false;
            if (PADROES_REVESTIMENTO.Any(p => n.Contains(p)))
                return true;
            return largura > 0d && largura < M(0.06) && PADROES_ACABAMENTO.Any(p => n.Contains(p));
        }

        /// <summary>
        /// Records a door or window with its centre, hand direction, width and vertical extent in
        /// host coordinates. Instances whose hand is vertical or whose width isn't positive are
        /// only tallied by name, keeping the first instance for the log.
        /// </summary>
        private void AddAbertura(RevitLinkInstance li, Transform T, Element e)
        {
            FamilyInstance fi = e as FamilyInstance;
            if (fi == null || fi.SuperComponent != null)
                return;
            LocationPoint lp = fi.Location as LocationPoint;
            if (lp == null)
                return;

            XYZ hand = Horiz(T.OfVector(fi.HandOrientation));
            double largura = LarguraDe(fi);
            if (hand == null || largura <= 0d)
            {
                // The name is "Family : Type", or just the type name when both are equal.
                string nome = fi.Symbol?.FamilyName != fi.Symbol?.Name
                    ? fi.Symbol?.FamilyName + " : " + fi.Symbol?.Name
                    : fi.Symbol?.Name ?? "?";
                (int, FamilyInstance) visto;
                _semLargura[nome] = _semLargura.TryGetValue(nome, out visto) ? (visto.Item1 + 1, visto.Item2) : (1, fi);
                return;
            }

            // Without a readable box the extent stays open in both directions, so any cut height
            // falls inside it.
            double zMin = double.MinValue;
            double zMax = double.MaxValue;
            try
            {
                BoundingBoxXYZ bb = fi.get_BoundingBox(null);
                if (bb != null)
                {
                    // Only the box's Min and Max corners are transformed, which is enough for the
                    // vertical extent.
                    List<double> zs = new[] { bb.Min, bb.Max }.Select(q => T.OfPoint(bb.Transform.OfPoint(q)).Z).ToList();
                    zMin = zs.Min();
                    zMax = zs.Max();
                }
            }
            catch
            {
            }
            Aberturas.Add(new Abertura
            {
                Link = li,
                Fi = fi,
                C = T.OfPoint(lp.Point),
                Hand = hand,
                Largura = largura,
                ZMin = zMin,
                ZMax = zMax,
                Tipo = fi.Category?.Id.Value == (long)BuiltInCategory.OST_Windows ? "janela" : "porta",
                Nome = fi.Symbol?.FamilyName + " : " + fi.Symbol?.Name
            });
        }

        /// <summary>
        /// Finds the point's level from LevelId, then the schedule-level parameter, then the
        /// family-level parameter. The level elevation is returned in host coordinates by
        /// transforming a point at that height, so a link's vertical offset is included. Returns
        /// null when no level is found or reading fails.
        /// </summary>
        private static double? PisoDe(FamilyInstance fi, Transform T)
        {
            try
            {
                Document doc = fi.Document;
                ElementId nivelId = fi.LevelId;
                if (nivelId == null || nivelId == ElementId.InvalidElementId)
                    nivelId = fi.get_Parameter(BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM)?.AsElementId() ?? ElementId.InvalidElementId;
                if (nivelId == ElementId.InvalidElementId)
                    nivelId = fi.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM)?.AsElementId() ?? ElementId.InvalidElementId;
                Level nivel = doc.GetElement(nivelId) as Level;
                if (nivel != null)
                    return T.OfPoint(new XYZ(0d, 0d, nivel.Elevation)).Z;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Builds Propostas from Disps. Axis votes come before the per-point search because
        /// EixoDoTipo reads them. Wall points that find no wall go to the ceiling path. Duplicates
        /// are removed before stacking so removed dimensions don't take up lanes.
        /// </summary>
        public void Propor()
        {
            _todasFaces = Faces.Concat(FacesRevestimento).ToList();
            VotarEixos();
            foreach (Disp d in Disps)
            {
                if (!d.Teto)
                    AcharParedeAtras(d);
                if (d.Atras != null)
                    ProporParede(d);
                else
                    ProporTeto(d);
            }
            Deduplicar();
            EmpilharParede();
            if (_apoioRevestimento > 0)
                Log.AppendLine(string.Format("   {0} ponto(s) de parede sem concreto atrás: apoiados na parede de revestimento (a cota segue ao longo dela)", _apoioRevestimento));
            if (_alturaTrocada > 0)
                Log.AppendLine(string.Format("   {0} ponto(s) sem parede na altura da origem: a parede foi achada a 50 cm do piso (a origem da família não fica na caixa)", _alturaTrocada));
            if (_repetidasParede > 0)
                Log.AppendLine(string.Format("   cotas repetidas retiradas: {0} de pontos no mesmo alinhamento da parede", _repetidasParede));
            RelatorioDosTipos();
        }

        /// <summary>
        /// Groups points by family and type; the type name alone is used when it repeats the family
        /// name.
        /// </summary>
        private static string ChaveTipo(Disp d)
        {
            if (d.Familia != d.Tipo)
                return d.Familia + " : " + d.Tipo;
            return d.Tipo;
        }

        /// <summary>
        /// For each wall point, tries each distinct candidate axis against structural faces only,
        /// up to 20 cm behind. Axes within about 11° of an earlier one are skipped. An axis's error
        /// is how far the wall sits from the point; a later axis must beat the current best by more
        /// than 5 mm. The winner votes only if its error is at most 5 cm. For example, facing at 1
        /// cm beats hand at 3 cm, while a best of 7 cm gives no vote.
        /// </summary>
        private void VotarEixos()
        {
            foreach (Disp d in Disps.Where(x => !x.Teto))
            {
                XYZ[] eixos = { d.Z, d.Facing, d.Hand };
                int melhor = -1;
                double menorErro = double.MaxValue;
                for (int i = 0; i < 3; i++)
                {
                    if (eixos[i] == null)
                        continue;
                    bool repetido = false;
                    for (int j = 0; j < i; j++)
                    {
                        if (eixos[j] != null && Math.Abs(eixos[i].DotProduct(eixos[j])) > 0.98)
                            repetido = true;
                    }
                    if (repetido)
                        continue;
                    (Parada, XYZ, double) achado = ParedeNoEixo(d, Faces, eixos[i], M(0.2), false, false);
                    if (achado.Item1 == null)
                        continue;
                    double erro = Math.Abs(achado.Item1.Dist - M(0.3));
                    if (erro < menorErro - M(0.005))
                    {
                        menorErro = erro;
                        melhor = i;
                    }
                }
                if (melhor < 0 || menorErro > M(0.05))
                    continue;
                string chave = ChaveTipo(d);
                int[] votos;
                if (!_votosEixo.TryGetValue(chave, out votos))
                    _votosEixo[chave] = votos = new int[3];
                votos[melhor]++;
            }
        }

        /// <summary>
        /// Picks the type's most voted axis, preferring Z, then facing, then hand on ties. The bool
        /// enables ParedeNoEixo's back-of-family preference and is true for Z and facing. Without
        /// votes it falls back to Z, then facing, which may be null.
        /// </summary>
        private (XYZ, bool, string) EixoDoTipo(Disp d)
        {
            int[] votos;
            if (_votosEixo.TryGetValue(ChaveTipo(d), out votos) && votos.Max() > 0)
            {
                int eixo = votos[0] >= votos[1] && votos[0] >= votos[2] ? 0 : votos[1] >= votos[2] ? 1 : 2;
                XYZ v = eixo == 0 ? d.Z : eixo == 1 ? d.Facing : d.Hand;
                if (v != null)
                    return (v, eixo < 2, eixo == 0 ? "Z" : eixo == 1 ? "frente" : "lado");
            }
            if (d.Z != null)
                return (d.Z, true, "Z");
            return (d.Facing, d.Facing != null, "frente");
        }

        /// <summary>
        /// Logs one line per point type (wall and ceiling counts, axis used, votes, median heights
        /// and dimension count), then up to 60 dimensions longer than 2 m with the candidates
        /// found.
        /// </summary>
        private void RelatorioDosTipos()
        {
            Dictionary<Disp, List<Proposta>> porDisp = Propostas.GroupBy(p => p.D).ToDictionary(g => g.Key, g => g.ToList());
            Log.AppendLine("   pontos por tipo — quantos · de parede/de teto · eixo da parede (votos Z/frente/lado) · cotas:");
            foreach (IGrouping<string, Disp> grupo in Disps.GroupBy(d => ChaveTipo(d)).OrderByDescending(x => x.Count()))
            {
                int deParede = grupo.Count(d => d.Atras != null);
                int deTeto = grupo.Count() - deParede;
                int[] votos;
                _votosEixo.TryGetValue(grupo.Key, out votos);
                IEnumerable<string> eixos = grupo.Where(d => d.EixoParede.Length > 0).GroupBy(d => d.EixoParede).Select(x => string.Format("{0} {1}", x.Key, x.Count()));
                int cotas = grupo.Sum(d =>
                {
                    List<Proposta> lista;
                    return porDisp.TryGetValue(d, out lista) ? lista.Count : 0;
                });
                List<Disp> comPiso = grupo.Where(d => d.Piso.HasValue).ToList();
                // Heights are medians above the floor, before correction and as used in the
                // calculations.
                string alturas = comPiso.Count == 0 ? "" : " · altura origem " + Med(comPiso.Select(d => d.ZOrigem - d.Piso.Value)) + " / contas " + Med(comPiso.Select(d => d.P.Z - d.Piso.Value)) + " m";
                Log.AppendLine(string.Format("      '{0}' ({1}) ×{2} · parede {3} / teto {4}{5}", grupo.Key, grupo.First().Categoria, grupo.Count(), deParede, deTeto, grupo.Any(d => d.Teto) ? " (teto pelo nome/altura)" : "")
                    + string.Format(" · eixo {0}{1}{2} · {3} cota(s)", string.Join(", ", eixos), votos != null ? string.Format(" ({0}/{1}/{2})", votos[0], votos[1], votos[2]) : "", alturas, cotas));
            }

            List<Proposta> longas = Propostas.Where(p => p.Valor > M(2d)).OrderByDescending(p => p.Valor).ToList();
            if (longas.Count > 0)
            {
                Log.AppendLine(string.Format("   cotas com mais de 2 m ({0}):", longas.Count));
                foreach (Proposta prop in longas.Take(60))
                    Log.AppendLine("      " + Mt(prop.Valor) + " " + prop.Eixo + " · " + ChaveTipo(prop.D) + " [" + prop.D.Chave + "] · "
                        + (prop.D.Atras != null ? "parede (" + prop.D.EixoParede + ")" : "teto") + " · até " + prop.Parada.Tipo + " · achou: " + prop.Candidatos);
            }

            // Returns the upper median: for four sorted values it takes the third.
            string Med(IEnumerable<double> xs)
            {
                List<double> ordenados = xs.OrderBy(x => x).ToList();
                if (ordenados.Count != 0)
                    return Mt(ordenados[ordenados.Count / 2]);
                return "?";
            }
        }

        /// <summary>
        /// Searches for the wall at the point's own height, then 50 cm above its floor if that
        /// differs by more than 5 cm, for families whose origin isn't on the box. On success at the
        /// second height, P is left at that height for ProporParede. When nothing is found, P is
        /// restored.
        /// </summary>
        private void AcharParedeAtras(Disp d)
        {
            XYZ original = d.P;
            List<double> alturas = new List<double> { original.Z };
            if (d.Piso.HasValue && Math.Abs(d.Piso.Value + M(0.5) - original.Z) > M(0.05))
                alturas.Add(d.Piso.Value + M(0.5));
            foreach (double z in alturas)
            {
                d.P = new XYZ(original.X, original.Y, z);
                if (!AcharParedeNaAltura(d))
                    continue;
                if (Math.Abs(z - original.Z) > 1e-06)
                {
                    _alturaTrocada++;
                    d.EixoParede = d.EixoParede + ", a " + Mt(z - d.Piso.Value) + " m do piso";
                }
                return;
            }
            d.P = original;
        }

        /// <summary>
        /// Looks for the wall behind a point, first among structural faces and then among all faces
        /// including cladding. The type's axis is searched up to 80 cm behind. When it finds
        /// nothing, or its cost exceeds 20 cm, the other non-parallel axes are tried up to 20 cm.
        /// An alternative replaces a found wall only if it is within 5 cm and cheaper. For example,
        /// a primary hit at 25 cm loses to a side axis hit at 2 cm.
        /// </summary>
        private bool AcharParedeNaAltura(Disp d)
        {
            (XYZ, bool, string) eixoTipo = EixoDoTipo(d);
            XYZ principal = eixoTipo.Item1;
            bool lado = eixoTipo.Item2;
            string nomeEixo = eixoTipo.Item3;
            List<(XYZ, string)> outros = new[] { (d.Z, "Z"), (d.Facing, "frente"), (d.Hand, "lado") }
                .Where(x => x.Item1 != null && (principal == null || Math.Abs(x.Item1.DotProduct(principal)) < 0.98)).ToList();

            // The second pass exists only when there are cladding faces; _todasFaces is null only
            // if this runs before Propor.
            List<FaceCand>[] listas = FacesRevestimento.Count > 0
                ? new[] { Faces, _todasFaces ?? Faces.Concat(FacesRevestimento).ToList() }
                : new[] { Faces };
            foreach (List<FaceCand> faces in listas)
            {
                (Parada, XYZ, double) achado = principal != null
                    ? ParedeNoEixo(d, faces, principal, M(0.8), lado, true)
                    : ((Parada)null, (XYZ)null, double.MaxValue);
                string eixoAchado = nomeEixo;
                if (achado.Item1 == null || achado.Item3 > M(0.2))
                {
                    foreach ((XYZ, string) outro in outros)
                    {
                        (Parada, XYZ, double) tentativa = ParedeNoEixo(d, faces, outro.Item1, M(0.2), false, true);
                        if (tentativa.Item1 == null)
                            continue;
                        if (achado.Item1 == null ? tentativa.Item3 < achado.Item3 : tentativa.Item3 <= M(0.05) && tentativa.Item3 < achado.Item3)
                        {
                            achado = tentativa;
                            eixoAchado = outro.Item2;
                        }
                    }
                }
                if (achado.Item1 != null)
                {
                    d.Atras = achado.Item1;
                    d.ParaSala = achado.Item2;
                    d.EixoParede = eixoAchado;
                    // A wall found only in the second pass rests on cladding, which the log and
                    // the axis label record.
                    if (faces != Faces)
                    {
                        _apoioRevestimento++;
                        d.EixoParede += ", revestimento";
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tests both senses of axis n and returns the best face with the room direction and a
        /// cost. Each ray starts 30 cm on the room side of the point and accepts only faces it
        /// enters. A face may therefore sit up to 20 cm in front of the point (a point sunk into
        /// the wall) or up to maxAtras behind. For example, a hit at 0.32 m means the wall is 2 cm
        /// behind.
        /// </summary>
        private (Parada, XYZ, double) ParedeNoEixo(Disp d, List<FaceCand> faces, XYZ n, double maxAtras, bool lado, bool checarConcreto)
        {
            (Parada, XYZ, double) melhor = (null, null, double.MaxValue);
            foreach (double sinal in new[] { -1d, 1d })
            {
                XYZ dir = n * sinal;
                XYZ origem = d.P - dir * M(0.3);
                Parada parada = Raio(origem, dir, Modo.Entrada, M(0.3) + maxAtras + M(0.01), 0.0001, faces);
                if (parada == null)
                    continue;
                double atras = parada.Dist - M(0.3);
                if (atras < -M(0.2) || atras > maxAtras)
                    continue;
                XYZ paraSala = -dir;
                // With lado set, a wall found along +n costs 5 cm more, so the wall behind the
                // family's back is preferred over one in front of it.
                double custo = Math.Abs(atras) + (lado && paraSala.DotProduct(n) <= 0d ? M(0.05) : 0d);
                // A start point that would sit inside structure is effectively excluded by the
                // large penalty, while still being returned if nothing else is found.
                if (checarConcreto && InicioDentroDeConcreto(d.P, paraSala, parada.Face))
                    custo += 1000d;
                if (custo < melhor.Item3)
                    melhor = (parada, paraSala, custo);
            }
            return melhor;
        }

        /// <summary>
        /// Tells whether the spot 3 cm into the room from this face, or from the point if it stands
        /// further out, lies inside another solid. Rays go into the room and both ways along the
        /// wall against all structural faces. A hit whose normal points along the ray is an exit,
        /// and two or more exits of the three mean the spot is enclosed.
        /// </summary>
        private bool InicioDentroDeConcreto(XYZ P, XYZ paraSala, FaceCand face)
        {
            XYZ naFace = P - paraSala * paraSala.DotProduct(P - face.O);
            double frente = Math.Max(0d, paraSala.DotProduct(P - naFace));
            XYZ inicio = naFace + paraSala * (frente + M(0.03));
            XYZ lateral = paraSala.CrossProduct(XYZ.BasisZ).Normalize();
            int saidas = 0;
            foreach (XYZ dir in new[] { paraSala, lateral, -lateral })
            {
                Parada parada = Raio(inicio, dir, Modo.Ambas, M(12d), 0.0001, null);
                if (parada != null && parada.Face.N.DotProduct(dir) > 0d)
                    saidas++;
            }
            return saidas >= 2;
        }

        /// <summary>
        /// Builds the wall dimension for a point. Candidates are taken in both senses along the
        /// wall: the nearest structural corner seen from the room, the end of the wall body seen
        /// from inside it at cut height, and door or window leaf edges on this wall. Gaps that
        /// duplicate a leaf are dropped, and the nearest candidate at 1 cm or more wins.
        /// </summary>
        private void ProporParede(Disp d)
        {
            XYZ along = d.ParaSala.CrossProduct(XYZ.BasisZ).Normalize();
            FaceCand face = d.Atras.Face;
            // Projects P onto the wall face plane; frente is how far P stands in front of it, and
            // it is zero when P is sunk in the wall.
            XYZ naFace = d.P - d.ParaSala * d.ParaSala.DotProduct(d.P - face.O);
            double frente = Math.Max(0d, d.ParaSala.DotProduct(d.P - naFace));
            XYZ origemSala = naFace + d.ParaSala * (frente + M(0.03));
            double piso = d.Piso ?? face.Min.Z;
            // Cut height above the point's floor, clamped to 5 cm inside the face's vertical
            // extent.
            double zCorte = Math.Max(face.Min.Z + M(0.05), Math.Min(face.Max.Z - M(0.05), piso + _corte));
            // Start of the in-wall ray: 3 cm behind the face, inside the wall body.
            XYZ dentro = new XYZ(naFace.X, naFace.Y, zCorte) - d.ParaSala * M(0.03);
            double posFace = along.DotProduct(naFace);

            List<Parada> cands = new List<Parada>();
            foreach (double sentido in new[] { 1d, -1d })
            {
                XYZ w = along * sentido;
                Parada canto = Raio(origemSala, w, Modo.Entrada, M(12d), 0.0001, null);
                if (canto != null)
                {
                    canto.Tipo = "canto";
                    canto.Dir = w;
                    cands.Add(canto);
                }
                // The in-wall gap ray runs only when the face reaches up to the cut height.
                Parada vao = face.Max.Z >= piso + _corte - M(0.05) ? RaioDentroDaParede(dentro, w, M(12d)) : null;
                if (vao != null)
                {
                    vao.Tipo = "vão";
                    vao.Dir = w;
                    cands.Add(vao);
                }
                foreach (Abertura ab in Aberturas)
                {
                    // An opening counts only if its hand is parallel to the wall within about 8°,
                    // its centre is within 30 cm of the face plane and the cut height falls inside
                    // its vertical extent with 5 cm slack.
                    if (Math.Abs(ab.Hand.DotProduct(along)) < 0.99
                        || Math.Abs(d.ParaSala.DotProduct(ab.C - naFace)) > M(0.3)
                        || piso + _corte < ab.ZMin - M(0.05)
                        || piso + _corte > ab.ZMax + M(0.05))
                        continue;
                    double centro = along.DotProduct(ab.C);
                    foreach (int lado in new[] { 1, -1 })
                    {
                        // Leaf edges lie at centre ± width/2 along the wall; the sign of
                        // hand·along keeps Lado tied to the family's own left and right. For
                        // example, with the point at 10.0, centre 11.0 and width 0.8, the edges
                        // are 0.6 and 1.4 ahead, and none are found in the opposite sense.
                        double dist = centro + lado * Math.Sign(ab.Hand.DotProduct(along)) * ab.Largura / 2d - posFace;
                        if (dist * sentido <= M(0.001))
                            continue;
                        cands.Add(new Parada { Abertura = ab, Lado = lado, Dist = Math.Abs(dist), Dir = w, Tipo = ab.Tipo });
                    }
                }
            }

            // Each leaf keeps the nearest gap in the same sense within 20 cm as a reserve face,
            // which CriarCota uses if no leaf reference works.
            foreach (Parada folha in cands.Where(x => x.Abertura != null))
            {
                folha.Reserva = cands.Where(v => v.Tipo == "vão" && v.Dir.DotProduct(folha.Dir) > 0d && Math.Abs(v.Dist - folha.Dist) < M(0.2))
                    .OrderBy(v => Math.Abs(v.Dist - folha.Dist)).FirstOrDefault();
            }
            // Gaps within 20 cm of a leaf in the same sense are removed so the leaf wins; the
            // reserve links above were made first and survive this.
            cands = cands.Where(c => c.Tipo != "vão" || !cands.Any(o => o.Abertura != null && o.Dir.DotProduct(c.Dir) > 0d && Math.Abs(o.Dist - c.Dist) < M(0.2))).ToList();

            Parada parada = cands.Where(c => c.Dist >= M(0.01)).OrderBy(c => c.Dist).FirstOrDefault();
            if (parada == null)
            {
                Log.AppendLine("   sem parada: " + d.Familia + " (" + d.Chave + ")");
                return;
            }
            // The line's base is P when it stands in front of the face, otherwise its projection
            // on the face.
            XYZ baseLinha = naFace + d.ParaSala * frente;
            // The offset is 5 mm on paper times the scale, so at 1:50 the line sits 0.25 m into
            // the room.
            double afastamento = M(0.005 * _escala);
            Propostas.Add(new Proposta
            {
                D = d,
                Dir = parada.Dir,
                Parada = parada,
                Eixo = Eixo(parada.Dir),
                OrigemSala = origemSala,
                BaseLinha = baseLinha,
                NormalLinha = d.ParaSala,
                Afastamento = afastamento,
                PontoLinha = baseLinha + d.ParaSala * afastamento,
                Candidatos = string.Join(" | ", cands.OrderBy(c => c.Dist).Take(5).Select(c => c.Tipo + (c.Dir.DotProduct(along) > 0d ? "→" : "←") + " " + Mt(c.Dist)))
                    + RevestimentoPerto(origemSala, parada.Dir)
            });
        }

        /// <summary>
        /// Adds to the candidate text a cladding face that the same ray would hit; it only informs
        /// and never changes the stop.
        /// </summary>
        private string RevestimentoPerto(XYZ o, XYZ dir)
        {
            Parada rev = Raio(o, dir, Modo.Entrada, M(12d), 0.0001, FacesRevestimento);
            if (rev != null)
                return " | revestimento ignorado " + Mt(rev.Dist) + " (" + (rev.Face.Elem as Wall)?.WallType?.Name + ")";
            return "";
        }

        /// <summary>
        /// Dimensions a ceiling or wallless point along X and along Y to the nearest wall. It tries
        /// several heights and takes the first one that hits anything, first with structural faces
        /// and then with cladding as well. If rays fail, it falls back to plain projection. Each of
        /// the two lines is offset to the side away from the other dimension.
        /// </summary>
        private void ProporTeto(Disp d)
        {
            // Without a level, the floor is assumed 2.4 m below the point.
            double piso = d.Piso ?? d.P.Z - M(2.4);
            List<double> alturas = new List<double>();
            // Heights tried are 15 cm below a point standing over 1.8 m, then the floor plus the
            // cut offset, then the view's cut height unless it is within 10 cm of one already
            // listed.
            if (d.P.Z - piso > M(1.8))
                alturas.Add(d.P.Z - M(0.15));
            alturas.Add(piso + _corte);
            if (alturas.All(z => Math.Abs(z - _zCorteVista) > M(0.1)))
                alturas.Add(_zCorteVista);

            List<(double, List<FaceCand>, string)> tentativas = new List<(double, List<FaceCand>, string)>();
            foreach (double z in alturas)
                tentativas.Add((z, Faces, "concreto"));
            foreach (double z in alturas)
                tentativas.Add((z, Faces.Concat(FacesRevestimento).ToList(), "parede"));

            List<Proposta> propostas = new List<Proposta>();
            foreach (XYZ eixo in new[] { XYZ.BasisX, XYZ.BasisY })
            {
                List<Parada> achadas = new List<Parada>();
                string fonte = "";
                foreach ((double, List<FaceCand>, string) tentativa in tentativas)
                {
                    XYZ origem = new XYZ(d.P.X, d.P.Y, tentativa.Item1);
                    foreach (double sentido in new[] { 1d, -1d })
                    {
                        // A 1 cm minimum distance keeps a wall touching the point from being taken
                        // as its stop.
                        Parada achada = Raio(origem, eixo * sentido, Modo.Entrada, M(12d), M(0.01), tentativa.Item2);
                        if (achada != null)
                        {
                            achada.Tipo = "parede";
                            achada.Dir = eixo * sentido;
                            achadas.Add(achada);
                        }
                    }
                    if (achadas.Count > 0)
                    {
                        // The source label says "(teto)" when the height used was above the cut
                        // plane.
                        fonte = tentativa.Item3 + (tentativa.Item1 > piso + _corte + M(0.01) ? " (teto)" : " (corte)");
                        break;
                    }
                }
                Parada parada = achadas.OrderBy(c => c.Dist).FirstOrDefault();
                if (parada == null)
                {
                    parada = ParadaPorProjecao(d.P, eixo);
                    if (parada != null)
                    {
                        achadas.Add(parada);
                        fonte = "projeção";
                    }
                }
                if (parada == null)
                    Log.AppendLine("   sem parada no eixo " + (eixo.X > 0.5 ? "H" : "V") + " (teto): " + d.Familia + " (" + d.Chave + ")");
                else
                    propostas.Add(new Proposta
                    {
                        D = d,
                        Dir = parada.Dir,
                        Parada = parada,
                        Eixo = Eixo(parada.Dir),
                        Candidatos = fonte + ": " + string.Join(" | ", achadas.Select(c => (c.Dir.DotProduct(eixo) > 0d ? "→" : "←") + " " + Mt(c.Dist)))
                    });
            }

            // Ceiling lines use 3 mm on paper times the scale, for example 0.15 m at 1:50.
            double afastamento = M(0.003 * _escala);
            foreach (Proposta prop in propostas)
            {
                Proposta outra = propostas.FirstOrDefault(x => x != prop);
                XYZ normal = XYZ.BasisZ.CrossProduct(prop.Dir).Normalize();
                // The normal is flipped when it points along the other proposal's direction, so
                // the two lines sit on the side opposite each other's run.
                if (outra != null && normal.DotProduct(outra.Dir) > 0d)
                    normal = -normal;
                prop.BaseLinha = d.P;
                prop.NormalLinha = normal;
                prop.Afastamento = afastamento;
                prop.PontoLinha = d.P + normal * afastamento;
                Propostas.Add(prop);
            }
            if (propostas.Count == 0)
                Log.AppendLine("   sem parada (teto): " + d.Familia + " (" + d.Chave + ")");
        }

        /// <summary>
        /// Finds a wall along an axis without ray hits. The face's normal must be parallel to the
        /// axis, the point must be on the face's outward side, and the view's cut height must be
        /// within the face's extent with 5 cm slack. The face may also lie up to 3 m to the side.
        /// The nearest face at least 1 cm away wins. For example, a face spanning 2–5 sideways with
        /// the point at 7 is 2 m off and is accepted.
        /// </summary>
        private Parada ParadaPorProjecao(XYZ P, XYZ eixo)
        {
            XYZ lateral = XYZ.BasisZ.CrossProduct(eixo).Normalize();
            double posLateral = lateral.DotProduct(P);
            Parada melhor = null;
            foreach (FaceCand f in Faces.Concat(FacesRevestimento))
            {
                if (Math.Abs(f.N.DotProduct(eixo)) < 0.99
                    || f.N.DotProduct(P - f.O) <= 0d
                    || _zCorteVista < f.Min.Z - M(0.05)
                    || _zCorteVista > f.Max.Z + M(0.05))
                    continue;
                double dist = eixo.DotProduct(f.O - P);
                if (Math.Abs(dist) < M(0.01))
                    continue;
                double ladoMin = lateral.DotProduct(f.Min);
                double ladoMax = lateral.DotProduct(f.Max);
                // Sideways gap from the point to the face's extent, zero when the point is within
                // it.
                if (Math.Max(0d, Math.Max(Math.Min(ladoMin, ladoMax) - posLateral, posLateral - Math.Max(ladoMin, ladoMax))) > M(3d))
                    continue;
                if (melhor == null || Math.Abs(dist) < melhor.Dist)
                    melhor = new Parada { Face = f, Dist = Math.Abs(dist), Dir = eixo * Math.Sign(dist), Tipo = "parede (projeção)" };
            }
            return melhor;
        }

        /// <summary>
        /// Among wall dimensions on the same face plane (room direction rounded to 0.01 and plane
        /// position in 5 cm buckets), points closer than 1.5 cm to the previous one along the wall
        /// form one run, and only the shortest dimension of each run is kept. For example, points
        /// at 1.000, 1.010 and 1.030 m give runs {1.000, 1.010} and {1.030}. Ceiling dimensions are
        /// all kept.
        /// </summary>
        private void Deduplicar()
        {
            HashSet<Proposta> ficam = new HashSet<Proposta>();
            foreach (IGrouping<string, Proposta> grupo in Propostas.Where(p => p.D.Atras != null).GroupBy(p =>
            {
                XYZ paraSala = p.D.ParaSala;
                double plano = paraSala.DotProduct(p.D.Atras.Face.O);
                return string.Format("{0}|{1}|{2}", Math.Round(paraSala.X, 2), Math.Round(paraSala.Y, 2), Math.Round(plano / M(0.05)));
            }))
            {
                XYZ along = grupo.First().D.ParaSala.CrossProduct(XYZ.BasisZ).Normalize();
                List<Proposta> ordenadas = grupo.OrderBy(x => along.DotProduct(x.D.P)).ToList();
                List<Proposta> trecho = new List<Proposta>();
                double ultima = double.MinValue;
                // A trailing null acts as a sentinel at +∞ that flushes the last run.
                foreach (Proposta prop in ordenadas.Concat(new Proposta[1]))
                {
                    double pos = prop != null ? along.DotProduct(prop.D.P) : double.MaxValue;
                    if (trecho.Count > 0 && pos - ultima > M(0.015))
                    {
                        ficam.Add(trecho.OrderBy(x => x.Valor).First());
                        _repetidasParede += trecho.Count - 1;
                        trecho.Clear();
                    }
                    if (prop == null)
                        break;
                    trecho.Add(prop);
                    ultima = pos;
                }
            }
            foreach (Proposta prop in Propostas.Where(x => x.D.Atras == null))
                ficam.Add(prop);
            // The kept set is filtered from the original list so the order is preserved.
            Propostas = Propostas.Where(ficam.Contains).ToList();
        }

        /// <summary>
        /// Keeps dimensions on the same wall plane from overlapping. Shortest first, each span
        /// along the wall (padded 2 cm at each end) takes the first lane where it overlaps nothing.
        /// Its offset grows by one step per lane, with a step of 4 mm on paper times the scale, so
        /// lane 2 at 1:50 adds 0.40 m.
        /// </summary>
        private void EmpilharParede()
        {
            double passo = M(0.004 * _escala);
            foreach (IGrouping<string, Proposta> grupo in Propostas.Where(p => p.D.Atras != null).GroupBy(p =>
                string.Format("{0}|{1}|", Math.Round(p.D.ParaSala.X, 2), Math.Round(p.D.ParaSala.Y, 2))
                + string.Format("{0}", Math.Round(p.D.ParaSala.DotProduct(p.D.Atras.Face.O) / M(0.05)))))
            {
                List<List<(double, double)>> faixas = new List<List<(double, double)>>();
                foreach (Proposta prop in grupo.OrderBy(x => x.Valor))
                {
                    XYZ along = prop.D.ParaSala.CrossProduct(XYZ.BasisZ).Normalize();
                    double inicio = along.DotProduct(prop.D.P);
                    double fim = inicio + along.DotProduct(prop.Dir) * prop.Valor;
                    double de = Math.Min(inicio, fim) - M(0.02);
                    double ate = Math.Max(inicio, fim) + M(0.02);
                    int faixa = 0;
                    while (faixa < faixas.Count && faixas[faixa].Any(s => s.Item1 < ate && de < s.Item2))
                        faixa++;
                    if (faixa == faixas.Count)
                        faixas.Add(new List<(double, double)>());
                    faixas[faixa].Add((de, ate));
                    prop.Afastamento += passo * faixa;
                    prop.PontoLinha = prop.BaseLinha + prop.NormalLinha * prop.Afastamento;
                }
            }
        }

        /// <summary>
        /// Returns the nearest face hit by a ray within [tMin, max]. Faces are filtered by how
        /// their normal meets the ray, within about 8° of parallel: Entrada keeps faces entered
        /// (normal opposing the ray), Saida keeps faces exited and Ambas keeps both. The hit is t =
        /// N·(O−o)/cos on the face plane and must lie on the face itself. The list defaults to
        /// structural faces only.
        /// </summary>
        private Parada Raio(XYZ o, XYZ d, Modo modo, double max, double tMin = 0.0001, List<FaceCand> lista = null)
        {
            Parada melhor = null;
            foreach (FaceCand face in lista ?? Faces)
            {
                double cos = face.N.DotProduct(d);
                if (modo == Modo.Entrada && cos > -0.99)
                    continue;
                if (modo == Modo.Saida && cos < 0.99)
                    continue;
                if (modo == Modo.Ambas && Math.Abs(cos) < 0.99)
                    continue;
                double t = face.N.DotProduct(face.O - o) / cos;
                if (t < tMin || t > max)
                    continue;
                // Farther hits are skipped before the costlier on-face test.
                if (melhor != null && t >= melhor.Dist)
                    continue;
                XYZ ponto = o + d * t;
                if (NaFace(face, ponto))
                    melhor = new Parada { Face = face, Dist = t };
            }
            return melhor;
        }

        /// <summary>
        /// Checks that a point on a face plane lies on the face. A quick box test with 0.01 ft
        /// slack comes first, then the point is mapped back into the face's own document and
        /// projected, accepting a distance up to 0.004 ft. A failed projection counts as off the
        /// face.
        /// </summary>
        private static bool NaFace(FaceCand f, XYZ q)
        {
            if (q.X < f.Min.X - 0.01 || q.X > f.Max.X + 0.01
                || q.Y < f.Min.Y - 0.01 || q.Y > f.Max.Y + 0.01
                || q.Z < f.Min.Z - 0.01 || q.Z > f.Max.Z + 0.01)
                return false;
            IntersectionResult projecao = null;
            try
            {
                projecao = f.Face.Project(f.Tinv.OfPoint(q));
            }
            catch
            {
            }
            return projecao != null && projecao.Distance <= 0.004;
        }

        /// <summary>
        /// Walks along the wall body from inside, taking each face hit in either orientation. Hits
        /// on a seam where another wall continues are skipped by restarting 2 mm past them. Returns
        /// the first real end, or null after 12 seams or no hit.
        /// </summary>
        private Parada RaioDentroDaParede(XYZ o, XYZ d, double max)
        {
            double tMin = 0.0001;
            for (int i = 0; i < 12; i++)
            {
                Parada parada = Raio(o, d, Modo.Ambas, max, tMin, null);
                if (parada == null)
                    return null;
                XYZ ponto = o + d * parada.Dist;
                if (!EhEmenda(parada.Face, ponto))
                    return parada;
                tMin = parada.Dist + M(0.002);
            }
            return null;
        }

        /// <summary>
        /// A seam is a point that also lies on an opposite-facing structural face of a different
        /// wall, with planes within 0.003 ft, which means the wall continues into its neighbour
        /// there.
        /// </summary>
        private bool EhEmenda(FaceCand f, XYZ q)
        {
            foreach (FaceCand outra in Faces)
            {
                if (outra != f && outra.Elem != f.Elem
                    && outra.N.DotProduct(f.N) <= -0.99
                    && Math.Abs(outra.N.DotProduct(q - outra.O)) <= 0.003
                    && NaFace(outra, q))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Compares the dimensions already in the view with the proposals and returns a text
        /// report. A dimension is tied to a point when one of its references has the point's key,
        /// using the link instance id and linked element id for link references. Each tied
        /// dimension is then matched to the point's proposals on the same axis: equal within 1 cm,
        /// else the closest counts as different, else it is missing. Unused proposals are split by
        /// whether the point had any dimension.
        /// </summary>
        public string Comparar()
        {
            StringBuilder sb = new StringBuilder();
            Dictionary<string, Disp> porChave = Disps.ToDictionary(d => d.Chave, d => d);
            List<(Disp, string, double, string)> doModelo = new List<(Disp, string, double, string)>();
            int semPonto = 0;

            foreach (Dimension dim in new FilteredElementCollector(_doc, _vista.Id).OfClass(typeof(Dimension)).Cast<Dimension>())
            {
                if (dim is SpotDimension)
                    continue;
                Disp ponto = null;
                string outraPonta = "?";
                try
                {
                    foreach (Reference r in dim.References)
                    {
                        string chave = r.LinkedElementId != ElementId.InvalidElementId
                            ? r.ElementId.Value.ToString() + ":" + r.LinkedElementId.Value.ToString()
                            : "0:" + r.ElementId.Value.ToString();
                        Disp achado;
                        if (ponto == null && porChave.TryGetValue(chave, out achado))
                            ponto = achado;
                        else
                            outraPonta = DescRefCurta(r);
                    }
                }
                catch
                {
                }
                double? valor = null;
                try
                {
                    valor = dim.Value;
                }
                catch
                {
                }
                // Dimensions tied to no collected point, or whose value can't be read, such as
                // multi-segment ones, are only counted.
                if (ponto == null || !valor.HasValue)
                {
                    semPonto++;
                    continue;
                }
                string eixo = "?";
                try
                {
                    Line linha = dim.Curve as Line;
                    if (linha != null)
                        eixo = Eixo(linha.Direction);
                }
                catch
                {
                }
                doModelo.Add((ponto, eixo, valor.Value, outraPonta));
            }

            int iguais = 0;
            List<string> diferentes = new List<string>();
            List<string> faltando = new List<string>();
            HashSet<Proposta> usadas = new HashSet<Proposta>();
            foreach ((Disp, string, double, string) m in doModelo)
            {
                List<Proposta> doEixo = Propostas.Where(p => p.D == m.Item1 && p.Eixo == m.Item2).ToList();
                Proposta igual = doEixo.FirstOrDefault(p => Math.Abs(p.ValorFinal - m.Item3) <= M(0.01));
                if (igual != null)
                {
                    iguais++;
                    usadas.Add(igual);
                    continue;
                }
                Proposta perto = doEixo.OrderBy(p => Math.Abs(p.ValorFinal - m.Item3)).FirstOrDefault();
                if (perto != null)
                {
                    usadas.Add(perto);
                    diferentes.Add("   " + Curto(m.Item1) + " " + m.Item2 + ": modelo " + Mt(m.Item3) + " → " + m.Item4 + "  ×  plugin " + Mt(perto.ValorFinal) + " → " + DescParada(perto) + "   [achou: " + perto.Candidatos + "]");
                }
                else
                {
                    faltando.Add("   " + Curto(m.Item1) + " " + m.Item2 + ": modelo " + Mt(m.Item3) + " → " + m.Item4 + "  ×  plugin: nada nesse eixo ("
                        + string.Join(", ", Propostas.Where(p => p.D == m.Item1).Select(p => p.Eixo + " " + Mt(p.Valor))) + ")");
                }
            }

            HashSet<Disp> comModelo = new HashSet<Disp>(doModelo.Select(x => x.Item1));
            List<Proposta> sobras = Propostas.Where(p => !usadas.Contains(p)).ToList();
            sb.AppendLine(string.Format("pontos cotáveis: {0} (parede {1} · teto/livre {2})", Disps.Count, Disps.Count(d => d.Atras != null), Disps.Count(d => d.Atras == null)));
            sb.AppendLine(string.Format("cotas propostas pelo plugin: {0}", Propostas.Count));
            sb.AppendLine(string.Format("cotas da planta-modelo ligadas a um ponto: {0} (sem ponto reconhecido: {1})", doModelo.Count, semPonto));
            sb.AppendLine(string.Format("IGUAIS (mesmo ponto, mesmo eixo, diferença ≤ 1 cm): {0} de {1}", iguais, doModelo.Count));
            sb.AppendLine();
            sb.AppendLine(string.Format("--- DIFERENTES ({0}) — mesmo ponto e eixo, valor diferente ---", diferentes.Count));
            foreach (string linha in diferentes)
                sb.AppendLine(linha);
            sb.AppendLine();
            sb.AppendLine(string.Format("--- a modelo cota e o plugin NÃO ({0}) ---", faltando.Count));
            foreach (string linha in faltando)
                sb.AppendLine(linha);
            sb.AppendLine();

            List<Proposta> semModelo = sobras.Where(p => !comModelo.Contains(p.D)).ToList();
            List<Proposta> aMais = sobras.Where(p => comModelo.Contains(p.D)).ToList();
            sb.AppendLine(string.Format("--- o plugin cota a MAIS num ponto que a modelo também cota ({0}) ---", aMais.Count));
            foreach (Proposta prop in aMais)
                sb.AppendLine("   " + Curto(prop.D) + " " + prop.Eixo + ": plugin " + Mt(prop.Valor) + " → " + DescParada(prop));
            sb.AppendLine();
            sb.AppendLine(string.Format("--- pontos que a modelo NÃO cotou e o plugin cota ({0} pontos) ---", semModelo.Select(p => p.D).Distinct().Count()));
            foreach (Proposta prop in semModelo)
                sb.AppendLine("   " + Curto(prop.D) + " " + prop.Eixo + ": plugin " + Mt(prop.Valor) + " → " + DescParada(prop));
            sb.AppendLine();
            sb.AppendLine("--- pontos cotáveis por família (parede/teto) ---");
            foreach (IGrouping<string, Disp> familia in Disps.GroupBy(d => d.Familia).OrderByDescending(g => g.Count()))
            {
                sb.AppendLine(string.Format("   {0,3} × {1}  (parede {2}, teto/livre {3}, ", familia.Count(), familia.Key, familia.Count(d => d.Atras != null), familia.Count(d => d.Atras == null))
                    + string.Format("na modelo com cota: {0})", familia.Count(d => comModelo.Contains(d))));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Short label for a dimension reference's element, looking inside the link for link
        /// references; "?" when it can't be resolved.
        /// </summary>
        private string DescRefCurta(Reference r)
        {
            try
            {
                Element el = _doc.GetElement(r.ElementId);
                RevitLinkInstance link = el as RevitLinkInstance;
                if (link != null && r.LinkedElementId != ElementId.InvalidElementId)
                    el = link.GetLinkDocument()?.GetElement(r.LinkedElementId);
                if (el == null)
                    return "?";
                Wall parede = el as Wall;
                if (parede != null)
                    return "parede " + parede.WallType?.Name;
                FamilyInstance fi = el as FamilyInstance;
                if (fi != null)
                    return fi.Category?.Name + " " + fi.Symbol?.FamilyName;
                return el.Category?.Name ?? el.GetType().Name;
            }
            catch
            {
                return "?";
            }
        }

        private static string DescParada(Proposta p)
        {
            if (p.Parada.Abertura != null)
                return p.Parada.Tipo + " (" + p.Parada.Abertura.Nome + ")";
            Wall parede = p.Parada.Face?.Elem as Wall;
            return p.Parada.Tipo + " (" + (parede != null ? "parede " + parede.WallType?.Name : p.Parada.Face?.Elem?.Name) + ")";
        }

        /// <summary>
        /// Draws all proposals in a fresh copy of the view named after it with " - COTA AUTO", so
        /// the working view is untouched. One transaction with warnings silenced covers deleting
        /// any earlier copy, duplicating, drawing and organizing. The report gives counts, the
        /// route each dimension took, drawn values more than 5 mm off the computed ones and failure
        /// reasons.
        /// </summary>
        public string CriarEmVistaDeTeste(out View vistaTeste, out int criadas, out int falhas)
        {
            StringBuilder sb = new StringBuilder();
            vistaTeste = null;
            criadas = 0;
            falhas = 0;
            string nome = _vista.Name + " - COTA AUTO";
            DimensionType tipo = TipoDeCota();
            Dictionary<string, int> motivos = new Dictionary<string, int>();
            string organizacao = "";

            using (Transaction tr = new Transaction(_doc, "Cota ELE — vista de teste"))
            {
                tr.Start();
                FailureHandlingOptions opcoes = tr.GetFailureHandlingOptions();
                opcoes.SetFailuresPreprocessor(new SilenciarAvisos());
                tr.SetFailureHandlingOptions(opcoes);

                // An earlier copy with the same name is deleted so the rename below does not
                // clash.
                foreach (ViewPlan antiga in new FilteredElementCollector(_doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().Where(v => !v.IsTemplate && v.Name == nome).ToList())
                    _doc.Delete(antiga.Id);

                ElementId novaId = _vista.Duplicate(ViewDuplicateOption.Duplicate);
                View nova = (View)_doc.GetElement(novaId);
                nova.Name = nome;
                _doc.Regenerate();

                double z = _vista.GenLevel?.Elevation ?? 0d;
                foreach (Proposta prop in Propostas)
                {
                    string erro = CriarCota(nova, prop, tipo, z);
                    if (erro == null)
                    {
                        criadas++;
                    }
                    else
                    {
                        falhas++;
                        int vezes;
                        motivos[erro] = motivos.TryGetValue(erro, out vezes) ? vezes + 1 : 1;
                    }
                }
                // Regenerating makes the new dimensions' geometry and values current before the
                // organizer moves them; its failure is reported but the transaction still commits.
                _doc.Regenerate();
                try
                {
                    organizacao = new CotaOrganizador(_doc, _escala, tipo).Organizar(Propostas, Disps);
                }
                catch (Exception ex)
                {
                    organizacao = "organização falhou: " + ex.Message + "\n";
                }
                tr.Commit();
                vistaTeste = nova;
            }

            sb.AppendLine(string.Format("vista de teste: '{0}' · tipo de cota '{1}' · criadas {2} · falharam {3}", nome, tipo?.Name ?? "(padrão)", criadas, falhas));
            sb.AppendLine("   desenhadas até: " + string.Join(" · ", Propostas.Where(x => x.Via.Length > 0).GroupBy(x => x.Via).Select(g => string.Format("{0}={1}", g.Key, g.Count()))));
            List<Proposta> divergentes = Propostas.Where(x => x.ValorReal.HasValue && Math.Abs(x.ValorReal.Value - x.Valor) > M(0.005)).ToList();
            if (divergentes.Count > 0)
            {
                sb.AppendLine(string.Format("   {0} cota(s) com valor desenhado diferente do calculado (ex.: ", divergentes.Count)
                    + string.Join(", ", divergentes.Take(6).Select(x => x.D.Familia + " " + Mt(x.Valor) + "→" + Mt(x.ValorReal.Value) + " via " + x.Via)) + ")");
            }
            foreach (KeyValuePair<string, int> motivo in motivos.OrderByDescending(k => k.Value))
                sb.AppendLine(string.Format("   {0,4} × {1}", motivo.Value, motivo.Key));
            sb.Append(organizacao);
            return sb.ToString();
        }

        /// <summary>
        /// Draws the proposals in the working view itself. With refazer, the dimensions this tool
        /// recorded for the view are deleted first. With pularCotados, a proposal is skipped when
        /// its point already has a dimension on the same axis. Progress runs from 0 to 0.8 while
        /// drawing, updated every 15 dimensions, then 0.85 while organizing. The record is
        /// rewritten with the ids that remain valid.
        /// </summary>
        public string CotarNaVista(bool pularCotados, bool refazer, out int criadas, out int falhas, out int puladas, out int apagadas, Action<double, string> progresso = null)
        {
            StringBuilder sb = new StringBuilder();
            criadas = falhas = puladas = apagadas = 0;
            DimensionType tipo = TipoDeCota();
            Dictionary<string, int> motivos = new Dictionary<string, int>();
            string organizacao = "";

            using (Transaction tr = new Transaction(_doc, "Cota ELE — " + _vista.Name))
            {
                tr.Start();
                FailureHandlingOptions opcoes = tr.GetFailureHandlingOptions();
                opcoes.SetFailuresPreprocessor(new SilenciarAvisos());
                tr.SetFailureHandlingOptions(opcoes);

                List<ElementId> registradas = CotaRegistro.Ler(_doc, _vista);
                if (refazer)
                {
                    foreach (ElementId id in registradas)
                    {
                        try
                        {
                            _doc.Delete(id);
                            apagadas++;
                        }
                        catch
                        {
                        }
                    }
                    // The deleted ids are dropped so they are not written back with the new ones.
                    registradas.Clear();
                    _doc.Regenerate();
                }

                List<Dimension> existentes = new FilteredElementCollector(_doc, _vista.Id).OfClass(typeof(Dimension)).Cast<Dimension>().Where(d => !(d is SpotDimension)).ToList();
                HashSet<string> jaCotados = pularCotados ? PontosJaCotados(existentes) : new HashSet<string>();
                // Keys have the form "link:element|axis", built the same way in PontosJaCotados.
                List<Proposta> aCotar = Propostas.Where(x => !jaCotados.Contains(x.D.Chave + "|" + x.Eixo)).ToList();
                puladas = Propostas.Count - aCotar.Count;

                double z = _vista.GenLevel?.Elevation ?? 0d;
                int feitas = 0;
                foreach (Proposta prop in aCotar)
                {
                    if (progresso != null && feitas % 15 == 0)
                        progresso(aCotar.Count == 0 ? 0d : 0.8 * feitas / aCotar.Count, string.Format("desenhando cota {0} de {1}", feitas + 1, aCotar.Count));
                    feitas++;
                    string erro = CriarCota(_vista, prop, tipo, z);
                    if (erro == null)
                    {
                        criadas++;
                    }
                    else
                    {
                        falhas++;
                        int vezes;
                        motivos[erro] = motivos.TryGetValue(erro, out vezes) ? vezes + 1 : 1;
                    }
                }
                if (progresso != null)
                    progresso(0.85, "organizando as cotas");
                _doc.Regenerate();
                try
                {
                    CotaOrganizador organizador = new CotaOrganizador(_doc, _escala, tipo);
                    // Existing dimensions are passed to the organizer too, so new ones are
                    // arranged around them.
                    organizador.AdicionarCotasExistentes(existentes.Where(d => d.IsValidObject));
                    organizacao = organizador.Organizar(aCotar, Disps);
                }
                catch (Exception ex)
                {
                    organizacao = "organização falhou: " + ex.Message + "\n";
                }
                // Only dimensions still valid after organizing are recorded.
                IEnumerable<ElementId> novas = aCotar.Where(x => x.Dim != null && x.Dim.IsValidObject).Select(x => x.Dim.Id);
                CotaRegistro.Gravar(_doc, _vista, registradas.Concat(novas));
                if (DIAGNOSTICO_RAIO_3D)
                    Raio3DNasPortas(aCotar.Where(x => x.Parada.Abertura != null).ToList());
                tr.Commit();
            }

            sb.AppendLine(string.Format("'{0}': {1} cota(s) criada(s) · {2} já tinham cota (puladas) · ", _vista.Name, criadas, puladas)
                + string.Format("{0} do plugin apagada(s) para refazer · {1} falha(s) · tipo '{2}'", apagadas, falhas, tipo?.Name ?? "(padrão)"));
            foreach (KeyValuePair<string, int> motivo in motivos.OrderByDescending(k => k.Value))
                sb.AppendLine(string.Format("   {0,4} × {1}", motivo.Value, motivo.Key));
            sb.Append("   " + organizacao);

            List<Proposta> emAberturas = Propostas.Where(x => x.Parada.Abertura != null).ToList();
            if (emAberturas.Count > 0)
            {
                sb.AppendLine(string.Format("   --- {0} cota(s) até porta/janela: as outras paradas achadas ---", emAberturas.Count));
                foreach (Proposta prop in emAberturas)
                {
                    sb.AppendLine("      " + prop.D.Familia + " [" + prop.D.Chave + "] " + prop.Eixo + " " + Mt(prop.ValorFinal) + " → " + prop.Parada.Tipo + " · achou: " + prop.Candidatos);
                    if (prop.Raio3D.Length > 0)
                        sb.AppendLine("         " + prop.Raio3D);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Diagnostic for dimensions ending on doors or windows. A temporary isometric 3D view
        /// without template drives a ReferenceIntersector that includes links. From each
        /// dimension's room origin it casts both ways and lists up to four distinct elements within
        /// 3 m. The result goes into Raio3D and the view is deleted afterwards.
        /// </summary>
        private void Raio3DNasPortas(List<Proposta> lista)
        {
            if (lista.Count == 0)
                return;
            ViewFamilyType tipo3D = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
            if (tipo3D == null)
                return;
            View3D vista3D = View3D.CreateIsometric(_doc, tipo3D.Id);
            try
            {
                vista3D.ViewTemplateId = ElementId.InvalidElementId;
            }
            catch
            {
            }
            _doc.Regenerate();
            ReferenceIntersector intersector = new ReferenceIntersector(vista3D) { FindReferencesInRevitLinks = true, TargetType = FindReferenceTarget.Face };

            foreach (Proposta prop in lista)
            {
                List<string> sentidos = new List<string>();
                foreach (double sinal in new[] { 1d, -1d })
                {
                    XYZ dir = prop.Dir * sinal;
                    IList<ReferenceWithContext> batidas = null;
                    try
                    {
                        batidas = intersector.Find(prop.OrigemSala, dir);
                    }
                    catch
                    {
                    }
                    HashSet<string> vistos = new HashSet<string>();
                    List<string> achados = new List<string>();
                    foreach (ReferenceWithContext batida in (batidas ?? new List<ReferenceWithContext>()).OrderBy(x => x.Proximity))
                    {
                        if (batida.Proximity > M(3d))
                            break;
                        if (achados.Count >= 4)
                            break;
                        string desc = DescReferencia3D(batida.GetReference());
                        if (vistos.Add(desc))
                            achados.Add(Mt(batida.Proximity) + " " + desc + AnalisarParede3D(batida, dir));
                    }
                    string nomeSentido = sinal > 0d ? "sentido da cota" : "sentido oposto";
                    sentidos.Add(nomeSentido + ": " + (achados.Count == 0 ? "nada até 3 m" : string.Join(" · ", achados)));
                }
                Disp d = prop.D;
                Wall apoio = d.Atras?.Face?.Elem as Wall;
                // Atras is set here because leaf stops come only from ProporParede, which runs
                // only for points with a wall behind them.
                string cabecalho = "ponto P=" + Pm(d.P) + " facing=" + Vt(d.Facing) + " hand=" + Vt(d.Hand) + " paraSala=" + Vt(d.ParaSala) + " · "
                    + string.Format("apoio: parede {0} '{1}' a {2} atrás, face O={3} N={4} · ", apoio?.Id.Value, apoio?.WallType?.Name, Mt(d.Atras.Dist - M(0.3)), Pm(d.Atras.Face.O), Vt(d.Atras.Face.N))
                    + "origem do raio=" + Pm(prop.OrigemSala) + " dir=" + Vt(prop.Dir);
                prop.Raio3D = cabecalho + "\n         raio 3D → " + string.Join("  ||  ", sentidos);
            }
            _doc.Delete(vista3D.Id);
        }

        /// <summary>
        /// For a 3D hit on a wall, reports how many structural and cladding faces of that same wall
        /// and link this class holds, and how the hit face's normal meets the ray. It also says
        /// whether the hit point lies on any of those faces, with the wall's axis and width.
        /// </summary>
        private string AnalisarParede3D(ReferenceWithContext h, XYZ dir)
        {
            try
            {
                Reference r = h.GetReference();
                Element el = _doc.GetElement(r.ElementId);
                RevitLinkInstance link = el as RevitLinkInstance;
                Element alvo = el;
                Reference refLocal = r;
                Transform T = Transform.Identity;
                if (link != null && r.LinkedElementId != ElementId.InvalidElementId)
                {
                    alvo = link.GetLinkDocument()?.GetElement(r.LinkedElementId);
                    refLocal = r.CreateReferenceInLink();
                    T = link.GetTotalTransform();
                }
                Wall parede = alvo as Wall;
                if (parede == null)
                    return "";
                long linkId = link?.Id.Value ?? 0L;
                List<FaceCand> concreto = Faces.Where(f => f.Elem.Id == parede.Id && (f.Link?.Id.Value ?? 0L) == linkId).ToList();
                int revestimento = FacesRevestimento.Count(f => f.Elem.Id == parede.Id && (f.Link?.Id.Value ?? 0L) == linkId);
                GeometryObject geo = parede.GetGeometryObjectFromReference(refLocal);
                string descFace;
                PlanarFace pf = geo as PlanarFace;
                if (pf != null)
                    descFace = string.Format("face plana, normal·raio={0:0.00}", T.OfVector(pf.FaceNormal).Normalize().DotProduct(dir));
                else
                    descFace = "face " + (geo?.GetType().Name ?? "?");
                XYZ batido = r.GlobalPoint;
                int naFaces = batido == null ? -1 : concreto.Count(f => NaFace(f, batido));
                string eixo = "";
                LocationCurve lc = parede.Location as LocationCurve;
                if (lc != null && lc.Curve != null)
                    eixo = " · eixo " + Pm(T.OfPoint(lc.Curve.GetEndPoint(0))) + "→" + Pm(T.OfPoint(lc.Curve.GetEndPoint(1))) + " esp " + Mt(parede.Width);
                return string.Format(" {{id {0} · plugin tem {1} face(s) de concreto{2} · {3}", parede.Id.Value, concreto.Count, revestimento > 0 ? string.Format(" e {0} de revestimento", revestimento) : "", descFace)
                    + string.Format(" · ponto batido {0} cai em {1} face(s) do plugin{2}}}", Pm(batido), naFaces, eixo);
            }
            catch (Exception ex)
            {
                return " {análise falhou: " + ex.Message + "}";
            }
        }

        private string DescReferencia3D(Reference r)
        {
            try
            {
                Element el = _doc.GetElement(r.ElementId);
                string sufixo = "";
                RevitLinkInstance link = el as RevitLinkInstance;
                if (link != null && r.LinkedElementId != ElementId.InvalidElementId)
                {
                    sufixo = " [link]";
                    el = link.GetLinkDocument()?.GetElement(r.LinkedElementId);
                }
                if (el == null)
                    return "?";
                string categoria = el.Category?.Name ?? el.GetType().Name;
                string nome;
                Wall parede = el as Wall;
                if (parede != null)
                {
                    nome = parede.WallType?.Name;
                }
                else
                {
                    FamilyInstance fi = el as FamilyInstance;
                    nome = fi != null ? fi.Symbol?.FamilyName + " : " + fi.Symbol?.Name : el.Name;
                }
                return categoria + " (" + nome + ")" + sufixo;
            }
            catch
            {
                return "?";
            }
        }

        /// <summary>
        /// Returns "point|axis" keys for the given dimensions, using only references that resolve
        /// to a collected point. A dimension whose curve isn't a line gets axis "?", which matches
        /// no proposal.
        /// </summary>
        private HashSet<string> PontosJaCotados(List<Dimension> dims)
        {
            HashSet<string> pontos = new HashSet<string>(Disps.Select(d => d.Chave));
            HashSet<string> cotados = new HashSet<string>();
            foreach (Dimension dim in dims)
            {
                string eixo = "?";
                try
                {
                    Line linha = dim.Curve as Line;
                    if (linha != null)
                        eixo = Eixo(linha.Direction);
                }
                catch
                {
                }
                try
                {
                    foreach (Reference r in dim.References)
                    {
                        string chave = ChaveDaReferencia(r);
                        if (chave != null && pontos.Contains(chave))
                            cotados.Add(chave + "|" + eixo);
                    }
                }
                catch
                {
                }
            }
            return cotados;
        }

        /// <summary>
        /// Builds the same key as Disp.Chave from a reference. Link references are resolved inside
        /// the link, and nested components are climbed to their top instance, at most six levels
        /// up. Returns null on failure.
        /// </summary>
        private string ChaveDaReferencia(Reference rf)
        {
            try
            {
                Element el = _doc.GetElement(rf.ElementId);
                long linkId = 0L;
                RevitLinkInstance link = el as RevitLinkInstance;
                if (link != null && rf.LinkedElementId != ElementId.InvalidElementId)
                {
                    linkId = link.Id.Value;
                    el = link.GetLinkDocument()?.GetElement(rf.LinkedElementId);
                }
                for (int i = 0; i < 6; i++)
                {
                    FamilyInstance fi = el as FamilyInstance;
                    if (fi == null || fi.SuperComponent == null)
                        break;
                    el = fi.SuperComponent;
                }
                return el != null ? linkId.ToString() + ":" + el.Id.Value.ToString() : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Creates one dimension and returns null, or a short failure reason that the callers
        /// tally. The point end is the family's centre plane crossing the dimension direction. The
        /// line is drawn at the view level's height through PontoLinha, at least 5 cm long. Leaf
        /// stops try the leaf references first, then the reserve gap face. Via records which route
        /// produced the dimension.
        /// </summary>
        private string CriarCota(View v, Proposta p, DimensionType tipo, double z)
        {
            Reference rPonto = RefDoPonto(p.D, p.Dir);
            if (rPonto == null)
                return "ponto sem plano de centro na direção da cota (" + p.D.Familia + ")";
            XYZ inicio = new XYZ(p.PontoLinha.X, p.PontoLinha.Y, z);
            Line linha = Line.CreateBound(inicio, inicio + p.Dir * Math.Max(p.Valor, M(0.05)));
            Dimension dim;
            if (p.Parada.Abertura != null)
            {
                string erro = CriarCotaAbertura(v, p, tipo, linha, rPonto, out dim);
                if (erro == null)
                {
                    p.Via = "folha";
                    p.ValorReal = dim?.Value;
                    p.Dim = dim;
                    return null;
                }
                if (p.Parada.Reserva?.Face == null)
                    return erro;
                if (CriarComFace(v, linha, rPonto, p.Parada.Reserva.Face, tipo, out dim) != null)
                    return erro;
                p.Via = "vão (reserva)";
                p.ValorReal = dim?.Value;
                p.Dim = dim;
                return null;
            }
            string resultado = CriarComFace(v, linha, rPonto, p.Parada.Face, tipo, out dim);
            if (resultado == null)
            {
                p.Via = "face";
                p.ValorReal = dim?.Value;
                p.Dim = dim;
            }
            return resultado;
        }

        /// <summary>
        /// Dimensions from the point to a wall face; link faces need a link reference. No expected
        /// value is given, so any measured value is accepted.
        /// </summary>
        private string CriarComFace(View v, Line linha, Reference rDisp, FaceCand face, DimensionType tipo, out Dimension dim)
        {
            dim = null;
            Reference rFace = face.Face.Reference;
            if (rFace == null)
                return "face sem referência";
            try
            {
                if (face.Link != null)
                    rFace = rFace.CreateLinkReference(face.Link);
            }
            catch (Exception ex)
            {
                return "CreateLinkReference (face): " + ex.Message;
            }
            return NovaCota(v, linha, rDisp, rFace, tipo, null, M(0.005), out dim);
        }

        /// <summary>
        /// Finds a reference on the door or window that measures the expected distance. A
        /// remembered reference type and index for this symbol and side is tried first with 3 cm
        /// tolerance. Otherwise every reference of the listed types is measured in a rolled-back
        /// trial, and the closest within 3 cm is created with 5 mm tolerance and remembered. The
        /// key includes the document path and title so equal symbol ids from different files don't
        /// mix.
        /// </summary>
        private string CriarCotaAbertura(View v, Proposta p, DimensionType tipo, Line linha, Reference rDisp, out Dimension dim)
        {
            dim = null;
            Abertura ab = p.Parada.Abertura;
            string chave = string.Format("{0}|{1}:{2}:{3}", ab.Fi.Document.PathName, ab.Fi.Document.Title, ab.Fi.Symbol?.Id.Value, p.Parada.Lado);
            FamilyInstanceReferenceType[] tipos =
            {
                FamilyInstanceReferenceType.Left,
                FamilyInstanceReferenceType.Right,
                FamilyInstanceReferenceType.StrongReference,
                FamilyInstanceReferenceType.NotAReference,
                FamilyInstanceReferenceType.WeakReference
            };
            List<(FamilyInstanceReferenceType, int, Reference)> refs = new List<(FamilyInstanceReferenceType, int, Reference)>();
            foreach (FamilyInstanceReferenceType t in tipos)
            {
                IList<Reference> lista = null;
                try
                {
                    lista = ab.Fi.GetReferences(t);
                }
                catch
                {
                }
                if (lista == null)
                    continue;
                for (int i = 0; i < lista.Count; i++)
                    refs.Add((t, i, lista[i]));
            }

            // Converts an opening reference into the host's space when the opening lives in a
            // link; null when that fails.
            Func<Reference, Reference> noHost = x =>
            {
                try
                {
                    return ab.Link != null ? x.CreateLinkReference(ab.Link) : x;
                }
                catch
                {
                    return null;
                }
            };

            (FamilyInstanceReferenceType, int) lembrado;
            if (_refAbertura.TryGetValue(chave, out lembrado))
            {
                (FamilyInstanceReferenceType, int, Reference) anterior = refs.FirstOrDefault(c => c.Item1 == lembrado.Item1 && c.Item2 == lembrado.Item2);
                Reference rAnterior = anterior.Item3 != null ? noHost(anterior.Item3) : null;
                if (rAnterior != null && NovaCota(v, linha, rDisp, rAnterior, tipo, p.Valor, M(0.03), out dim) == null)
                    return null;
            }

            List<(FamilyInstanceReferenceType, int, Reference, double)> medidas = new List<(FamilyInstanceReferenceType, int, Reference, double)>();
            foreach ((FamilyInstanceReferenceType, int, Reference) cand in refs)
            {
                Reference rCand = noHost(cand.Item3);
                if (rCand == null)
                    continue;
                double? valor = Medir(v, linha, rDisp, rCand, tipo);
                if (valor.HasValue)
                    medidas.Add((cand.Item1, cand.Item2, rCand, valor.Value));
            }
            (FamilyInstanceReferenceType, int, Reference, double) melhor = medidas
                .Where(m => Math.Abs(m.Item4 - p.Valor) <= M(0.03))
                .OrderBy(m => Math.Abs(m.Item4 - p.Valor))
                .FirstOrDefault();
            if (melhor.Item3 != null && NovaCota(v, linha, rDisp, melhor.Item3, tipo, melhor.Item4, M(0.005), out dim) == null)
            {
                _refAbertura[chave] = (melhor.Item1, melhor.Item2);
                return null;
            }
            return p.Parada.Tipo + " sem plano na borda da folha (" + ab.Nome + ")";
        }

        /// <summary>
        /// Measures what a dimension between two references would read, without keeping it. The
        /// dimension is created in a subtransaction that is always rolled back, so the caller must
        /// have a transaction open. The value is null when creation fails.
        /// </summary>
        private double? Medir(View v, Line linha, Reference r1, Reference r2, DimensionType tipo)
        {
            ReferenceArray refs = new ReferenceArray();
            refs.Append(r1);
            refs.Append(r2);
            using (SubTransaction sub = new SubTransaction(_doc))
            {
                sub.Start();
                try
                {
                    Dimension dim = tipo != null ? _doc.Create.NewDimension(v, linha, refs, tipo) : _doc.Create.NewDimension(v, linha, refs);
                    double? valor = dim?.Value;
                    // A value that isn't ready is read again after a regenerate.
                    if (dim != null && !valor.HasValue)
                    {
                        _doc.Regenerate();
                        valor = dim.Value;
                    }
                    sub.RollBack();
                    return valor;
                }
                catch
                {
                    sub.RollBack();
                    return null;
                }
            }
        }

        /// <summary>
        /// Creates a dimension in a subtransaction and keeps it only when its value is within tol
        /// of the expected one, if one is given. Every failure rolls back, leaves dim null and
        /// returns the reason.
        /// </summary>
        private string NovaCota(View v, Line linha, Reference r1, Reference r2, DimensionType tipo, double? esperado, double tol, out Dimension dim)
        {
            dim = null;
            ReferenceArray refs = new ReferenceArray();
            refs.Append(r1);
            refs.Append(r2);
            using (SubTransaction sub = new SubTransaction(_doc))
            {
                sub.Start();
                try
                {
                    dim = tipo != null ? _doc.Create.NewDimension(v, linha, refs, tipo) : _doc.Create.NewDimension(v, linha, refs);
                    if (dim == null)
                    {
                        sub.RollBack();
                        return "NewDimension devolveu nulo";
                    }
                    if (esperado.HasValue)
                    {
                        double? valor = dim.Value;
                        if (!valor.HasValue)
                        {
                            _doc.Regenerate();
                            valor = dim.Value;
                        }
                        if (!valor.HasValue || Math.Abs(valor.Value - esperado.Value) > tol)
                        {
                            sub.RollBack();
                            dim = null;
                            return "valor não bate";
                        }
                    }
                    sub.Commit();
                    return null;
                }
                catch (Exception ex)
                {
                    sub.RollBack();
                    dim = null;
                    return "NewDimension: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Picks the family's centre plane that is perpendicular to the dimension direction. A
        /// direction parallel to hand needs CenterLeftRight, and one parallel to facing needs
        /// CenterFrontBack, each within about 8°. The first reference of a usable type is returned,
        /// converted for links, or null.
        /// </summary>
        private static Reference RefDoPonto(Disp d, XYZ dir)
        {
            List<FamilyInstanceReferenceType> tipos = new List<FamilyInstanceReferenceType>();
            if (d.Hand != null && Math.Abs(d.Hand.DotProduct(dir)) > 0.99)
                tipos.Add(FamilyInstanceReferenceType.CenterLeftRight);
            if (d.Facing != null && Math.Abs(d.Facing.DotProduct(dir)) > 0.99)
                tipos.Add(FamilyInstanceReferenceType.CenterFrontBack);
            foreach (FamilyInstanceReferenceType tipo in tipos)
            {
                IList<Reference> lista = null;
                try
                {
                    lista = d.Fi.GetReferences(tipo);
                }
                catch
                {
                }
                Reference r = lista != null ? lista.FirstOrDefault() : null;
                if (r == null)
                    continue;
                try
                {
                    return d.Link != null ? r.CreateLinkReference(d.Link) : r;
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Chooses the dimension type: a linear type with the configured name, else the type most
        /// used by dimensions already in this view, else the first linear type. It may be null, and
        /// then the document's default is used.
        /// </summary>
        private DimensionType TipoDeCota()
        {
            List<DimensionType> lineares = new FilteredElementCollector(_doc).OfClass(typeof(DimensionType)).Cast<DimensionType>().Where(t =>
            {
                try
                {
                    return t.StyleType == DimensionStyleType.Linear;
                }
                catch
                {
                    return false;
                }
            }).ToList();
            DimensionType padrao = lineares.FirstOrDefault(t => Norm(t.Name) == Norm(NOME_TIPO_COTA));
            if (padrao != null)
                return padrao;
            return new FilteredElementCollector(_doc, _vista.Id).OfClass(typeof(Dimension)).Cast<Dimension>()
                .Where(x => !(x is SpotDimension))
                .GroupBy(x => x.GetTypeId())
                .OrderByDescending(g => g.Count())
                .Select(g => _doc.GetElement(g.Key) as DimensionType)
                .FirstOrDefault(x => x != null)
                ?? lineares.FirstOrDefault();
        }

        /// <summary>
        /// Drops Z and normalizes; returns null for a vertical or null vector.
        /// </summary>
        private static XYZ Horiz(XYZ v)
        {
            if (v == null)
                return null;
            XYZ plano = new XYZ(v.X, v.Y, 0d);
            if (plano.GetLength() < 1e-06)
                return null;
            return plano.Normalize();
        }

        /// <summary>
        /// Labels a direction "H" or "V" when within about 2.6° of an axis in either sense,
        /// otherwise by its angle, for example (0.71, 0.71) gives "45°".
        /// </summary>
        private static string Eixo(XYZ d)
        {
            if (Math.Abs(d.X) > 0.999)
                return "H";
            if (Math.Abs(d.Y) > 0.999)
                return "V";
            return string.Format("{0:0}°", Math.Atan2(d.Y, d.X) * 180d / Math.PI);
        }

        /// <summary>
        /// Feet to metres with two decimals and a decimal comma, for example 3.2808 ft gives
        /// "1,00".
        /// </summary>
        private static string Mt(double ft)
        {
            return (ft * 0.3048).ToString("0.00", INV).Replace('.', ',');
        }

        /// <summary>
        /// Point in metres for the diagnostics, with three decimals in plan and two in height.
        /// </summary>
        private static string Pm(XYZ p)
        {
            if (p == null)
                return "?";
            return "(" + (p.X * 0.3048).ToString("0.000", INV) + "; " + (p.Y * 0.3048).ToString("0.000", INV) + "; " + (p.Z * 0.3048).ToString("0.00", INV) + ")";
        }

        private static string Vt(XYZ v)
        {
            if (v == null)
                return "?";
            return "(" + v.X.ToString("0.00", INV) + "; " + v.Y.ToString("0.00", INV) + ")";
        }

        private static string Curto(Disp d)
        {
            return d.Familia + " [" + d.Chave + "]";
        }

        /// <summary>
        /// Uppercases and removes accents by decomposing and dropping combining marks. Underscores
        /// and hyphens become spaces, so "Elétrica_Tomada" becomes "ELETRICA TOMADA".
        /// </summary>
        private static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s))
                return string.Empty;
            string decomposto = s.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder(decomposto.Length);
            foreach (char ch in decomposto)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                    sb.Append(ch);
            }
            return sb.ToString().ToUpperInvariant().Replace('_', ' ').Replace('-', ' ');
        }

        /// <summary>
        /// A point to dimension, in host coordinates.
        /// </summary>
        internal class Disp
        {
            public RevitLinkInstance Link;
            public Transform T;
            public FamilyInstance Fi;
            /// <summary>
            /// Working position; AddDisp, AlinharAlturas and AcharParedeAtras may move it
            /// vertically.
            /// </summary>
            public XYZ P;
            public XYZ Hand;
            public XYZ Facing;
            /// <summary>
            /// The family's local Z when it lies almost flat, else null.
            /// </summary>
            public XYZ Z;
            public double ZOrigem;
            public double? Piso;
            public bool Teto;
            /// <summary>
            /// Stop where the wall behind was found; its Dist is measured from 30 cm in front of
            /// the point. Null means a ceiling or freestanding point.
            /// </summary>
            public Parada Atras;
            /// <summary>
            /// Horizontal unit vector from the wall into the room.
            /// </summary>
            public XYZ ParaSala;

            public long LinkId => Link?.Id.Value ?? 0L;
            /// <summary>
            /// "linkInstanceId:elementId", with 0 for the host; Comparar and PontosJaCotados match
            /// dimension references against it.
            /// </summary>
            public string Chave => LinkId.ToString() + ":" + Fi.Id.Value.ToString();

            public string EixoParede = "";
            public string Familia = "";
            public string Tipo = "";
            public string Categoria = "";
        }

        /// <summary>
        /// A vertical planar wall face. N, O and the Min/Max box are in host coordinates, and Tinv
        /// maps host points back to the face's own document for projection.
        /// </summary>
        internal class FaceCand
        {
            public RevitLinkInstance Link;
            public Transform Tinv;
            public Element Elem;
            public PlanarFace Face;
            public XYZ N;
            public XYZ O;
            public XYZ Min;
            public XYZ Max;
        }

        /// <summary>
        /// A door or window: centre C and hand direction in host coordinates, leaf width and
        /// vertical extent.
        /// </summary>
        internal class Abertura
        {
            public RevitLinkInstance Link;
            public FamilyInstance Fi;
            public XYZ C;
            public XYZ Hand;
            public double ZMin;
            public double ZMax;
            public double Largura;
            public string Tipo = "";
            public string Nome = "";
        }

        /// <summary>
        /// A place where a dimension can stop: a face hit or a leaf edge (Abertura with Lado ±1),
        /// its distance from the point along Dir and a kind label. Reserva is an alternative gap
        /// face for leaf stops.
        /// </summary>
        internal class Parada
        {
            public FaceCand Face;
            public Abertura Abertura;
            public int Lado;
            public Parada Reserva;
            public double Dist;
            public XYZ Dir;
            public string Tipo = "";
        }

        /// <summary>
        /// A dimension to draw. The line passes through PontoLinha, which is BaseLinha moved
        /// Afastamento along NormalLinha. Dim and ValorReal are filled once it is drawn.
        /// </summary>
        internal class Proposta
        {
            public Disp D;
            public XYZ Dir;
            public Parada Parada;
            public XYZ PontoLinha;
            public XYZ BaseLinha;
            public XYZ NormalLinha;
            public double Afastamento;
            public Dimension Dim;
            public XYZ OrigemSala;
            public double? ValorReal;

            public double Valor => Parada.Dist;
            /// <summary>
            /// The drawn value when one exists, else the computed one.
            /// </summary>
            public double ValorFinal => ValorReal ?? Valor;

            public string Eixo = "";
            public string Candidatos = "";
            public string Raio3D = "";
            public string Via = "";
        }

        /// <summary>
        /// Deletes every warning so dimension creation isn't interrupted by dialogs; errors are
        /// left to normal handling.
        /// </summary>
        private class SilenciarAvisos : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
            {
                foreach (FailureMessageAccessor msg in fa.GetFailureMessages())
                {
                    if (msg.GetSeverity() == FailureSeverity.Warning)
                        fa.DeleteWarning(msg);
                }
                return FailureProcessingResult.Continue;
            }
        }

        /// <summary>
        /// Which faces Raio accepts: entered, exited or both.
        /// </summary>
        private enum Modo
        {
            Entrada = 0,
            Saida = 1,
            Ambas = 2,
        }
    }
}
