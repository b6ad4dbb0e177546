using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace DalreTor.Services
{
    /// <summary>
    /// O unifilar de cada quadro numa vista de desenho "DIAGRAMA UNIFILAR - &lt;nome&gt;", com as famílias da
    /// template, no arranjo medido do unifilar de exemplo (vista "Diagrama Unifilar"): cabeçalho, um
    /// circuito terminal por circuito, as reservas depois deles e um DR por grupo.
    /// </summary>
    public static class Unifilar
    {
        /// <summary>
        /// These are compared with == against FamilyName, so they must match the loaded family
        /// names exactly, including case.
        /// </summary>
        public const string FamCabecalho = "x_EM_Diagrama Unifilar";
        public const string FamCircuito = FamCabecalho + " - Circuitos Terminais";
        public const string FamReserva = FamCabecalho + " - Circuitos Reserva";
        public const string FamDr = FamCabecalho + " - DR";
        const string VistaExemplo = "Diagrama Unifilar";
        /// <summary>
        /// A distance on paper. PassoEstimado turns it into model feet using the view scale.
        /// </summary>
        const double PassoPapelMm = 10;                        // sem exemplo: 10 mm no papel entre dois circuitos
        static readonly IFormatProvider INV = CultureInfo.InvariantCulture;

        public static string NomeVista(Quadro q) { return "DIAGRAMA UNIFILAR - " + q.Nome; }

        /// <summary>O tipo da família (o primeiro, ou o de nome <paramref name="tipo"/>); null se a família não está carregada.</summary>
        public static FamilySymbol Simbolo(Document doc, string familia, string tipo)
        {
            // With tipo null, any type of the family is accepted. The first one the collector
            // returns wins.
            return new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .FirstOrDefault(s => s.FamilyName == familia && (tipo == null || s.Name == tipo));
        }

        // ---------- molde: o unifilar de exemplo ----------

        public static Molde Medir(Document doc, StringBuilder log)
        {
            // m starts with Molde's own defaults. The estimated branch uses that default scale and
            // DR description.
            var m = new Molde();
            // vistas com um cabeçalho e 2 circuitos ou mais; a "Diagrama Unifilar" da template vem primeiro
            var exemplos = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Where(f => f.OwnerViewId != ElementId.InvalidElementId && f.Location is LocationPoint)
                .GroupBy(f => f.OwnerViewId)
                .Select(g => new
                {
                    Vista = doc.GetElement(g.Key) as View,
                    Cab = g.Where(f => Familia(f) == FamCabecalho).ToList(),
                    Cir = g.Where(f => Familia(f) == FamCircuito).ToList(),
                    Dr = g.Where(f => Familia(f) == FamDr).ToList()
                })
                .Where(x => x.Vista != null && !x.Vista.IsTemplate && x.Cab.Count > 0 && x.Cir.Count >= 2)
                .OrderBy(x => string.Equals(x.Vista.Name, VistaExemplo, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ToList();
            var ex = exemplos.FirstOrDefault();
            if (ex == null)
            {
                // Passo fica null (não medido); o 1º circuito vai um passo estimado abaixo do cabeçalho.
                m.Primeiro = PassoEstimado(m.Escala);
                m.Descricao = string.Format(INV, "estimado (sem unifilar de exemplo no arquivo): 1º circuito a {0} do cabeçalho, passo {0}, escala 1:{1}",
                    Mm(m.Primeiro), m.Escala);
                log.AppendLine("Nenhuma vista com um '" + FamCabecalho + "' e 2 ou mais '" + FamCircuito + "': posições estimadas.");
                log.AppendLine(m.Descricao);
                log.AppendLine(m.DrDescricao);
                return m;
            }

            XYZ cab = Ponto(ex.Cab[0]);
            // os circuitos em ordem de distância ao cabeçalho: o 1º e o seguinte dão o passo
            var cir = ex.Cir.OrderBy(f => Ponto(f).DistanceTo(cab)).ToList();
            m.Medido = true;
            m.Escala = ex.Vista.Scale;
            // Stored relative to the header, because Gerar places the header at the origin of the
            // new view.
            m.Primeiro = Ponto(cir[0]) - cab;
            // A vector, not a distance. Its sign carries the direction the circuits run in.
            m.Passo = Ponto(cir[1]) - Ponto(cir[0]);
            log.AppendLine(string.Format(INV, "Exemplo: vista '{0}' (1:{1}) · cabeçalho id {2} em {3} · {4} circuito(s) terminal(is) · {5} DR(s)",
                ex.Vista.Name, ex.Vista.Scale, ex.Cab[0].Id.Value, Mm(cab), cir.Count, ex.Dr.Count));
            foreach (var f in cir) log.AppendLine(string.Format(INV, "  circuito id {0} em {1}", f.Id.Value, Mm(Ponto(f))));
            if (ex.Dr.Count > 0)
            {
                XYZ dr = Ponto(ex.Dr[0]);
                // The offset is taken from the circuit nearest the DR. Gerar applies it to the
                // first circuit of each DR group.
                FamilyInstance perto = cir.OrderBy(f => Ponto(f).DistanceTo(dr)).First();
                m.DrOffset = dr - Ponto(perto);
                m.DrDescricao = string.Format(INV, "IDR do grupo: medido na vista '{0}', a {1} do 1º circuito do grupo (id {2})", ex.Vista.Name, Mm(m.DrOffset), perto.Id.Value);
            }
            m.Descricao = string.Format(INV, "medido na vista '{0}' (1:{1}): 1º circuito a {2} do cabeçalho, passo {3}",
                ex.Vista.Name, m.Escala, Mm(m.Primeiro), Mm(m.Passo));
            log.AppendLine(m.Descricao);
            log.AppendLine(m.DrDescricao);
            return m;
        }

        // ---------- geração ----------

        public static string Gerar(Document doc, List<Quadro> quadros, Molde molde, ParametrosDps dps, out int erros, StringBuilder log)
        {
            erros = 0;
            var rel = new StringBuilder();
            // Shared by all quadros, so each missing "family: parameter" is listed once, in
            // ordinal order.
            var faltam = new SortedSet<string>(StringComparer.Ordinal);    // "família: parâmetro" que a família não tem
            FamilySymbol sCab = Simbolo(doc, FamCabecalho, null), sCir = Simbolo(doc, FamCircuito, null);
            FamilySymbol sRes = Simbolo(doc, FamReserva, null), sDr = Simbolo(doc, FamDr, null);
            // Passo is null only when Medir found no example.
            XYZ passo = molde.Passo ?? PassoEstimado(molde.Escala);

            foreach (Quadro q in quadros)
            {
                // One transaction per quadro. A failure rolls back that quadro only, and the
                // others still commit.
                using (var t = new Transaction(doc, "Diagrama unifilar - " + q.Nome))
                {
                    try
                    {
                        // These checks sit inside the try, so a missing family is reported per
                        // quadro and counted in erros before the transaction starts.
                        if (sCab == null) throw new InvalidOperationException("família '" + FamCabecalho + "' não carregada");
                        if (sCir == null) throw new InvalidOperationException("família '" + FamCircuito + "' não carregada");
                        t.Start();
                        string nome = NomeVista(q);
                        // An existing view is found only by exact name match with NomeVista, and
                        // is then reused.
                        ViewDrafting v = new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>()
                            .FirstOrDefault(x => !x.IsTemplate && x.Name == nome);
                        bool nova = v == null;
                        if (nova)
                        {
                            v = ViewDrafting.Create(doc, TipoDesenho(doc));
                            v.Name = nome;
                        }
                        else
                        {
                            // gerar de novo: apaga o que a vista tem e redesenha
                            ICollection<ElementId> antigos = new FilteredElementCollector(doc, v.Id).ToElementIds();
                            // Collects the elements visible in the view. In a drafting view these
                            // are the ones drawn in it, so regenerating starts from an empty view.
                            if (antigos.Count > 0) doc.Delete(antigos);
                        }
                        // The scale is set before placing anything, so the measured offsets keep
                        // their size on paper.
                        if (v.Scale != molde.Escala) v.Scale = molde.Escala;
                        // Revit refuses to place an instance of an inactive symbol. The optional
                        // families may be null and are skipped.
                        foreach (var s in new[] { sCab, sCir, sRes, sDr }) if (s != null && !s.IsActive) s.Activate();

                        // The header always goes at the origin. All other positions are offsets
                        // from it.
                        FamilyInstance cab = doc.Create.NewFamilyInstance(XYZ.Zero, sCab, v);
                        Escrever(cab, ValoresCabecalho(q, dps), faltam);

                        var pontos = new List<XYZ>();
                        for (int i = 0; i < q.Circuitos.Count; i++)
                        {
                            // Circuit i goes at Primeiro + i·Passo. With Primeiro (0, −10) mm and
                            // Passo (0, −10) mm at 1:1, circuit 2 lands at (0, −30) mm. The points
                            // are kept for the DR placement.
                            pontos.Add(molde.Primeiro + passo * i);
                            FamilyInstance fc = doc.Create.NewFamilyInstance(pontos[i], sCir, v);
                            Escrever(fc, ValoresCircuito(q.Circuitos[i]), faltam);
                        }
                        int reservas = 0;
                        if (sRes != null)
                            for (; reservas < q.Reservas; reservas++)
                                doc.Create.NewFamilyInstance(molde.Primeiro + passo * (q.Circuitos.Count + reservas), sRes, v);

                        int drs = 0;
                        if (sDr != null)
                        foreach (List<int> grupo in GruposDr(q.Circuitos))
                        {
                            Circuito c0 = q.Circuitos[grupo[0]];
                            FamilyInstance fd = doc.Create.NewFamilyInstance(pontos[grupo[0]] + molde.DrOffset, sDr, v);
                            // "GRUPO" takes the quadro's IDR rating and poles. Any other text is
                            // the circuit's own DR rating, read as a number, and Polos is left
                            // empty.
                            bool doGrupo = c0.DR == "GRUPO";
                            Escrever(fd, new[]
                            {
                                Par("In (A)", doGrupo ? q.IdrIn : QuadroCargas.Num(c0.DR)),
                                Par("Polos", doGrupo ? q.IdrPolos : ""),
                                Par("Circuitos", string.Join(", ", grupo.Select(i => q.Circuitos[i].Numero)))
                            }, faltam);
                            drs++;
                        }
                        t.Commit();

                        rel.AppendLine(string.Format("✔ {0}: vista '{1}' {2} · {3} circuito(s) + {4} reserva(s) · {5} DR(s)",
                            q.Nome, nome, nova ? "criada" : "atualizada", q.Circuitos.Count, reservas, drs));
                        if (sRes == null && q.Reservas > 0) rel.AppendLine("   reservas não desenhadas: família '" + FamReserva + "' não carregada");
                        // Groups are recomputed only to tell whether a DR would have been drawn.
                        if (sDr == null && GruposDr(q.Circuitos).Count > 0) rel.AppendLine("   DR não desenhado: família '" + FamDr + "' não carregada");
                        if (q.Avisos.Length > 0) rel.AppendLine("   " + q.Avisos);
                        log.AppendLine(string.Format(INV, "[{0}] vista id {1} · 1º circuito em {2}, passo {3}, escala 1:{4}",
                            q.Aba, v.Id.Value, Mm(molde.Primeiro), Mm(passo), v.Scale));
                    }
                    catch (Exception e)
                    {
                        // A missing family throws before Start, so RollBack is called only when
                        // the transaction actually started.
                        if (t.GetStatus() == TransactionStatus.Started) t.RollBack();
                        erros++;
                        rel.AppendLine("✘ " + q.Nome + ": " + e.Message);
                    }
                }
            }
            if (faltam.Count > 0) rel.AppendLine("Parâmetros que as famílias não têm (valor não escrito): " + string.Join("; ", faltam));
            return rel.ToString().TrimEnd();
        }

        /// <summary>Os valores do cabeçalho, pelo nome do parâmetro na família.</summary>
        static KeyValuePair<string, object>[] ValoresCabecalho(Quadro q, ParametrosDps dps)
        {
            return new[]
            {
                Par("Nome", q.Nome), Par("Vem de", q.VemDe), Par("Medidor", q.Medidor),
                Par("Tensão (V)", q.Tensao), Par("Fases", q.Fases), Par("Potência (VA)", q.VA),
                Par("Disjuntor geral (A)", q.DisjGeral), Par("Curva", q.Curva), Par("Cabo", q.Cabo),
                Par("IDR In (A)", q.IdrIn), Par("IDR Polos", q.IdrPolos), Par("IDR Topologia", q.IdrTopologia), Par("Nº de IDRs", q.NumIdrs),
                Par("Barramento", q.Barramento),
                Par("DPS", q.Dps), Par("DPS Uc (V)", dps.Uc(q)), Par("DPS Imax (kA)", dps.ImaxKA),
                Par("Disjuntor do DPS", q.DisjDps), Par("Disjuntor do DPS (A)", q.DisjDps ? dps.DisjuntorA : double.NaN)
            };
        }

        static KeyValuePair<string, object>[] ValoresCircuito(Circuito c)
        {
            return new[]
            {
                Par("Número", c.Numero), Par("Nome", c.Nome), Par("Potência (VA)", c.VA),
                Par("Fases", c.NFases), Par("Fase", c.Fase), Par("Disjuntor (A)", c.Disjuntor), Par("Curva", c.Curva),
                Par("Bitola (mm²)", c.Bitola), Par("DR", c.DR), Par("Neutro", c.Neutro), Par("Alimentador", c.Alimentador)
            };
        }

        /// <summary>Grupos de DR: cada sequência de circuitos "GRUPO" é um grupo; um DR próprio (número) é um grupo só dele.</summary>
        static List<List<int>> GruposDr(List<Circuito> circuitos)
        {
            var grupos = new List<List<int>>();
            for (int i = 0; i < circuitos.Count; i++)
            {
                // DR must not be null, since Length is read directly.
                string dr = circuitos[i].DR;
                // A circuit with no DR is skipped and also breaks a run. GRUPO, GRUPO, "", GRUPO
                // gives groups [0,1] and [3]. "25", GRUPO gives [0] and [1].
                if (dr.Length == 0) continue;
                if (dr == "GRUPO" && i > 0 && circuitos[i - 1].DR == "GRUPO") grupos[grupos.Count - 1].Add(i);
                else grupos.Add(new List<int> { i });
            }
            return grupos;
        }

        /// <summary>
        /// Grava cada valor no parâmetro de instância de mesmo nome (sem diferença de acento, caixa e espaços),
        /// conforme o tipo do parâmetro; o que a família não tem vai para <paramref name="faltam"/>.
        /// </summary>
        static void Escrever(FamilyInstance f, IEnumerable<KeyValuePair<string, object>> valores, ISet<string> faltam)
        {
            // The parameters are listed once per instance, not once per value.
            var ps = f.Parameters.Cast<Parameter>().ToList();
            foreach (var kv in valores)
            {
                // The first parameter whose normalized name matches is the one written.
                Parameter p = ps.FirstOrDefault(x => QuadroCargas.Norm(x.Definition.Name) == QuadroCargas.Norm(kv.Key));
                // A read-only parameter is reported the same way as a missing one.
                if (p == null || p.IsReadOnly) { faltam.Add(Familia(f) + ": " + kv.Key); continue; }
                object v = kv.Value;
                // NaN is skipped before any type check, so nothing is written for that value.
                if (v is double d && double.IsNaN(d)) continue;                 // sem valor na planilha: fica o da família
                // The numeric form of the value: a bool is 1 or 0, a string goes through
                // QuadroCargas.Num and may be NaN, and anything else is converted with invariant
                // culture.
                double n = v is bool b ? (b ? 1 : 0) : v is string s ? QuadroCargas.Num(s) : Convert.ToDouble(v, INV);
                switch (p.StorageType)
                {
                    // A text parameter gets the original string, "Sim"/"Não" for a bool, or the
                    // number with up to two decimals.
                    case StorageType.String: p.Set(v is string t ? t : v is bool bb ? (bb ? "Sim" : "Não") : n.ToString("0.##", INV)); break;
                    // Math.Round rounds halves to even, so 2.5 is written as 2 and 3.5 as 4. A NaN
                    // leaves the family value. Other storage types are not written and are not
                    // reported.
                    case StorageType.Integer: if (!double.IsNaN(n)) p.Set((int)Math.Round(n)); break;
                    case StorageType.Double: if (!double.IsNaN(n)) p.Set(n); break;
                }
            }
        }

        // ---------- diagnóstico ----------

        /// <summary>A família do cabeçalho: tipos, parâmetros (do tipo e de uma instância colocada) e o que o gerador preenche.</summary>
        public static void DiagnosticoFamilia(Document doc, StringBuilder r)
        {
            FamilySymbol s = Simbolo(doc, FamCabecalho, null);
            if (s == null) { r.AppendLine("'" + FamCabecalho + "' não está carregada no arquivo."); return; }
            r.AppendLine(string.Format("Família '{0}' · categoria {1} · tipos: {2}", FamCabecalho, s.Category?.Name ?? "-",
                string.Join(", ", new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                    .Where(x => x.FamilyName == FamCabecalho).Select(x => x.Name))));
            r.AppendLine("Parâmetros do tipo '" + s.Name + "':");
            foreach (Parameter p in s.Parameters) r.AppendLine("  " + Descrever(p));
            // The first header instance in any view. Instance parameters can only be read from a
            // placed instance.
            FamilyInstance inst = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .FirstOrDefault(f => Familia(f) == FamCabecalho);
            if (inst == null)
            {
                r.AppendLine("Nenhuma instância no arquivo: os parâmetros de instância só se leem de uma instância colocada (como a da vista \"" + VistaExemplo + "\").");
                return;
            }
            View v = doc.GetElement(inst.OwnerViewId) as View;
            r.AppendLine(string.Format("Parâmetros de instância (id {0}, vista '{1}'):", inst.Id.Value, v?.Name ?? "-"));
            var ps = inst.Parameters.Cast<Parameter>().ToList();
            foreach (Parameter p in ps) r.AppendLine("  " + Descrever(p));
            r.AppendLine("O gerador preenche (✔ achado na família, ✘ não achado):");
            // An empty Quadro and ParametrosDps are built only to get the parameter names. Their
            // values are never used.
            foreach (var kv in ValoresCabecalho(new Quadro(), new ParametrosDps()))
                r.AppendLine("  " + (ps.Any(p => QuadroCargas.Norm(p.Definition.Name) == QuadroCargas.Norm(kv.Key)) ? "✔ " : "✘ ") + kv.Key);
        }

        // ---------- auxiliares ----------

        static KeyValuePair<string, object> Par(string nome, object valor) { return new KeyValuePair<string, object>(nome, valor); }

        /// <summary>
        /// An instance with no symbol gets "", which matches none of the family names.
        /// </summary>
        static string Familia(FamilyInstance f) { return f.Symbol?.FamilyName ?? ""; }

        /// <summary>
        /// Casts without a check. Medir passes only instances it filtered for a LocationPoint.
        /// </summary>
        static XYZ Ponto(Element e) { return ((LocationPoint)e.Location).Point; }

        static string Descrever(Parameter p)
        {
            // AsValueString can return null, which is shown as "(vazio)".
            return string.Format("{0} = {1} [{2}{3}]", p.Definition.Name, p.AsValueString() ?? "(vazio)", p.StorageType, p.IsReadOnly ? ", só leitura" : "");
        }

        /// <summary>
        /// Paper mm × scale gives model mm, and dividing by 304.8 gives feet. 10 mm at 1:50 is 500
        /// mm, or about 1.64 ft. Y is negative, so the circuits go downward.
        /// </summary>
        static XYZ PassoEstimado(int escala) { return new XYZ(0, -PassoPapelMm * escala / 304.8, 0); }

        static ElementId TipoDesenho(Document doc)
        {
            // The first drafting view type the collector returns is used.
            var t = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(x => x.ViewFamily == ViewFamily.Drafting);
            if (t == null) throw new InvalidOperationException("o arquivo não tem tipo de vista de desenho");
            return t.Id;
        }

        /// <summary>Um vetor em pés como texto em mm (x, y).</summary>
        static string Mm(XYZ p) { return string.Format(INV, "({0:0.#}, {1:0.#}) mm", p.X * 304.8, p.Y * 304.8); }
    }
}
