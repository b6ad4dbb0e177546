/*
 * Holds one detected room's name, level, bounding box and three sets of element IDs: all linked
 * MEP elements plus the HID and SAN subsets. The counts and the Resumo text are recomputed from
 * these sets on every read. Only Selecionado raises PropertyChanged, and only when its value
 * actually changes, so a bound list is not told when the sets or the name are replaced.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Autodesk.Revit.DB;

namespace DalreTor.Models
{
    /// <summary>
    /// Representa um ambiente (Room ou Space) detectado no modelo,
    /// já com os IDs dos elementos MEP classificados por disciplina.
    /// </summary>
    public class AmbienteInfo : INotifyPropertyChanged
    {
        public string Nome { get; set; } = string.Empty;
        /// <summary>
        /// The default InvalidElementId is how ViewGenerator recognises a room without a level, and
        /// it then skips plan views for that room.
        /// </summary>
        public ElementId NivelId { get; set; } = ElementId.InvalidElementId;
        public string NivelNome { get; set; } = string.Empty;

        /// <summary>Bounding box do ambiente (coordenadas de modelo).</summary>
        public BoundingBoxXYZ Caixa { get; set; }

        /// <summary>
        /// Plan views hide every ID in this set that is not in the current discipline's set.
        /// </summary>
        public HashSet<ElementId> TodosIds { get; set; } = new HashSet<ElementId>();
        public HashSet<ElementId> HidIds { get; set; } = new HashSet<ElementId>();
        public HashSet<ElementId> SanIds { get; set; } = new HashSet<ElementId>();

        public int QtdHid => HidIds.Count;
        public int QtdSan => SanIds.Count;
        public int QtdTotal => TodosIds.Count;

        /// <summary>
        /// Starts as true, so every room begins selected.
        /// </summary>
        private bool _selecionado = true;
        public bool Selecionado
        {
            get => _selecionado;
            set { if (_selecionado != value) { _selecionado = value; OnPropertyChanged(nameof(Selecionado)); } }
        }

        public string Resumo => $"{Nome}   •   HID: {QtdHid}   |   SAN: {QtdSan}   •   {NivelNome}";

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string prop) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
    }
}
