using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WelvoNix.ViewModels
{
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // With no subscribers the event is null, and nothing is raised.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // Retorna true só quando o valor mudou (os chamadores encadeiam ações nisso).
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // An equal value raises no PropertyChanged and returns false. Callers chain actions on
            // a true result, so they do not run when nothing changed.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
