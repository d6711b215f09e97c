/*
 * View model of the selection window that holds the chosen officials in TargetList, an observable
 * collection whose changes notify bound WPF lists.
 */
using EdWpfPack;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;

namespace EdDelo
{
    /// <summary>
    /// Модель окна выбора должностных лиц: выбранные
    /// </summary>
    public sealed class SelectDepFromListsWindowV2_ViewModel : EdBaseViewModel
    {
        /// <summary>
        /// The property is get-only, so the collection created with the instance is never replaced
        /// and bindings stay attached to it.
        /// </summary>
        public ObservableCollection<Department_CL> TargetList { get; } = new ObservableCollection<Department_CL>();

        public void SetProvider(IDeloProvider provider, Window owner)
        {
        }

        public Task Init() => Task.FromResult(0);
    }
}
