/*
 * Dialog for choosing delos to add to a PSO. The constructor takes its view model from the
 * DataContext set in XAML, initializes it with the selection parameters and groups the list by
 * ListViewGroupTitle. The accept button closes the dialog with a true result, and the caller then
 * reads CheckedDelosIds.
 */
namespace SolteTia {
  using EdWpfPack;
  using SolteTia.Enums;
  using System.Linq;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Data;

  public partial class SelectDelosForPsoWindow : Window {

    /// <summary>
    /// Reads only the currently shown list, so checked items hidden by the filter are left out.
    /// </summary>
    public int[] CheckedDelosIds => _instance.DelosToShow.Where(x => x.IsChecked).Select(x => x.Id).ToArray();


    readonly SelectDelosForPsoWindowVM _instance;

    public SelectDelosForPsoWindow(Window ownerWindow, string depDue, int depYear, StoreAttributeKind storeAttribute)
      : base() {
      InitializeComponent();
      this.Owner = ownerWindow;
      if(DataContext is SelectDelosForPsoWindowVM dataContext) {
        _instance = dataContext;
        _instance.Init(depDue, depYear, storeAttribute);
      } else
        throw new MismatchDataContextTypeException<SelectDelosForPsoWindowVM>(DataContext);

      var view = (CollectionView)CollectionViewSource.GetDefaultView(delosListView.ItemsSource);
      PropertyGroupDescription groupDescription = new PropertyGroupDescription("ListViewGroupTitle");
      view.GroupDescriptions.Add(groupDescription);
    }

    private void acceptButton_Click(object sender, RoutedEventArgs e) {
      this.DialogResult = true;
    }
  }
}
