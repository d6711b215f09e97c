/*
 * Lets the user tick cases for a PSO. The view model from the XAML DataContext is loaded with the
 * department, year and store attribute, and the list is grouped by each item's ListViewGroupTitle.
 * After accept, the caller reads the ticked ids.
 */
using System.Linq;
using System.Windows;
using System.Windows.Data;
using SolteTia.Enums;

namespace MELVILIA.AIS.App.Views.AppWindows
{
    /// <summary>
    /// Логика взаимодействия для SelectDelosForPsoWindow.xaml
    /// </summary>
    public partial class SelectDelosForPsoWindow
    {
        private readonly SelectDelosForPsoWindowViewModel _instance;
        public SelectDelosForPsoWindow(Window ownerWindow, string depDue, int depYear, StoreAttributeKind storeAttribute)
        {
            InitializeComponent();
            Owner = ownerWindow;
            if (DataContext is SelectDelosForPsoWindowViewModel vm)
            {
                _instance = vm;
                _instance.Init(depDue, depYear, storeAttribute);
            }
            else
                throw new MismatchDataContextTypeException<SelectDelosForPsoWindowViewModel>(DataContext);

            // Grouping is added to the default view of the list's items source, which is the view
            // the ListView displays.
            var view = (CollectionView)CollectionViewSource.GetDefaultView(delosListView.ItemsSource);
            var groupDescription = new PropertyGroupDescription("ListViewGroupTitle");
            view.GroupDescriptions.Add(groupDescription);
        }

        /// <summary>
        /// Recomputed from the view model's items on every read.
        /// </summary>
        public int[] CheckedDelosIds => _instance.DelosToShow.Where(x => x.IsChecked).Select(x => x.Id).ToArray();

        private void acceptButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog.
            DialogResult = true;
        }
    }
}
