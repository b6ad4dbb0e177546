/*
 * Lays out Revit views on new sheets in three passes that must run in order. Medir places the
 * views on a throwaway sheet, reads each viewport's footprint and the title block's extent in
 * millimetres, then rolls the transaction back; only the measurements kept on the info objects
 * survive. Planejar uses those measurements to pack views into rows and pages inside the usable
 * area and to give each sheet a free number. Gerar creates the sheets and viewports at the planned
 * centres in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace DalreTor.Services
{
    /// <summary>
    /// Coloca várias vistas em folhas, no nível do DOCUMENTO, com transação.
    ///
    /// A ordem:
    ///   1. Mede o tamanho real de cada vista (criando uma folha temporária e desfazendo).
    ///   2. Planeja onde cada vista cabe na página, em milímetros.
    ///   3. Só então cria as folhas e as janelas de desenho nessas posições.
    /// </summary>
    public static class Montador
    {
        /// <summary>
        /// Millimetres per foot. Revit's internal lengths are in feet, so multiplying by this gives
        /// mm and dividing turns planned mm back into feet.
        /// </summary>
        private const double MM = 304.8;

        /// <summary>Tipos de vista que dá para pôr numa folha.</summary>
        private static readonly ViewType[] TIPOS =
        {
            ViewType.FloorPlan, ViewType.CeilingPlan, ViewType.Elevation, ViewType.Section,
            ViewType.ThreeD, ViewType.DraftingView, ViewType.AreaPlan, ViewType.Legend,
            ViewType.Rendering, ViewType.Detail, ViewType.Walkthrough,
            ViewType.EngineeringPlan,      // "Planta estrutural" no PT-BR
        };

        public static string NomeTipo(ViewType t)
        {
            switch (t)
            {
                case ViewType.FloorPlan: return "Planta";
                case ViewType.CeilingPlan: return "Planta de forro";
                case ViewType.EngineeringPlan: return "Planta estrutural";
                case ViewType.AreaPlan: return "Planta de área";
                case ViewType.Section: return "Corte";
                case ViewType.Elevation: return "Elevação";
                case ViewType.ThreeD: return "3D";
                case ViewType.DraftingView: return "Vista de desenho";
                case ViewType.Detail: return "Detalhe";
                case ViewType.Legend: return "Legenda";
                // Types without a label, such as Rendering or Walkthrough, fall back to the enum
                // name.
                default: return t.ToString();
            }
        }

        // ----------------------------------------------------------- as vistas

        public static List<VistaInfo> Vistas(Document doc)
        {
            var lista = new List<VistaInfo>();
            // Só as vistas que ainda não estão em folha (legenda pode repetir).
            var emFolha = new HashSet<ElementId>(new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>().Select(p => p.ViewId));
            // A view that throws while being read is silently dropped from the list.
            foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)))
            {
                try
                {
                    // Templates, types outside TIPOS and views that cannot be printed are never
                    // offered.
                    if (v.IsTemplate || !TIPOS.Contains(v.ViewType) || !v.CanBePrinted) continue;
                    bool legenda = v.ViewType == ViewType.Legend;
                    string depende = v.get_Parameter(BuiltInParameter.VIEW_DEPENDENCY)?.AsString() ?? "";
                    // Dependent views are skipped. Legends are exempt because the same legend may
                    // sit on several sheets.
                    if (!legenda && depende.Length > 0) continue;   // dependente não entra sozinha
                    if (!legenda && emFolha.Contains(v.Id)) continue;
                    lista.Add(new VistaInfo
                    {
                        Vista = v, Nome = v.Name ?? "", Tipo = NomeTipo(v.ViewType),
                        Legenda = legenda,
                        Escala = v.Scale > 0 ? "1:" + v.Scale : "",
                    });
                }
                catch { }
            }
            // The list is sorted by type label, then by name with numbers compared by value.
            return lista.OrderBy(i => i.Tipo).ThenBy(i => Natural(i.Nome)).ToList();
        }

        /// <summary>
        /// Pads every digit run to 8 digits, so "Level 2" becomes "Level 00000002" and sorts before
        /// "Level 00000010". Runs longer than 8 digits are left as they are.
        /// </summary>
        private static string Natural(string s) =>
            Regex.Replace(s ?? "", @"\d+", m => m.Value.PadLeft(8, '0'));

        public static List<CarimboInfo> Carimbos(Document doc)
        {
            // Lists every title block type, labelled "Family : Type" and sorted by that label.
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType().Cast<FamilySymbol>()
                .Select(s => new CarimboInfo { Tipo = s, Nome = s.FamilyName + " : " + s.Name })
                .OrderBy(c => c.Nome).ToList();
        }

        // ---------------------------------------------------------- medição

        public static void Medir(Document doc, CarimboInfo carimbo, IEnumerable<VistaInfo> vistas)
        {
            // Mede janelas NOVAS numa folha que será criada e em seguida descartada.
            var alvos = vistas.Where(v => !v.Medida).ToList();
            // Nothing to do when the title block is already measured and every view already has
            // its size.
            if (carimbo.Medido && alvos.Count == 0) return;

            // The transaction is always rolled back, so the temporary sheet never persists. The
            // values written to the VistaInfo and CarimboInfo objects are plain fields and survive
            // the rollback.
            using (var t = new Transaction(doc, "Tarvo — medir vistas (temporário)"))
            {
                t.Start();
                try
                {
                    // Uses the chosen title block, so the measured title block area matches the
                    // sheets Gerar will create.
                    ViewSheet folha = ViewSheet.Create(doc, carimbo.Tipo.Id);
                    var janelas = new List<(VistaInfo v, Viewport janela)>();
                    foreach (VistaInfo v in alvos)
                    {
                        try
                        {
                            // Views that cannot be placed are marked measured with an error, so
                            // they are not retried and Planejar drops them.
                            if (!Viewport.CanAddViewToSheet(doc, folha.Id, v.Vista.Id))
                            { v.Erro = "o Revit não deixa pôr esta vista em folha"; v.Medida = true; continue; }
                            // Placed at the origin. The position does not matter because every
                            // offset is taken relative to the box centre.
                            janelas.Add((v, Viewport.Create(doc, folha.Id, v.Vista.Id, XYZ.Zero)));
                        }
                        catch (Exception ex) { v.Erro = ex.Message; v.Medida = true; }
                    }
                    // Regeneration must come first, so that the viewport outlines and the title
                    // block bounding box read below reflect the new placements.
                    doc.Regenerate();

                    // Área do carimbo na folha, medida uma vez.
                    if (!carimbo.Medido)
                    {
                        // Bounding box of the title block instance on the temporary sheet, in
                        // sheet coordinates.
                        BoundingBoxXYZ bb = new FilteredElementCollector(doc, folha.Id)
                            .OfCategory(BuiltInCategory.OST_TitleBlocks).FirstElement()
                            ?.get_BoundingBox(folha);
                        // If no box is found, Medido stays false and the next call measures again.
                        if (bb != null)
                        {
                            carimbo.Xmin = bb.Min.X * MM; carimbo.Ymin = bb.Min.Y * MM;
                            carimbo.Xmax = bb.Max.X * MM; carimbo.Ymax = bb.Max.Y * MM;
                            carimbo.Medido = true;
                        }
                    }

                    foreach (var (v, janela) in janelas)
                    {
                        try
                        {
                            Outline box = janela.GetBoxOutline();
                            double minX = box.MinimumPoint.X, minY = box.MinimumPoint.Y;
                            double maxX = box.MaximumPoint.X, maxY = box.MaximumPoint.Y;
                            double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;

                            // BoxW and BoxH cover the viewport box only, without its title.
                            v.BoxW = (maxX - minX) * MM;
                            v.BoxH = (maxY - minY) * MM;

                            try
                            {
                                // The label outline widens the footprint. If reading it fails, the
                                // footprint is just the box.
                                Outline title = janela.GetLabelOutline();
                                if (title != null && !title.IsEmpty)
                                {
                                    minX = Math.Min(minX, title.MinimumPoint.X);
                                    minY = Math.Min(minY, title.MinimumPoint.Y);
                                    maxX = Math.Max(maxX, title.MaximumPoint.X);
                                    maxY = Math.Max(maxY, title.MaximumPoint.Y);
                                }
                            }
                            catch { }

                            // Footprint edges as offsets from the box centre. Example: box X from
                            // 0 to 100 mm and label from -10 mm gives cx 50, Fx0 -60, Fx1 50 and
                            // LarguraMm 110.
                            v.Fx0 = (minX - cx) * MM; v.Fy0 = (minY - cy) * MM;
                            v.Fx1 = (maxX - cx) * MM; v.Fy1 = (maxY - cy) * MM;
                            v.LarguraMm = v.Fx1 - v.Fx0;
                            v.AlturaMm = v.Fy1 - v.Fy0;
                            v.Medida = true;
                        }
                        catch (Exception ex) { v.Erro = ex.Message; v.Medida = true; }
                    }
                    // Leaving the block runs the finally, which discards the sheet and its
                    // viewports. An exception that escapes is also rolled back before it
                    // propagates.
                    return;          // <-- RollBack, o finally abaixo
                }
                finally { t.RollBack(); }
            }
        }
        // ------------------------------------------------------------ o plano

        /// <param name="avisos">Recebe o que não coube, para o relatório.</param>
        public static List<FolhaPlano> Planejar(List<VistaInfo> vistas, CarimboInfo c,
            OpcoesMontagem o, ICollection<string> numerosUsados, List<string> avisos)
        {
            // área útil = área do carimbo - margens
            double ladoB = c.Xmin + o.MargemEsq;
            // Usable area is the title block extent minus the margins. Example: Xmin 0, Xmax 841,
            // left margin 20, right margin 10 and a 180 mm strip on the right give ladoB 20, ladoT
            // 651 and areaL 631.
            double ladoT = c.Xmax - o.MargemDir;
            double baixoB = c.Ymin + o.MargemBase;
            double topoB = c.Ymax - o.MargemTopo;
            // Any other LadoCarimbo value leaves no strip reserved.
            if (o.LadoCarimbo == "direita") ladoT -= o.TamanhoCarimbo;
            else if (o.LadoCarimbo == "baixo") baixoB += o.TamanhoCarimbo;

            double areaL = ladoT - ladoB, areaA = topoB - baixoB;
            // Below 10 mm in either direction, the plan is empty and only a warning is returned.
            if (areaL <= 10 || areaA <= 10)
            { avisos.Add("As margens e a faixa do carimbo não deixam área útil na folha: confira os valores."); return new List<FolhaPlano>(); }

            var paginas = new List<List<(List<(VistaInfo v, double dx)> faixa, double largura, double altura)>>();
            var grandes = new HashSet<int>();

            // Keeps only views measured without error and with a positive size.
            List<VistaInfo> jan = vistas.Where(v => v.Medida && v.Erro.Length == 0 && v.LarguraMm > 0 && v.AlturaMm > 0).ToList();
            // Tallest first, then widest. Without PorTamanho, the input order is kept.
            if (o.PorTamanho) jan = jan.OrderByDescending(v => v.AlturaMm).ThenByDescending(v => v.LarguraMm).ToList();

            var pagina = new List<(List<(VistaInfo, double)>, double, double)>();
            double usada = 0;

            // The current row holds each view with its horizontal offset dx from the row start.
            // largLinha and altLinha are the row's width so far and its tallest view.
            var linha = new List<(VistaInfo v, double dx)>();
            double largLinha = 0, altLinha = 0;

            void FecharLinha()
            {
                if (linha.Count == 0) return;
                // The gap is added only when the page already has a row above. usada is the page
                // height consumed by closed rows.
                usada += (pagina.Count > 0 ? o.Espaco : 0) + altLinha;
                pagina.Add((linha, largLinha, altLinha));
                linha = new List<(VistaInfo, double)>(); largLinha = 0; altLinha = 0;
            }
            void FecharPagina()
            {
                FecharLinha();
                // Empty pages are not stored.
                if (pagina.Count > 0) paginas.Add(pagina);
                pagina = new List<(List<(VistaInfo, double)>, double, double)>();
                usada = 0;
            }
            // Tests whether a new row of this height still fits below the closed rows, with a 0.01
            // mm tolerance.
            bool Cabe(double altura) =>
                usada + (pagina.Count > 0 ? o.Espaco : 0) + altura <= areaA + 0.01;

            foreach (VistaInfo v in jan)
            {
                double L = v.LarguraMm, A = v.AlturaMm;

                if (L > areaL + 0.01 || A > areaA + 0.01)
                {
                    // Não cabe em canto nenhum: uma folha inteira para ela.
                    FecharPagina();
                    paginas.Add(new List<(List<(VistaInfo, double)>, double, double)>
                        { (new List<(VistaInfo, double)> { (v, 0) }, L, A) });
                    grandes.Add(paginas.Count - 1);
                    avisos.Add($"'{v.Nome}' ({L:0}×{v.AlturaMm:0} mm) é maior que a área útil ({areaL:0}×{areaA:0} mm): foi sozinha numa folha. Reduza o recorte ou mude a escala.");
                    continue;
                }

                // Row width if the view is appended. Example: areaL 600 and gap 10, with widths
                // 300 and 250, give 560, which fits; a further 100 would give 670 and starts a new
                // row.
                double novaL = linha.Count == 0 ? L : largLinha + o.Espaco + L;
                // The row's height may grow to this view's height, so the page height check uses
                // the larger of the two.
                if (novaL <= areaL + 0.01 && Cabe(Math.Max(altLinha, A)))
                {
                    linha.Add((v, linha.Count == 0 ? 0 : largLinha + o.Espaco));
                    largLinha = novaL; altLinha = Math.Max(altLinha, A);
                }
                else
                {
                    FecharLinha();
                    // Opens a new page when even a row of just this view would not fit under the
                    // closed rows.
                    if (!Cabe(A)) FecharPagina();
                    linha.Add((v, 0)); largLinha = L; altLinha = A;
                }
            }
            // Flushes the last row and page.
            FecharPagina();

            // Numeração
            var folhas = new List<FolhaPlano>();
            // Case-insensitive. Each assigned number is added here, so numbers within one plan
            // never repeat.
            var usados = new HashSet<string>(numerosUsados, StringComparer.OrdinalIgnoreCase);
            int seq = o.Inicio;
            for (int p = 0; p < paginas.Count; p++)
            {
                var blocos = paginas[p];
                // Total height of the rows plus the gaps between them.
                double alturaTotal = blocos.Sum(l => l.altura) + o.Espaco * (blocos.Count - 1);
                bool centralizar = o.Centralizar && !grandes.Contains(p);
                // With centring, the start drops by half the leftover height. Oversized pages
                // start at the top.
                double y = topoB - (centralizar ? (areaA - alturaTotal) / 2 : 0);

                var folha = new FolhaPlano
                {
                    Grande = grandes.Contains(p),
                    AreaL = ladoB, AreaR = ladoT, AreaB = baixoB, AreaT = topoB,
                };
                foreach (var (faixa, largura, altura) in blocos)
                {
                    // Horizontal centring clamps at zero, so a row wider than the area starts at
                    // the left edge.
                    double x = ladoB + (o.Centralizar ? Math.Max(0, (areaL - largura) / 2) : 0);
                    foreach (var (v, dx) in faixa)
                    {
                        folha.Itens.Add(new ItemPlano
                        {
                            Vista = v,
                            Cx = x + dx - v.Fx0,
                            Cy = y - v.Fy1,
                        });
                    }
                    y -= altura + o.Espaco;
                }

                // numerar; evita colisão com o que já existe.
                string numero;
                do
                {
                    // Example: prefix "A-", 3 digits and seq 7 give "A-007". Taken numbers are
                    // skipped by incrementing. Digit counts below 1 are treated as 1.
                    numero = o.Prefixo + seq.ToString("D" + Math.Max(1, o.Digitos)) + o.Sufixo;
                    seq++;
                }
                while (usados.Contains(numero));
                usados.Add(numero);
                folha.Numero = numero;
                // With several pages and NumerarNome set, the name gets a two-digit page suffix,
                // such as "Name 01".
                folha.Nome = paginas.Count > 1 && o.NumerarNome ? $"{o.Nome} {p + 1:00}" : o.Nome;
                folhas.Add(folha);
            }
            return folhas;
        }

        /// <summary>Números de folha que já existem no documento.</summary>
        public static HashSet<string> NumerosUsados(Document doc) =>
            new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>().Select(s => s.SheetNumber ?? ""), StringComparer.OrdinalIgnoreCase);

        // --------------------------------------------------------- executar

        /// <summary>
        /// Cria as folhas e as janelas de desenho já nas posições do plano.
        /// Depois de uma regeneração, recoloca cada janela no centro planejado.
        /// </summary>
        public static List<ViewSheet> Gerar(Document doc, CarimboInfo c, List<FolhaPlano> plano, List<string> erros)
        {
            var criadas = new List<ViewSheet>();
            // Everything runs in one transaction. A sheet that fails to create is reported in
            // erros and its views are skipped; a view that fails is reported and the rest
            // continue.
            using (var t = new Transaction(doc, "Tarvo — montar pranchas"))
            {
                t.Start();
                var janelas = new List<(Viewport janela, ItemPlano item)>();
                foreach (FolhaPlano f in plano)
                {
                    ViewSheet folha;
                    try
                    {
                        folha = ViewSheet.Create(doc, c.Tipo.Id);
                        folha.SheetNumber = f.Numero;
                        folha.Name = f.Nome;
                        criadas.Add(folha);
                    }
                    catch (Exception ex) { erros.Add($"Folha {f.Numero}: {ex.Message}"); continue; }

                    foreach (ItemPlano it in f.Itens)
                    {
                        try
                        {
                            // Planned mm are converted to feet for the viewport centre.
                            janelas.Add((Viewport.Create(doc, folha.Id, it.Vista.Vista.Id,
                                new XYZ(it.Cx / MM, it.Cy / MM, 0)), it));
                        }
                        catch (Exception ex)
                        { erros.Add($"'{it.Vista.Nome}' na folha {f.Numero}: {ex.Message}"); }
                    }
                }

                doc.Regenerate();

                foreach (var (janela, item) in janelas)
                {
                    // If re-centring fails, the viewport stays where Create put it.
                    try { janela.SetBoxCenter(new XYZ(item.Cx / MM, item.Cy / MM, 0)); }
                    catch { }
                }

                // With no sheet created, the transaction is rolled back and the empty list is
                // returned. Otherwise it is committed, even if some views failed.
                if (criadas.Count == 0) { t.RollBack(); return criadas; }
                t.Commit();
            }
            return criadas;
        }
    }
}
