using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EdWpfPack
{
    /// <summary>
    /// Базовая модель представления с уведомлением об изменении свойств
    /// </summary>
    public abstract class EdBaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void OnPropertyChanged([CallerMemberName] string callerProperty = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(callerProperty));
        }

        /// <summary>
        /// Присваивает значение и уведомляет об изменении свойства
        /// </summary>
        protected void SetPropertyCustom<T>(ref T field, T value, [CallerMemberName] string callerProperty = "")
        {
            field = value;
            OnPropertyChanged(callerProperty);
        }
    }
}
