/*
 * Progress window for InnInv creation that lists the view model's Messages grouped first by
 * NameOfDelo and then by NameOfOperation. On construction it makes the application's main window
 * its owner and disables that window. The view model's action event closes this window. Closing is
 * refused with a warning while CanCloseWindow is false; otherwise the owner is re-enabled and
 * activated.
 */
using MELVILIA.AIS.App.ViewModels;
using SolteTia.CommonUI;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace MELVILIA.AIS.App.Views.AppWindows
{
    /// <summary>
    /// Interaction logic for InnInvCreationProgressWindow.xaml
    /// </summary>
    public partial class InnInvCreationProgressWindow : Window
    {
        private InnInvCreationProgressWindowVM _instance;
        /// <summary>
        /// Public field that defaults to true, so closing is allowed until another caller sets it
        /// to false.
        /// </summary>
        public bool CanCloseWindow = true;
        public InnInvCreationProgressWindow()
        {
            InitializeComponent();
            _instance = new InnInvCreationProgressWindowVM();
            _instance.action += () =>
            {
               Close();
            };
            DataContext = _instance;
            Owner = Application.Current.MainWindow;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // The owner stays disabled until Window_Closing re-enables it, keeping the user out of
            // the main window meanwhile.
            Owner.IsEnabled = false;
            
            ProgressList.ItemsSource = _instance.Messages;
            // The grouping is applied to the default view of Messages, so any control bound to
            // that same default view shows the same groups.
            CollectionView cv = (CollectionView)CollectionViewSource.GetDefaultView(ProgressList.ItemsSource);
            PropertyGroupDescription pgd = new PropertyGroupDescription("NameOfDelo");
            cv.GroupDescriptions.Add(pgd);
            // Group descriptions nest in the order they are added, so each NameOfDelo group is
            // split by NameOfOperation.
            pgd = new PropertyGroupDescription("NameOfOperation");  
            pgd.PropertyName = "NameOfOperation";
            cv.GroupDescriptions.Add(pgd);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!CanCloseWindow)
            {
                DialogFactory.ShowWarning("Операция формирования еще не закончена, дождитесь выполнения операции.", "Предупреждение");
                e.Cancel = true;
            } 
            else
            { 
                Owner.IsEnabled = true;
                Owner.Activate();
            }
        }
    }
}
