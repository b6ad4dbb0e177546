/*
 * Measures panel geometry in Revit and keeps a per-panel slot map, a MapaQuadro, in session memory
 * and in a disk file. Mapa looks first in the memory cache Mapas, then in the disk file via
 * LerSonda, and only then probes the panel. Eixos fixes the panel frame in which FasesDoBarramento
 * reads bus phases from the colours of the finger solids, and FrenteNasPecas and the saved map
 * decide which side is the front. MedirCurva builds and deletes temporary conduits and an elbow,
 * so it needs an open transaction. Mapas, Medidas and LidoDoDisco are shared session state, keyed
 * by ChaveDoMapa.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace DalreTor.Services
{
    public static partial class FiacaoRevit
    {
        /// <summary>
        /// Caixa de um elemento levada para o sistema local (inv), em mm: os oito cantos
        /// transformados, com o mínimo e o máximo de cada eixo.
        /// </summary>
        private static void Local(BoundingBoxXYZ bb, Transform inv, out P3 min, out P3 max)
        {
            // The bounds start at the extreme doubles so the first corner always replaces them.
            var lo = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var hi = new[] { double.MinValue, double.MinValue, double.MinValue };
            // All eight corners are transformed because transforming only Min and Max loses the
            // extent under rotation; for example, a 90° turn about Z swaps the X and Y spans.
            foreach (double x in new[] { bb.Min.X, bb.Max.X })
            foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
            foreach (double z in new[] { bb.Min.Z, bb.Max.Z })
            {
                var p = inv.OfPoint(new XYZ(x, y, z));
                lo[0] = Math.Min(lo[0], p.X);
                lo[1] = Math.Min(lo[1], p.Y);
                lo[2] = Math.Min(lo[2], p.Z);
                hi[0] = Math.Max(hi[0], p.X);
                hi[1] = Math.Max(hi[1], p.Y);
                hi[2] = Math.Max(hi[2], p.Z);
            }
            // Conversion by MM_PE happens once at the end, so min and max are in millimetres in
            // the local frame.
            min = new P3(lo[0] * MM_PE, lo[1] * MM_PE, lo[2] * MM_PE);
            max = new P3(hi[0] * MM_PE, hi[1] * MM_PE, hi[2] * MM_PE);
        }

        /// <summary>
        /// Tipos de conduíte "CONDUTOR {cor}" por cor; o nome exato "CONDUTOR {cor}" tem prioridade.
        /// </summary>
        private static Dictionary<string, ConduitType> TiposDeCondutor(Document doc)
        {
            // Keys ignore case, so a lookup by colour matches whatever casing CORES uses.
            var r = new Dictionary<string, ConduitType>(StringComparer.OrdinalIgnoreCase);
            foreach (ConduitType ct in new FilteredElementCollector(doc).OfClass(typeof(ConduitType)).Cast<ConduitType>())
            {
                string nm = Montador.Norm(ct.Name);
                // Only names that contain CONDUTOR after Montador.Norm are considered.
                if (!nm.Contains("CONDUTOR")) continue;
                // For each colour the name contains, the first matching type is kept unless a
                // later name is exactly "CONDUTOR " plus that colour, which overwrites it. With
                // colour X, "CONDUTOR X FINO" seen first is replaced when "CONDUTOR X" appears. A
                // name containing two colours fills both keys.
                foreach (string cor in CORES)
                    if (nm.Contains(Montador.Norm(cor)) && (!r.ContainsKey(cor) || nm == "CONDUTOR " + Montador.Norm(cor)))
                        r[cor] = ct;
            }
            // Colours with no matching type are simply absent from the dictionary.
            return r;
        }

        /// <summary>
        /// Collects every nominal conduit diameter from the document's size settings, in
        /// millimetres, with duplicates removed and sorted ascending. Any exception keeps whatever
        /// was gathered before it, possibly nothing.
        /// </summary>
        private static List<double> Tamanhos(Document doc)
        {
            var mm = new List<double>();
            try
            {
                foreach (var kv in ConduitSizeSettings.GetConduitSizeSettings(doc))
                    foreach (ConduitSize s in kv.Value)
                        mm.Add(s.NominalDiameter * MM_PE);
            } catch { }
            return mm.Distinct().OrderBy(x => x).ToList();
        }

        /// <summary>Tamanho de até 12 mm mais próximo do alvo; sem nenhum, o próprio alvo.</summary>
        private static double Mais(List<double> tamanhos, double alvo)
        {
            // Only sizes up to 12 mm are candidates; the 0.01 allows for rounding. With sizes 8,
            // 10, 12 and 16 and a target of 11, 10 and 12 tie at distance 1. The stable OrderBy
            // keeps the earlier one, and with the ascending list from Tamanhos that gives 10.
            var candidatos = tamanhos.Where(x => x <= 12.01).ToList();
            return candidatos.Count > 0 ? candidatos.OrderBy(x => Math.Abs(x - alvo)).First() : alvo;
        }

        /// <summary>
        /// Nível de referência do trecho: o do quadro, senão o mais próximo da cota dele.
        /// </summary>
        private static ElementId NivelDe(Document doc, FamilyInstance quadro)
        {
            // A valid level on the instance wins outright.
            if (quadro.LevelId != null && quadro.LevelId != ElementId.InvalidElementId) return quadro.LevelId;
            // Without a LocationPoint the height falls back to 0, and this height is compared with
            // Level.Elevation in the same internal units.
            double z = (quadro.Location as LocationPoint)?.Point.Z ?? 0;
            // If the document has no levels, FirstOrDefault yields null and InvalidElementId is
            // returned.
            return new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => Math.Abs(l.Elevation - z)).Select(l => l.Id).FirstOrDefault() ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// Fases do barramento da coluna, de cima para baixo, pela cor do material das faces
        /// dos dedos. Sem leitura completa, devolve lista vazia e o chamador usa o padrão A, B, C.
        /// </summary>
        public static List<(double z, string fase)> FasesDoBarramento(Document doc, FamilyInstance quadro, out string leitura)
        {
            // The inverse of the panel axes puts each solid in the frame where X runs along the
            // front, so the finger filter can test fixed widths.
            Transform inv = Eixos(quadro).Inverse;
            var dados = new List<(double z, string fase)>();
            foreach (var (solid, st) in SolidosT(quadro))
            {
                // The filter below reads the box sizes as millimetres: width along X, height along
                // Z, depth along Y.
                var (min, max) = CaixaDoSolido(solid, st, inv);
                double larg = max.X - min.X, alt = max.Z - min.Z, prof = max.Y - min.Y;
                double cx = (min.X + max.X) / 2;
                // Fingers are solids at least 60 wide, at most 14 tall and 20 deep, with their
                // centre within 30 of X = 0.
                if (larg < 60 || alt > 14 || prof > 20 || Math.Abs(cx) > 30) continue;   // os dedos
                string fase = "";
                // The first face whose material colour maps to a phase decides. Faces with
                // unrecognised colours keep the search going, and with no match the phase stays
                // empty.
                foreach (Face f in solid.Faces)
                    if (doc.GetElement(f.MaterialElementId) is Material mat && mat.Color != null && mat.Color.IsValid)
                    {
                        fase = FaseDaCor(mat.Color.Red, mat.Color.Green, mat.Color.Blue);
                        if (fase.Length > 0) break;
                    }
                // Fingers without a phase are still recorded, so their row exists and blocks the
                // colour reading below.
                dados.Add(((min.Z + max.Z) / 2, fase));
            }
            // uma posição por fileira
            var fileiras = dados.GroupBy(d => Math.Round(d.z / 4))
                .Select(g => (z: g.Average(x => x.z), fase: g.Select(x => x.fase).FirstOrDefault(x => x.Length > 0) ?? ""))
                .OrderByDescending(x => x.z).ToList();
            // Rows come from binning z/4 to the nearest integer; for example, 40 and 41.5 both
            // give 10 and merge. A row takes the average z and its first non-empty phase, and rows
            // run top to bottom. The reading is accepted only with at least two rows, each with a
            // phase.
            if (fileiras.Count >= 2 && fileiras.All(x => x.fase.Length > 0))
            {
                // The readout lists the phases in the same top-to-bottom order as the returned
                // rows.
                leitura = "barramento das colunas pelas cores dos dedos (de cima para baixo): " + string.Join(" ", fileiras.Select(x => x.fase));
                return fileiras;
            }
            // Both failure texts explain the fallback; the empty list returned next is the signal
            // for the caller to use A, B, C.
            leitura = fileiras.Count == 0 ? "barramento das colunas: não achei os dedos na família — usei o padrão A, B, C de cima para baixo"
                : $"barramento das colunas: {fileiras.Count} fileira(s) de dedos, cor não reconhecida em {fileiras.Count(x => x.fase.Length == 0)} — usei o padrão A, B, C de cima para baixo";
            return new List<(double, string)>();
        }

        /// <summary>Fase pela cor do material; cor não reconhecida devolve vazio.</summary>
        private static string FaseDaCor(int r, int g, int b)
        {
            // Tests run in order. Bright near-grey gives B, e.g. (200,200,210): min 200, spread
            // 10. Blue-dominant gives A, e.g. (30,60,200). Red and blue well above green gives C,
            // e.g. (180,40,160), where 40 < 160 − 30.
            int mx = Math.Max(r, Math.Max(g, b)), mn = Math.Min(r, Math.Min(g, b));
            if (mn >= 170 && mx - mn <= 45) return "B";
            if (b >= 100 && b > r + 40 && b > g + 25) return "A";
            if (r >= 80 && b >= 80 && g < Math.Min(r, b) - 30) return "C";
            return "";
        }

        /// <summary>
        /// Tries the Portuguese parameter name first, then the English one; null if neither exists.
        /// </summary>
        private static Parameter RaioDaCurva(FamilyInstance cot)
        {
            return cot.LookupParameter("Raio de curvatura") ?? cot.LookupParameter("Bend Radius");
        }

        /// <summary>Sem transação própria: só pode ser chamado com uma aberta.</summary>
        private static (double diametro, double corte, double raio)? MedirCurva(Document doc, ElementId tipo, ElementId nivel, double d, XYZ origem)
            => MedirCurva(doc, tipo, nivel, d, origem, out _);

        /// <summary>
        /// MedirCurva, mas diz por que não baixou o raio da curva.
        /// </summary>
        private static (double diametro, double corte, double raio)? MedirCurva(Document doc, ElementId tipo, ElementId nivel, double d, XYZ origem, out string motivoRaio)
        {
            // An empty reason means the radius was lowered or nothing was attempted.
            motivoRaio = "";
            // Declared outside the try so the finally block can delete whatever was created before
            // a failure.
            Conduit t1 = null, t2 = null; FamilyInstance cot = null;
            try
            {
                // Each leg is 200 mm in internal feet; the cut below is measured against that 200.
                double L = 0.6561679790026247;                    // 200 mm
                var p0 = origem;
                var p1 = origem + XYZ.BasisX * L;                 // trecho antes, reto em +X
                var p2 = p1 + XYZ.BasisY * L;                     // trecho depois, em +Y
                // Both legs share p1, so they meet at a right angle where the elbow goes.
                t1 = Conduit.Create(doc, tipo, p0, p1, nivel);
                t2 = Conduit.Create(doc, tipo, p1, p2, nivel);
                // Setting the diameter may fail silently; the real diameter is read back after
                // regeneration.
                foreach (var tr in new[] { t1, t2 })
                    try { tr.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM)?.Set(d / MM_PE); } catch { }
                // Picks the end connector of each leg closest to the corner p1.
                var a = Conector(t1, p1);
                var b = Conector(t2, p1);
                // Early null returns still pass through finally, so the legs are removed.
                if (a == null || b == null) return null;
                cot = doc.Create.NewElbowFitting(a, b);
                if (cot == null) return null;
                // Regeneration is needed before reading t1, otherwise its length does not yet
                // reflect the elbow's trim.
                doc.Regenerate();
                // Reads the diameter the leg actually got, in mm, falling back to the requested d.
                double diametro = (t1.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM)?.AsDouble() ?? d / MM_PE) * MM_PE;
                // The cut is how much the elbow shortened t1; for example, a leg now 170 mm long
                // gives a cut of 30 mm.
                double medido = 200.0 - ((LocationCurve)t1.Location).Curve.Length * MM_PE;
                // Cuts of 0.1 mm or less, or 100 mm or more, are treated as failed measurements.
                if (medido <= 0.1 || medido >= 100.0) return null;
                // NaN signals that the radius was not changed; motivoRaio then says why.
                double raio = double.NaN;
                try
                {
                    var p = RaioDaCurva(cot);
                    // The target radius is twice the diameter; a 20 mm conduit aims for 40 mm.
                    double ideal = 2 * diametro;
                    if (p == null) motivoRaio = "a curva não tem o parâmetro 'Raio de curvatura'";
                    else if (p.IsReadOnly) motivoRaio = $"'Raio de curvatura' ({p.AsDouble() * MM_PE:0.#} mm) é só leitura";
                    else if (p.AsDouble() * MM_PE <= ideal + 0.05) motivoRaio = $"o raio já é {p.AsDouble() * MM_PE:0.#} mm";
                    else if (!p.Set(ideal / MM_PE)) motivoRaio = "o Revit recusou mudar o raio";
                    else
                    {
                        // The radius was accepted, so the elbow is regenerated and the cut
                        // measured again.
                        doc.Regenerate();
                        double novo = 200.0 - ((LocationCurve)t1.Location).Curve.Length * MM_PE;
                        // The new radius counts only if the cut shrinks by more than 0.05 mm; for
                        // example, a cut going from 30 to 22 is kept, with raio set to the target.
                        if (novo > 0.1 && novo < medido - 0.05) { medido = novo; raio = ideal; }
                        else motivoRaio = $"raio mudado para {ideal:0.#} mm, mas a curva continuou comendo {novo:0.#} mm";
                    }
                }
                catch (Exception e) { motivoRaio = "raio: " + e.Message; }
                // The cut returned is the one after any accepted radius change.
                return (diametro, medido, raio);
            }
            catch { return null; }
            finally
            {
                // tira exatamente o que criou
                var extras = new List<ElementId>();
                // Deletes only the elbow and legs this call created, skipping nulls and objects no
                // longer valid; deletion errors are swallowed.
                foreach (Element e in new[] { cot, (Element)t1, (Element)t2 })
                    if (e != null && e.IsValidObject) extras.Add(e.Id);
                try { if (extras.Count > 0) doc.Delete(extras); } catch { }
            }
        }

        private static Autodesk.Revit.DB.Connector Conector(MEPCurve c, XYZ p)
        {
            // Returns the End connector nearest to p, or null when the curve has none.
            Connector best = null; double bd = double.MaxValue;
            foreach (Autodesk.Revit.DB.Connector k in c.ConnectorManager.Connectors)
                if (k.ConnectorType == Autodesk.Revit.DB.ConnectorType.End)
                {
                    double d = k.Origin.DistanceTo(p);
                    if (d < bd) { bd = d; best = k; }
                }
            return best;
        }
        /// <summary>
        /// The key is document title, instance id and type id; Medidas entries for the same panel
        /// use it plus "|" as a prefix.
        /// </summary>
        private static string ChaveDoMapa(FamilyInstance quadro)
            => $"{quadro.Document.Title}|{quadro.Id.Value}|{quadro.Symbol?.Id.Value}";

        /// <summary>
        /// Mapa já lido ou montado nesta sessão — devolve o que está em memória, sem reler nada.
        /// </summary>
        public static MapaQuadro MapaSalvo(FamilyInstance quadro)
            => Mapas.TryGetValue(ChaveDoMapa(quadro), out var m) ? m : null;

        /// <summary>
        /// Arquivo de sonda: um por (documento, quadro, família), nomeado pelo hash dos três.
        /// </summary>
        private static string ArquivoSonda(FamilyInstance quadro)
        {
            // The file name uses UniqueIds rather than the ids in ChaveDoMapa. The hash is the
            // first 16 hex characters of the SHA-1 of title, instance and type, in a fixed folder
            // under LocalApplicationData.
            string payload = $"{quadro.Document.Title}|{quadro.UniqueId}|{quadro.Symbol?.UniqueId}";
            string hash;
            using (var sha = System.Security.Cryptography.SHA1.Create())
                hash = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(payload))).Replace("-", "").Substring(0, 16);
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WelvoNix", "diag", "quadro-3d", "sonda", hash + ".txt");
        }

        /// <summary>
        /// Pipes and line breaks are replaced so a field cannot break the one-line, pipe-separated
        /// record; null becomes empty.
        /// </summary>
        private static string Tx(string s) => (s ?? "").Replace("|", "/").Replace("\r", " ").Replace("\n", " ");
        /// <summary>
        /// Invariant culture keeps "." as the decimal mark so Dx can parse it back; values are
        /// rounded to four decimals.
        /// </summary>
        private static string Nx(double v) => v.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        private static double Dx(string s) => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>Grava o mapa da sessão em disco. Falha calada.</summary>
        private static void GravarSonda(FamilyInstance quadro)
        {
            try
            {
                string chave = ChaveDoMapa(quadro);
                MapaQuadro m = MapaSalvo(quadro);
                // Nothing is written without an in-memory map that has slots, so a failed probe
                // never overwrites an older file.
                if (m == null || m.Vagas.Count == 0) return;
                var sb = new System.Text.StringBuilder();
                // The MAPA line carries format 1, the front flag as 1/0, step, growth, multipolar,
                // reading and family : type. LerSonda takes fields 2 to 6.
                sb.AppendLine($"MAPA|1|{(m.FrenteMaisY ? 1 : 0)}|{Nx(m.Passo)}|{m.Cresce}|{Tx(m.Multipolar)}|{Tx(m.Leitura)}"
                    + $"|{Tx(quadro.Symbol?.FamilyName)} : {Tx(quadro.Symbol?.Name)}");
                // One VAGA line per slot with 13 fields: name, origin, min, max, rail and module.
                foreach (var v in m.Vagas)
                    sb.AppendLine($"VAGA|{Tx(v.Nome)}|{Nx(v.Origem.X)}|{Nx(v.Origem.Y)}|{Nx(v.Origem.Z)}|{Nx(v.Min.X)}|{Nx(v.Min.Y)}|{Nx(v.Min.Z)}"
                        + $"|{Nx(v.Max.X)}|{Nx(v.Max.Y)}|{Nx(v.Max.Z)}|{v.Trilho}|{v.Modulo}");
                // Saves the Medidas entries belonging to this panel, without the key prefix;
                // ToList snapshots them first.
                foreach (var kv in Medidas.Where(x => x.Key.StartsWith(chave + "|")).ToList())
                    sb.AppendLine($"TIPO|{kv.Key.Substring(chave.Length + 1)}|{kv.Value.Item1}|{kv.Value.Item2}");
                string arq = ArquivoSonda(quadro);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(arq));
                // UTF-8 without BOM, overwriting any earlier file for the same panel.
                System.IO.File.WriteAllText(arq, sb.ToString(), new System.Text.UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Lê o mapa do disco e revalida contra as posições de hoje: toda vaga tem de bater
        /// em nome com uma posição do quadro. Cada quadro é procurado no disco uma vez por sessão.
        /// </summary>
        private static MapaQuadro LerSonda(FamilyInstance quadro)
        {
            string chave = ChaveDoMapa(quadro);
            // The key is marked before reading, so a missing, bad or rejected file is not retried
            // in this session.
            if (!LidoDoDisco.Add(chave)) return null;       // já procurado nesta sessão
            try
            {
                string arq = ArquivoSonda(quadro);
                if (!System.IO.File.Exists(arq)) return null;
                var m = new MapaQuadro();
                var tipos = new Dictionary<string, (int, int)>();
                // Lines with an unknown tag or too few fields are skipped; a number that fails to
                // parse sends the whole read to the catch and null.
                foreach (string ln in System.IO.File.ReadAllLines(arq, System.Text.Encoding.UTF8))
                {
                    string[] f = ln.Split('|');
                    if (f[0] == "MAPA" && f.Length >= 7)
                    { m.FrenteMaisY = f[2] == "1"; m.Passo = Dx(f[3]); m.Cresce = int.Parse(f[4]); m.Multipolar = f[5]; m.Leitura = f[6]; }
                    else if (f[0] == "VAGA" && f.Length >= 13)
                        m.Vagas.Add(new MapaQuadro.Vaga
                        {
                            Nome = f[1], Origem = new P3(Dx(f[2]), Dx(f[3]), Dx(f[4])),
                            Min = new P3(Dx(f[5]), Dx(f[6]), Dx(f[7])), Max = new P3(Dx(f[8]), Dx(f[9]), Dx(f[10])),
                            Trilho = int.Parse(f[11]), Modulo = int.Parse(f[12])
                        });
                    else if (f[0] == "TIPO" && f.Length >= 4) tipos[f[1]] = (int.Parse(f[2]), int.Parse(f[3]));
                }
                // validação pelo nome das posições
                var pos = Montador.Posicoes(quadro);
                // Every saved slot name must still exist among the panel's current positions, and
                // an empty map is rejected.
                if (m.Vagas.Count == 0 || m.Vagas.Any(v => !pos.ContainsKey(v.Nome))) return null;   // arquivo de outra montagem
                // Marks the reading as coming from disk, keeping the saved reading after a
                // separator.
                m.Leitura = "guardada (sonda de antes, em disco)" + (m.Leitura.Length > 0 ? " · " + m.Leitura : "");
                // Caches are filled only after validation, so later MapaSalvo calls return this
                // map without touching disk.
                Mapas[chave] = m;
                foreach (var kv in tipos) Medidas[chave + "|" + kv.Key] = kv.Value;
                return m;
            }
            catch { return null; }
        }

        public static MapaQuadro Mapa(Document doc, FamilyInstance quadro, out string fonte)
        {
            // Order is memory, then disk, then a new probe; a cached map with no slots falls
            // through.
            var salvo = MapaSalvo(quadro);
            if (salvo != null && salvo.Vagas.Count > 0) { fonte = "memória"; return salvo; }
            var disco = LerSonda(quadro);
            if (disco != null) { fonte = "disco"; return disco; }
            fonte = "sonda";
            // fonte is set to "sonda" before probing, whatever the probe returns.
            return MapearPosicoes(doc, quadro);
        }

        /// <summary>O mesmo sem o <c>out porque</c>.</summary>
        public static Transform Eixos(FamilyInstance quadro) => Eixos(quadro, out _);

        /// <summary>
        /// Eixos do quadro: a transformação da instância, girada 180° em torno de Z quando a
        /// frente fica no +Y da família, para X ficar à direita de quem olha a frente.
        /// A frente sai das peças montadas, senão do mapa salvo; sem nada, fica −Y.
        /// </summary>
        public static Transform Eixos(FamilyInstance quadro, out string porque)
        {
            var tf = quadro.GetTransform();
            // A position named DISJUNTOR GERAL fixes the front at −Y without consulting the
            // pieces.
            var comGeral = Montador.Posicoes(quadro).Keys.Any(k => Montador.Norm(k) == "DISJUNTOR GERAL");
            if (comGeral)
            {
                porque = "frente no −Y da família (quadro com a posição 'Disjuntor Geral', como o QUALALIN)";
                return tf;
            }
            // Mounted pieces vote first; only when none votes does a saved map's FrenteMaisY
            // decide.
            var frente = FrenteNasPecas(quadro, tf, out int votos);
            string por = $"pelas {votos} peça(s) montadas (crescem do trilho para a frente)";
            if (frente == null && MapaSalvo(quadro) is MapaQuadro m && m.Vagas.Count > 0)
            { frente = m.FrenteMaisY; por = "pela sonda das posições"; }
            if (frente == true)
            {
                porque = "frente no +Y da família (" + por + "): girei 180° — X para a direita de quem olha, frente no −Y";
                // The rotation about Z is applied before tf, so family X and Y change sign and a
                // +Y front becomes −Y.
                return tf.Multiply(Transform.CreateRotation(XYZ.BasisZ, Math.PI));
            }
            // A false vote and the no-evidence case both keep the transform as is.
            porque = frente == false ? "frente no −Y da família (" + por + ")"
                : "frente no −Y da família (sem peça montada para conferir)";
            return tf;
        }

        private static bool? FrenteNasPecas(FamilyInstance quadro, Transform tf, out int votos)
        {
            Document doc = quadro.Document;
            Transform inv = tf.Inverse;
            int choca = 0, atras = 0;
            // Only breakers, moulded-case breakers, DPS and IDR sub-components with a location
            // point and a bounding box vote.
            foreach (ElementId eid in quadro.GetSubComponentIds())
                if (doc.GetElement(eid) is FamilyInstance f
                    && Montador.Ler(f.Symbol).Tipo is TipoPeca tipo
                    && (tipo == TipoPeca.Disjuntor || tipo == TipoPeca.CaixaMoldada
                       || tipo == TipoPeca.Dps || tipo == TipoPeca.Idr)
                    && (f.Location as LocationPoint)?.Point is XYZ pt
                    && f.get_BoundingBox(null) is BoundingBoxXYZ bb)
                {
                    Local(bb, inv, out P3 sMin, out P3 sMax);
                    var insercao = inv.OfPoint(pt);
                    // Compares the box centre with the insertion point along local Y, in mm; a
                    // centre 12 mm toward +Y gives meio = 12.
                    double meio = (sMin.Y + sMax.Y) / 2 - insercao.Y * MM_PE;
                    // Offsets within ±5 mm count for neither side.
                    if (meio > 5) choca++;                    // bloco empurrado para +Y
                    else if (meio < -5) atras++;              // bloco para −Y
                }
            votos = choca + atras;
            // More +Y votes give true; a tie gives false; no votes give null. With 3 and 1, the
            // result is true.
            return votos > 0 ? (bool?)(choca > atras) : null;
        }
    }
}
