using System.ComponentModel;
using DalreTor.Services;

namespace DalreTor.Views
{
    /// <summary>
    /// Uma linha da lista de vistas da aba Montar pranchas, ligada na VistaInfo do servico.
    /// Nada aqui toca no Revit.
    /// </summary>
    public class VistaVM : INotifyPropertyChanged
    {
        internal readonly VistaInfo V;
        private bool _marcada;
        private int _ordem;
        public VistaVM(VistaInfo v) { V = v; }

        public bool Marcada
        {
            get { return _marcada; }
            set { if (_marcada == value) return; _marcada = value; On("Marcada"); }
        }
        /// <summary>Posicao na ordem de marcacao (1, 2, ...); 0 = nao marcada.</summary>
        public int Ordem
        {
            get { return _ordem; }
            set { _ordem = value; On("Ordem"); On("OrdemTexto"); }
        }
        public string OrdemTexto { get { return _ordem > 0 ? _ordem.ToString() : ""; } }
        public string Nome       { get { return V.Nome; } }
        public string Tipo       { get { return V.Tipo; } }
        public string Escala     { get { return V.Escala; } }
        /// <summary>Tamanho no papel depois de medida (mm), ou o erro da medicao.</summary>
        public string Tamanho
        {
            get
            {
                if (V.Erro.Length > 0) return V.Erro;
                return V.Medida ? V.LarguraMm.ToString("0") + "×" + V.AlturaMm.ToString("0") + " mm" : "";
            }
        }

        /// <summary>Atualiza a tela depois que a medicao mudou campos de V.</summary>
        public void Avisar() { On("Tamanho"); }

        public event PropertyChangedEventHandler PropertyChanged;
        private void On(string n)
        {
            var h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(n));
        }
    }
}
