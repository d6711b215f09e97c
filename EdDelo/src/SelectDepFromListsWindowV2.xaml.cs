/*
 * A modal window for picking departments, whose state lives in the view model taken from its XAML
 * DataContext. The provider constructor wires that view model, and Loaded runs its Init. OK and
 * Cancel set DialogResult. Closing with OK is cancelled while the target list is empty, and
 * GetSelectedDeps returns that list as an array.
 */
using EdExtensions;
using EdStorage;
using EdWpfPack;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;

namespace EdDelo {
	/// <summary>
	/// Логика взаимодействия для SelectDepFromListsWindowV2.xaml
	/// </summary>
	public partial class SelectDepFromListsWindowV2 : Window {

		private readonly SelectDepFromListsWindowV2_ViewModel _vm;

		/// <summary>
		/// !!! Вызывать до инициализации провайдера
		/// </summary>
		internal SelectDepFromListsWindowV2() {
		}

		/// <summary>
		/// !!! Вызывать после инициализации провайдера
		/// </summary>
		internal SelectDepFromListsWindowV2(IDeloProvider idp) {
			InitializeComponent();
			// The XAML must supply a view model of this type as DataContext, or the cast fails.
			_vm = (SelectDepFromListsWindowV2_ViewModel)this.DataContext;
			_vm.SetProvider(idp, this);
		}

		private async void Window_Loaded(object sender, RoutedEventArgs e) {
			await _vm.Init();
		}

		public Department_CL[] GetSelectedDeps() {
			return _vm.TargetList.ToArray();
		}

		private void acceptButton_Click(object sender, RoutedEventArgs e) {
			this.DialogResult = true;
		}

		private void cancelButton_Click(object sender, RoutedEventArgs e) {
			this.DialogResult = false;
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
			// Only an OK close is checked; cancelling always closes.
			if (this.DialogResult == true && _vm.TargetList.FirstOrDefault() == null) {
				EdMessageBox.ShowStop("Ничего не выбрано", "Стоп");
				e.Cancel = true;
			}
		}

	}
}
