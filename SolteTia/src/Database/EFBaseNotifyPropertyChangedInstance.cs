/*
 * Gives derived types property change notification: SetPropertyCustom stores a new value into a
 * backing field, then raises PropertyChanged naming the calling property.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SolteTia.Database
{
    public abstract class EFBaseNotifyPropertyChangedInstance : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void SetPropertyCustom<T>(ref T oldValue, T newValue, [CallerMemberName] string callerProperty = "")
        {
            // Stored first so that handlers reading the property see the new value.
            oldValue = newValue;

            OnPropertyChanged(callerProperty);
        }

        public void OnPropertyChanged([CallerMemberName] string callerProperty = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(callerProperty));
        }

    }
}
