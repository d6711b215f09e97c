using EdExtensions;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace EdDelo
{
    public partial class GrafClassifSelectorDialog : Window
    {
        // для юзера вызывается без параметров и Get будет, `ошибка не аллокировано`
        // однако подразумевается, что параметры в конструкторе будут всегда, иначе черт знает что будет и у юзера тоже бред какой-то
        private readonly GrafClassifSelectorDialogVM vm = null;
        internal GrafClassifSelectorDialog() { }
        internal GrafClassifSelectorDialog(IGrafClassifRepo repo, ClassifSelectorOptions cso)
        {
            InitializeComponent();
            // The VM comes from the XAML DataContext, so InitializeComponent must run before this
            // cast.
            vm = (GrafClassifSelectorDialogVM)this.DataContext;
            vm._repo = repo;
            // A null options object is replaced with defaults, so the VM always has a _cso.
            vm._cso = cso ?? new ClassifSelectorOptions();
        }
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any failure while loading shows the root error and closes the dialog with
                // DialogResult false.
                await vm.InitAsync(this);
                filterTextBox.Focus();
            }
            catch (Exception ex)
            {
                EdMessageBox.ShowError(ex.GetRootMessage(), "Ошибка");
                this.DialogResult = false;
                this.Close();
            }
        }
        public IClassif[] Get()
        {
            // In single mode only the current selection is returned, and it can be null.
            if (vm._cso.Select == SelectKind.One)
            {
                return new IClassif[] { vm.Selected };
            }
            else
            {
                var list = vm.ItemsMulti.ToList();
                // In multi mode the current selection, if any, is added unless an item with the same
                // display text, ignoring case, is already in the list.
                if (vm.Selected != null && !list.Any(x => x.DisplayValue.EqualsIgnoreCase(vm.Selected.DisplayValue)))
                {
                    list.Add(vm.Selected);
                }
                return list.ToArray();
            }
        }
        private async void lb1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            await vm.GoDownAsync();
        }
        private async void filterTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            await vm.ApplyFilterAsync();
        }
    }
}
