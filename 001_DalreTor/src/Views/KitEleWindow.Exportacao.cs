/*
 * Responds to the kit window's preview options and to its two export buttons. Preview option
 * handlers do nothing until `_previewView` exists. Hiding links is applied directly inside a Revit
 * transaction, while every other option rebuilds the preview through `RecarregarPreviewAtual`.
 * Both exports refuse to run on an empty `_pecas`, bracket their work with
 * `ProgressoIniciar`/`ProgressoFim`, and route exceptions to `Erro`. The JSON export first asks
 * for an apartment name and a multiplier. It then builds a `DadosExport` from the project info,
 * the project-wide totals and per-piece and per-subpiece quantities, leaving out pieces without a
 * defined Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using DalreTor.Services;
using DalreTor.Models;

namespace DalreTor.Views
{
    public partial class KitEleWindow : Window
    {
        #region Event Handlers Restantes (Toggles / Combos)

        private void ChkOcultarVinc_Checked(object sender, RoutedEventArgs e)
        {
            if (_previewView == null) return;
            try
            {
                // `HideElementsTemporary` modifies the view, so it runs inside a transaction on
                // `_doc`, and any exception is swallowed so the toggle never shows an error.
                using (Transaction t = new Transaction(_doc, "Ocultar Vínculos"))
                {
                    t.Start();
                    // Collects every `RevitLinkInstance` in the document, and the hide call is
                    // skipped when the list is empty.
                    var idVinculos = new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance)).ToElementIds();
                    if (idVinculos.Any()) _previewView.HideElementsTemporary(idVinculos);
                    t.Commit();
                }
            }
            catch { }
        }

        private void ChkOcultarVinc_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_previewView == null) return;
            RecarregarPreviewAtual(); // Recarrega para mostrar o que foi ocultado
        }

        private void ChkSectionBox_Toggled(object sender, RoutedEventArgs e)
        {
            // Section box, detail level, orientation and scale changes all rebuild the whole
            // preview instead of adjusting the current view in place.
            if (_previewView != null) RecarregarPreviewAtual();
        }

        private void CboDetalhe_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_previewView != null) RecarregarPreviewAtual();
        }

        private void CboOrientacao_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_previewView != null) RecarregarPreviewAtual();
        }

        private void CboEscala_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_previewView != null) RecarregarPreviewAtual();
        }

        #endregion

        #region Export Handlers

        private void BtnExportarExcel_Click(object sender, RoutedEventArgs e)
        {
            // Without pieces there is nothing to write, so only a warning is shown and no progress
            // is started.
            if (!_pecas.Any())
            {
                Aviso("Calcule ou carregue as peças antes de exportar.");
                return;
            }

            try
            {
                ProgressoIniciar("Exportando a planilha de kits...", 0);
                string nomeProjeto = _doc.ProjectInformation.Name;
                // A null or empty project name falls back to a fixed name, so the exporter always
                // gets a usable file name base.
                if (string.IsNullOrEmpty(nomeProjeto)) nomeProjeto = "Projeto_Sem_Nome";

                // The exporter returns the path of the written file, which is shown in the final
                // status message.
                string caminho = ExcelExporter.ExportarKitsParaExcel(_pecas, nomeProjeto);
                ProgressoFim("Planilha exportada na Área de Trabalho: " + caminho);
            }
            catch (Exception ex)
            {
                Erro("Erro ao exportar a planilha Excel", ex);
            }
        }
        
        private void BtnExportarJson_Click(object sender, RoutedEventArgs e)
        {
            if (!_pecas.Any())
            {
                Aviso("Calcule ou carregue as peças antes de exportar.");
                return;
            }

            // Pergunta o nome do apartamento e o multiplicador de contagem.
            if (!PedirDadosApto(out string nomeApto, out int multiplicador)) return;

            try
            {
                ProgressoIniciar("Exportando os quantitativos em JSON...", 0);

                var info = _doc.ProjectInformation;
                // Missing project information or document path becomes an empty string, so the
                // JSON carries empty fields instead of nulls.
                var dados = new JsonExporter.DadosExport
                {
                    ProjetoNome    = info?.Name ?? string.Empty,
                    ProjetoNumero  = info?.Number ?? string.Empty,
                    ProjetoCliente = info?.ClientName ?? string.Empty,
                    Arquivo        = _doc.PathName ?? string.Empty,
                    ApartamentoNome = nomeApto,
                    Multiplicador   = multiplicador,

                    // Somatório GERAL do projeto — independe de qualquer peça.
                    QuantitativoGeral = _calculator.CalcularQuantitativosGeral()
                };

                // Ambiente de cada subpeça, para amarrar KIT → ambiente na base.
                // Defensivo: se o mapa falhar, o JSON sai igual, só sem o ambiente nas subpeças.
                Dictionary<string, string> ambientePorSub;
                try { ambientePorSub = _calculator.MapaAmbientePorSubpeca(); }
                catch { ambientePorSub = new Dictionary<string, string>(); }

                // Pieces left out are counted only so the final message can mention them.
                int semPeca = 0;
                foreach (var p in _pecas)
                {
                    // Elementos sem peça definida (Id vazio / "Não Definido") não entram no
                    // JSON: viram uma "peça nula" no banco e ferram a exportação toda. Só contam.
                    if (string.IsNullOrWhiteSpace(p.Id) || p.Id.Equals("Não Definido", StringComparison.OrdinalIgnoreCase))
                    {
                        semPeca++;
                        continue;
                    }

                    var pe = new JsonExporter.PecaExport
                    {
                        Id   = p.Id,
                        Rotulo = RotuloPeca(p.Id),
                        Ambiente = _calculator.AmbienteDe(p.Id, false) ?? string.Empty,
                        Quantitativo = _calculator.CalcularQuantitativos(p.Id, false)
                    };

                    // Null subpieces and subpieces with a blank Id are dropped. Subpieces pass
                    // `true` to `CalcularQuantitativos` while pieces pass `false`.
                    foreach (var s in p.SubPecas.Where(x => x != null && !string.IsNullOrWhiteSpace(x.Id)))
                    {
                        // When the subpiece is not in the map, including when the map fell back to
                        // empty, `ambSub` stays null and is written as an empty string.
                        ambientePorSub.TryGetValue(s.Id, out var ambSub);
                        pe.Subpecas.Add(new JsonExporter.SubPecaExport
                        {
                            Id   = s.Id,
                            Rotulo = RotuloSub(s.Id),
                            Ambiente = ambSub ?? string.Empty,
                            Quantitativo = _calculator.CalcularQuantitativos(s.Id, true)
                        });
                    }

                    dados.Pecas.Add(pe);
                }

                // Reached when every piece was left out as undefined; it returns before any file
                // is written.
                if (dados.Pecas.Count == 0)
                {
                    Aviso("Nenhuma peça com quantitativo para exportar — rode 'Calcular' primeiro.");
                    return;
                }

                // Uses the already defaulted project name, so a whitespace-only name also falls
                // back to the fixed name.
                string nomeProjeto = string.IsNullOrWhiteSpace(dados.ProjetoNome)
                    ? "Projeto_Sem_Nome" : dados.ProjetoNome;

                string caminho = JsonExporter.ExportarQuantitativos(dados, nomeProjeto);

                // For example, three exported pieces with 2, 0 and 4 subpieces give "3 peça(s), 6
                // subpeça(s)". The note about undefined elements is appended when `semPeca` is
                // above zero.
                int qtdSubs = dados.Pecas.Sum(x => x.Subpecas.Count);
                string avisoSemPeca = semPeca > 0
                    ? " (há elementos sem peça definida — não entraram)" : "";
                ProgressoFim($"JSON exportado: {dados.Pecas.Count} peça(s), {qtdSubs} subpeça(s){avisoSemPeca}. {caminho}");
            }
            catch (Exception ex)
            {
                // Catches failures from the quantity calculations as well as from writing the
                // file.
                Erro("Erro ao exportar o JSON de quantitativos", ex);
            }
        }

        #endregion
    }
}
