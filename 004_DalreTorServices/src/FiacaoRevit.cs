using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;

namespace DalreTor.Services
{
    public static partial class FiacaoRevit
    {
        private const double MM = 304.8;
        private const int VERSAO_PENTE = 1;
        private const double MM_PE = 304.8;

        // ── Extensible Storage: todo elemento modelado pelo plugin fica marcado com o
        //    UniqueId do quadro a que pertence. Assim trocar o nome do quadro (dono) nunca
        //    zera a marca e passa a apagar o conjunto antigo "pelo nome".
        private static Schema Esquema()
        {
            // Reuses the schema already registered with this GUID, because building it a second
            // time would fail.
            Schema s = Schema.Lookup(ESQUEMA);
            if (s != null) return s;
            SchemaBuilder b = new SchemaBuilder(ESQUEMA);
            b.SetSchemaName("RalnetixQuadro3DFio");
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);
            b.AddSimpleField("Quadro", typeof(string)); // Element.UniqueId do quadro dono
            b.AddSimpleField("Fio", typeof(string));    // rótulo do fio (informativo)
            return b.Finish();
        }

        private static void Marcar(Element e, string quadro, string fio)
        {
            Entity ent = new Entity(Esquema());
            ent.Set<string>("Quadro", quadro);
            // A null label is stored as an empty string.
            ent.Set<string>("Fio", fio ?? "");
            e.SetEntity(ent);
        }

        /// <summary>Apaga tudo que é deste quadro (marcado pelo UniqueId do quadro). Devolve a contagem.</summary>
        public static int Apagar(Document doc, FamilyInstance quadro)
        {
            Schema esq = Schema.Lookup(ESQUEMA);
            if (esq == null) return 0;

            // 1) Marcação de Extensible Storage (referência real, sobrevive a renomear o dono).
            List<ElementId> ids = new List<ElementId>();
            foreach (Element e in new FilteredElementCollector(doc).WherePasses(new ExtensibleStorageFilter(ESQUEMA)))
            {
                // Elements whose entity can't be read are skipped instead of aborting the whole
                // search.
                try { if (e.GetEntity(esq).Get<string>("Quadro") == quadro.UniqueId) ids.Add(e.Id); }
                catch { }
            }

            // 2) Instâncias de família primeiro, depois o resto.
            if (ids.Count == 0) return 0;
            List<ElementId> filhas = ids.Where(id => doc.GetElement(id) is FamilyInstance).ToList();
            int apg = 0;
            // Family instances are deleted in their own batch before the remaining elements, so
            // the rest are deleted only after them.
            foreach (var lote in new[] { filhas, ids.Except(filhas).ToList() })
            {
                // Ids already gone, for example removed along with the first batch, are dropped so
                // Delete is never handed a missing element.
                List<ElementId> vivos = lote.Where(id => doc.GetElement(id) != null).ToList();
                if (vivos.Count == 0) continue;
                // Counts the ids in this batch rather than what Delete returns, which can also
                // include dependent elements removed with them.
                try { apg += doc.Delete(vivos).Count > 0 ? vivos.Count : 0; }
                catch
                {
                    // Um elemento problemático não pode impedir os demais.
                    foreach (ElementId id in vivos)
                    {
                        // One by one, so a single failing element only loses its own count and the
                        // others are still deleted.
                        try { if (doc.GetElement(id) != null) { doc.Delete(id); apg++; } } catch { }
                    }
                }
            }
            return apg;
        }
    }
}
