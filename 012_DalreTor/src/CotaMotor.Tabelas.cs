using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace DalreTor
{
    /// <summary>
    /// Cota ELE: as tabelas de nomes e categorias do motor e a leitura da largura das portas e
    /// janelas. Os nomes estão na forma que Norm compara (maiúsculas, sem acento).
    /// </summary>
    internal partial class CotaMotor
    {
        static CotaMotor()
        {
            CATS_ELE = new[]
            {
                BuiltInCategory.OST_ElectricalEquipment,
                BuiltInCategory.OST_ElectricalFixtures,
                BuiltInCategory.OST_LightingFixtures,
                BuiltInCategory.OST_LightingDevices,
                BuiltInCategory.OST_CommunicationDevices,
                BuiltInCategory.OST_DataDevices,
                BuiltInCategory.OST_TelephoneDevices
            };
            // Substrings of family + type: parts inside a panel modelled as their own devices.
            INTERNOS_QUADRO = new[] { "DISJUNTOR", "DPS", "DIFERENCIAL", "BARRAMENTO", "TRILHO DIN", "PENTE", "BORNE", "CONTATOR" };
            // Substrings of the wall type name.
            PADROES_OSSO = new[] { "CONCRETO", "ALVENARIA", "BLOCO", "TIJOLO", "ESTRUTURA", "PILAR", "DRYWALL", "GESSO ACARTONADO" };
            PADROES_REVESTIMENTO = new[] { "REVESTIMENTO", "CERAMIC", "PORCELANATO", "AZULEJO", "PASTILHA", "MARMORE", "GRANITO" };
            PADROES_ACABAMENTO = new[] { "REBOCO", "EMBOCO", "CHAPISCO", "ARGAMASSA", "GESSO", "PINTURA", "ACABAMENTO" };
            // Whole words of the link and document names.
            SIGLAS_ELE = new[] { "ELE", "ELET", "ELETRICA", "ELETRICO", "LUMINOTECNICO", "TEL", "TELECOM", "LOGICA", "CFTV" };
            SIGLAS_NAO_COTAR = new[] { "ARQ", "ARQUITETURA", "EST", "ESTRUTURAL", "HID", "HIDRAULICA", "SAN", "PCI", "INCENDIO", "HVAC", "CLIMATIZACAO", "GAS", "REF", "REFERENCIA", "COMPAT" };
        }

        private static readonly BuiltInParameter[] PARAMS_LARGURA = { BuiltInParameter.DOOR_WIDTH, BuiltInParameter.WINDOW_WIDTH, BuiltInParameter.FAMILY_WIDTH_PARAM };
        private static readonly string[] NOMES_LARGURA = { "LARGURA", "WIDTH" };

        /// <summary>
        /// Leaf width of a door or window in feet, from the instance and then its type: the
        /// built-in width parameters first, then a length parameter named "Largura"/"Width". Zero
        /// when none gives a positive value.
        /// </summary>
        private static double LarguraDe(FamilyInstance fi)
        {
            foreach (Element el in new Element[] { fi, fi.Symbol })
            {
                if (el == null)
                    continue;
                List<Parameter> candidatos = PARAMS_LARGURA.Select(el.get_Parameter)
                    .Concat(el.Parameters.Cast<Parameter>().Where(p => NOMES_LARGURA.Contains(Norm(p.Definition?.Name).Trim())))
                    .ToList();
                foreach (Parameter p in candidatos)
                {
                    if (p != null && p.StorageType == StorageType.Double && p.HasValue && p.AsDouble() > 0d)
                        return p.AsDouble();
                }
            }
            return 0d;
        }
    }
}
