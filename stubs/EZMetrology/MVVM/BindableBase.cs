// Stand-in for the EZMetrology framework's BindableBase (outside library, not available):
// SetValue stores the value and raises PropertyChanged only when it differs from the old one.
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace EZMetrology.MVVM
{
    [DataContract]
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetValue<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        // Some callers pass an extra flag whose effect their code never shows; the value is set
        // and the change raised exactly as without it.
        protected bool SetValue<T>(ref T field, T value, bool flag, [CallerMemberName] string propertyName = null)
        {
            return SetValue(ref field, value, propertyName);
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void OnPropertyChanged(string propertyName, bool flag)
        {
            OnPropertyChanged(propertyName);
        }
    }
}
