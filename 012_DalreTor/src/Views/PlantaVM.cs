/*
 * One row of a list of plan views, holding the view, its name, a summary line and a check flag
 * that raises PropertyChanged whenever it is set, even to the same value.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Autodesk.Revit.DB;

namespace DalreTor.Views
{
    public class PlantaVM : INotifyPropertyChanged
    {
        private bool _marcada;

        public ViewPlan Vista { get; }
        public string Nome { get; }
        public string Detalhe { get; }
        public bool Marcada
        {
            get => _marcada;
            set { _marcada = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Marcada))); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The summary joins level, scale, sheet number and the plugin's dimension count with " ·
        /// ", leaving out any piece that is empty or throws and a sheet number of "---". The
        /// initial check state is set without raising the event.
        /// </summary>
        internal PlantaVM(ViewPlan v, int cotasDoPlugin, bool marcada)
        {
            Vista = v;
            Nome = v.Name;
            var partes = new List<string>();
            string nivel = "";
            try { nivel = v.GenLevel?.Name ?? ""; } catch { }
            if (nivel.Length > 0) partes.Add(nivel);
            try { partes.Add("1:" + v.Scale); } catch { }
            string folha = "";
            try { folha = v.get_Parameter(BuiltInParameter.VIEWPORT_SHEET_NUMBER)?.AsString() ?? ""; } catch { }
            if (folha.Length > 0 && folha != "---") partes.Add("folha " + folha);
            if (cotasDoPlugin > 0) partes.Add($"já tem {cotasDoPlugin} cota(s) do plugin");
            Detalhe = string.Join(" · ", partes);
            _marcada = marcada;
        }
    }
}
