using EdWpfPack;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace EdDelo
{
	/// <summary>
	/// Модель окна выбора должностных лиц: исходный список (подразделения верхнего уровня) и выбранные
	/// </summary>
	public sealed class SelectDepFromListsWindowV2_ViewModel : EdBaseViewModel
	{
		private IDeloProvider _provider;
		private Window _owner;

		public ObservableCollection<Department_CL> SourceList { get; } = new ObservableCollection<Department_CL>();

		public ObservableCollection<Department_CL> TargetList { get; } = new ObservableCollection<Department_CL>();

		public void SetProvider(IDeloProvider provider, Window owner)
		{
			_provider = provider;
			_owner = owner;
		}

		public async Task Init()
		{
			SourceList.Clear();
			foreach (var dep in (await _provider.GetDepartmentChildsAsync(0)).OrderBy(x => x.Ves))
				SourceList.Add(dep);
		}
	}
}
