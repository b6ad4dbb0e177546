using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using DalreTor.Models;

namespace DalreTor.Services
{
    /// <summary>
    /// Detecta os ambientes (Rooms e Spaces) do modelo e liga a cada um os elementos MEP cujo
    /// parâmetro de ambiente (DisciplinaConfig.ParamAmbiente) traz o nome dele, classificados
    /// em HID / SAN pela abreviatura do sistema.
    /// </summary>
    public class AmbienteDetector
    {
        /// <summary>Categorias de elementos MEP hidrossanitários.</summary>
        private static readonly List<BuiltInCategory> CATEGORIAS_MEP = new List<BuiltInCategory>
        {
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_MechanicalEquipment,
        };

        private readonly Document _doc;
        private readonly DisciplinaConfig _cfg;

        public AmbienteDetector(Document doc, DisciplinaConfig cfg)
        {
            _doc = doc;
            _cfg = cfg;
        }

        public List<AmbienteInfo> Detectar()
        {
            var ambientes = new List<AmbienteInfo>();
            foreach (var s in new FilteredElementCollector(_doc).OfClass(typeof(SpatialElement))
                         .Cast<SpatialElement>().Where(s => s is Room || s is Space))
            {
                // Nome sem o número (o Name de um Room é "nome número").
                string nome = s.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString();
                if (string.IsNullOrWhiteSpace(nome)) nome = s.Name;
                ambientes.Add(new AmbienteInfo
                {
                    Nome = nome.Trim(),
                    NivelId = s.LevelId ?? ElementId.InvalidElementId,
                    NivelNome = (_doc.GetElement(s.LevelId) as Level)?.Name ?? string.Empty,
                    Caixa = s.get_BoundingBox(null),
                });
            }

            var porNome = ambientes.ToLookup(a => a.Nome, StringComparer.OrdinalIgnoreCase);
            var mep = new FilteredElementCollector(_doc)
                .WherePasses(new ElementMulticategoryFilter(CATEGORIAS_MEP))
                .WhereElementIsNotElementType();
            foreach (Element e in mep)
            {
                string amb = Texto(e.LookupParameter(_cfg.ParamAmbiente)).Trim();
                if (amb.Length == 0 || !porNome.Contains(amb)) continue;

                string disciplina = _cfg.Classificar(Abreviatura(e));
                // Entre os ambientes do nome, os do nível do elemento (o de referência, num tubo);
                // sem nível, ou nenhum nele, todos.
                ElementId nivel = (e as Pipe)?.ReferenceLevel?.Id ?? e.LevelId;
                var doNivel = porNome[amb].Where(a => nivel != ElementId.InvalidElementId && a.NivelId == nivel).ToList();
                foreach (var a in doNivel.Count > 0 ? doNivel : porNome[amb])
                {
                    a.TodosIds.Add(e.Id);
                    if (disciplina == "HID") a.HidIds.Add(e.Id);
                    else if (disciplina == "SAN") a.SanIds.Add(e.Id);
                }
            }

            return ambientes.OrderBy(a => a.NivelNome).ThenBy(a => a.Nome).ToList();
        }

        /// <summary>Abreviatura do sistema: a da instância; vazia, a do tipo.</summary>
        private string Abreviatura(Element e)
        {
            string v = Texto(e.LookupParameter(_cfg.ParamSistema));
            if (string.IsNullOrWhiteSpace(v))
                v = Texto(_doc.GetElement(e.GetTypeId())?.LookupParameter(_cfg.ParamSistema));
            return v.Trim();
        }

        private static string Texto(Parameter p)
        {
            if (p == null) return string.Empty;
            string s = p.AsString();
            if (string.IsNullOrEmpty(s)) s = p.AsValueString();
            return s ?? string.Empty;
        }
    }
}
