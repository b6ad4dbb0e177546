/*
 * Exposes one FolhaInfo to data binding. Getters read straight from it, and setters write into it
 * and raise PropertyChanged so the bound row refreshes.
 */
using System.ComponentModel;
using DalreTor.Services;

namespace DalreTor.Views
{
    /// <summary>
    /// Uma linha da lista da tela de montagem, ligada na FolhaInfo do servico.
    /// Nada aqui toca no Revit.
    /// </summary>
    public class FolhaVM : INotifyPropertyChanged
    {
        internal readonly FolhaInfo F;
        public FolhaVM(FolhaInfo f) { F = f; }

        public bool Marcada
        {
            get { return F.Marcada; }
            set { F.Marcada = value; On("Marcada"); }
        }
        public string Numero     { get { return F.Numero; } }
        public string Nome       { get { return F.Nome; } }
        public string Tamanho    { get { return F.Tamanho; } }
        public string Revisao    { get { return F.Revisao; } }
        public string NomeArquivo
        {
            get { return F.NomeArquivo; }
            set
            {
                // The value is passed through Exportador.Limpar before the comparison, so an edit
                // that Limpar reduces to the current name raises nothing. Any real change sets
                // NomeEditado.
                var limpo = Exportador.Limpar(value);
                if (limpo == F.NomeArquivo) return;
                F.NomeArquivo = limpo;
                F.NomeEditado = true;   // nao sobrescreve quando mudar de carimbo
                On("NomeArquivo");
            }
        }
        public string Situacao
        {
            get { return F.Situacao; }
            set { F.Situacao = value; On("Situacao"); }
        }

        /// <summary>
        /// Lets outside code announce a field it changed directly on F, such as "Numero", which has
        /// no setter here.
        /// </summary>
        public void Avisar(string prop) { On(prop); }

        public event PropertyChangedEventHandler PropertyChanged;
        private void On(string n)
        {
            // Copying the handler to a local first avoids a null call if the last subscriber
            // detaches between the check and the call.
            var h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(n));
        }
    }
}
