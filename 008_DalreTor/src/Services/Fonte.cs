using System.Collections.Generic; using System.Linq; using Autodesk.Revit.DB; using Autodesk.Revit.DB.Electrical;
namespace DalreTor.Services {
    /// Onde os eletrodutos e os pontos de luz "moram": o documento da vista e os que estão vinculados a ele se as famílias/tubos foram
    /// desenhados num projeto à parte. Sem isso, uma obra que recebe o arquivo de elétrica vinculado (caso mais comum) vê o plugin achar "nenhum eletroduto".
    public class Fonte {
        public Document Doc;                 // documento que contém os elementos (arquivo hospedeiro ou um LinkDocument)
        public RevitLinkInstance Link;       // null = desenhado no próprio arquivo
        public Transform T = Transform.Identity; // do sistema desse documento para o real
        public Rede Rede;                    // rede mecânica desse documento
        public Dictionary<long, List<Fios>> Fios;
        public HashSet<long> Visiveis = new HashSet<long>();      // eletrodutos que aparecem na vista (filtrado por vista do host, então já vem só o que se vê)
        public HashSet<long> PontosVisiveis = new HashSet<long>();// hospedeiros elétricos que aparecem na vista (idem)
        public string Nome => Link != null ? "vínculo '" + Link.Name + "'" : "arquivo";
        /// Chave estável de um elemento, sobrevive a fechar/reabrir a tela (Id do vínculo:Id do elemento).
        public string Chave(long id) => Link != null ? Link.Id.Value + ":" + id : id.ToString();
        /// Referência para destacar/selecionar esse elemento NO BANCO DE VISTA DO HOST (vínculos têm o seu próprio banco, por isso o .CreateLinkReference).
        public Reference Ref(Element e) { var r = new Reference(e); return Link != null ? r.CreateLinkReference(Link) : r; }

        /// Ids deste documento dentre as chaves guardadas (null = sem filtro).
        public HashSet<long> DaSelecao(HashSet<string> somente) {
            if (somente == null) return null;
            var ids = new HashSet<long>();
            string prefixo = Link != null ? Link.Id.Value + ":" : null;
            foreach (string s in somente) {
                // Host keys never contain ':', so any key with a colon belongs to a link and is
                // skipped here; link keys must start with this link's own id prefix.
                if (prefixo == null) { if (s.IndexOf(':') < 0 && long.TryParse(s, out long id)) ids.Add(id); }
                else if (s.StartsWith(prefixo) && long.TryParse(s.Substring(prefixo.Length), out long idLink)) ids.Add(idLink);
            }
            // An empty set, unlike null, means a filter is in force and nothing from this document
            // matches.
            return ids;
        }

        /// <summary>Carrega os eletrodutos/pontos de luz do arquivo e de cada vínculo carregado e visível nesta vista.</summary>
        public static List<Fonte> DaVista(Document doc, View vista, out string resumo) {
            var fontes = new List<Fonte>();
            var avisos = new List<string>();
            // arquivo hospedeiro: o que está desenhado na própria vista
            var local = new Fonte { Doc = doc };
            try {
                // Collecting with the view id returns only elements visible in that view, so no
                // separate visibility test is needed.
                local.Visiveis = Ids(new FilteredElementCollector(doc, vista.Id).OfClass(typeof(Conduit)));
                local.PontosVisiveis = Ids(new FilteredElementCollector(doc, vista.Id).OfClass(typeof(FamilyInstance)));
            } catch { }
            // A source is kept only if it has visible conduits; visible fixtures alone do not
            // qualify it.
            if (local.Visiveis.Count > 0) fontes.Add(local);
            // vínculos: o que está desenhado no projeto da elétrica e aparece nesta vista
            foreach (RevitLinkInstance li in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()) {
                // GetLinkDocument returns null for an unloaded link, and any exception is treated
                // the same way.
                Document ld = null; try { ld = li.GetLinkDocument(); } catch { }
                if (ld == null) continue;                                    // vínculo descarregado
                bool escondido = false; try { escondido = li.IsHidden(vista); } catch { }
                if (escondido) continue;
                var f = new Fonte { Doc = ld, Link = li };
                // Without the total transform, link coordinates cannot be placed in the host, so
                // the link is dropped rather than drawn in the wrong place.
                try { f.T = li.GetTotalTransform(); } catch { continue; }
                try {
                    // The three-argument collector reads what the host view shows of this link, so
                    // visibility follows the host view's settings.
                    f.Visiveis = Ids(new FilteredElementCollector(doc, vista.Id, li.Id).OfClass(typeof(Conduit)));
                    f.PontosVisiveis = Ids(new FilteredElementCollector(doc, vista.Id, li.Id).OfClass(typeof(FamilyInstance)));
                } catch (System.Exception ex) { avisos.Add("vínculo '" + li.Name + "': não consegui ler o que aparece na vista (" + ex.Message + ")"); continue; }
                if (f.Visiveis.Count > 0) fontes.Add(f);
            }
            int nLinks = fontes.Count(x => x.Link != null);
            // The summary lists the host part, a " + " only when both parts exist, then the link
            // count with the total of their visible conduits.
            resumo = fontes.Count == 0 ? "nenhum eletroduto nesta vista (nem no arquivo nem nos vínculos)"
                : (local.Visiveis.Count > 0 ? "arquivo (" + local.Visiveis.Count + " eletroduto(s))" : "")
                  + (local.Visiveis.Count > 0 && nLinks > 0 ? " + " : "")
                  + (nLinks > 0 ? nLinks + " vínculo(s) (" + fontes.Where(x => x.Link != null).Sum(x => x.Visiveis.Count) + " eletroduto(s))" : "");
            if (avisos.Count > 0) resumo += " · " + string.Join(" · ", avisos);
            return fontes;
        }
        /// <summary>
        /// The ids are stored as longs so they can be compared with Id.Value across documents.
        /// </summary>
        static HashSet<long> Ids(FilteredElementCollector c) => new HashSet<long>(c.ToElementIds().Select(i => i.Value));
    }
}
