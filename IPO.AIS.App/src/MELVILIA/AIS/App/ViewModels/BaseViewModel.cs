using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MELVILIA.AIS.App.ViewModels
{
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Set property
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="oldValue"></param>
        /// <param name="newValue"></param>
        /// <param name="callerProperty">[CallerMemberName] here no need for use "nameof()" operator</param>
        protected void SetPropertyCustom<T>(ref T oldValue, T newValue, [CallerMemberName] string callerProperty = "")
        {
            // The field is assigned and the event raised even when the value is unchanged.
            oldValue = newValue;
            OnPropertyChanged(callerProperty);
        }

        /// <summary>
        /// Update Property without changing oldValue
        /// </summary>
        /// <param name="callerProperty"></param>
        public void OnPropertyChanged([CallerMemberName] string callerProperty = "")
        {
            // Null when nothing is subscribed; raising then is a no-op.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(callerProperty));
        }
    }
}
