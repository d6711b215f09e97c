/*
 * Runs a progress window over the main window for work done by DeleteFilesFromRcVM, showing its
 * Messages list in groups. The view model closes the window through its action delegate. The
 * CanCloseWindow flag, set from outside, blocks closing and also pushes a status text into the
 * view model. The main window is disabled while this one is open and is enabled again only when a
 * close goes through.
 */
using System.Windows;
using System.Windows.Data;
using MELVILIA.AIS.App.Views.AppWindows.DeleteFilesFromRcWindow;
using SolteTia.CommonUI;

namespace MELVILIA.AIS.App.Views.AppWindows
{
    public partial class DeleteFilesFromRc : Window
    {
        private readonly DeleteFilesFromRcVM _instance;
        private bool _canCloseWindow = true;

        public DeleteFilesFromRc()
        {
            InitializeComponent();

            _instance = new DeleteFilesFromRcVM();
            // Lets the view model close the window itself; that close still passes through
            // Window_Closing and so still respects CanCloseWindow.
            _instance.action += Close;
            DataContext = _instance;
            
            Owner = Application.Current.MainWindow;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // The owner stays disabled until Window_Closing enables it again, which makes the
            // window act modal without ShowDialog.
            Owner.IsEnabled = false;

            ProgressList.ItemsSource = _instance.Messages;
            var view = (CollectionView)CollectionViewSource.GetDefaultView(ProgressList.ItemsSource);
            var groupNameOfOperation = new PropertyGroupDescription("NameOfOperation");
            // Groups nest in the order they are added: by NameOfOperation, then NameOfDelo within
            // it, then RCName within that.
            view.GroupDescriptions.Add(groupNameOfOperation);
            var groupNameOfDelo = new PropertyGroupDescription("NameOfDelo") { PropertyName = "NameOfDelo" };
            view.GroupDescriptions.Add(groupNameOfDelo);
            var groupRCName = new PropertyGroupDescription("RCName") { PropertyName = "RCName" };
            view.GroupDescriptions.Add(groupRCName);
        }

        public bool CanCloseWindow
        {
            get => _canCloseWindow;
            set
            {
                _canCloseWindow = value;
                if (CanCloseWindow)
                    _instance.SetProgressMessage?.Invoke("");
                else
                    _instance.SetProgressMessage?.Invoke("Идет подготовка дел. Ожидайте...");
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!CanCloseWindow)
            {
                DialogFactory.ShowWarning("Операции еще не закончены, дождитесь выполнения всех операций.",
                    "Предупреждение");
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
