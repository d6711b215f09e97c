/*
 * Code-behind for the case-preparation progress window: it creates its view model, lets the
 * model's close action close the window and disables the main window while it is open. It also
 * groups the bound message list by operation, then case, then RC name. The owner sets
 * CanCloseWindow to show or clear a waiting message, and the Closing handler refuses to close
 * while it is false.
 */
using MELVILIA.AIS.App.Models;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.TextFormatting;

namespace MELVILIA.AIS.App.Views.AppWindows.PreparingCasesProgressWindow
{
    /// <summary>
    /// Логика взаимодействия для PreparingCasesProgress.xaml
    /// </summary>
    public partial class PreparingCasesProgress : Window
    {
        private PreparingCasesProgressVM _instance;

        public PreparingCasesProgress()
        {
            InitializeComponent();
            _instance = new PreparingCasesProgressVM();
            _instance.action += this.Close;
            DataContext = _instance;
            this.Owner = Application.Current.MainWindow;

            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Re-enabled only in Window_Closing when a close goes ahead, so the main window stays
            // disabled until then.
            this.Owner.IsEnabled = false;
            ProgressList.ItemsSource = _instance.Messages;
            CollectionView view = (CollectionView)CollectionViewSource.GetDefaultView(ProgressList.ItemsSource);
            PropertyGroupDescription description = new PropertyGroupDescription("NameOfOperation");
            // Group descriptions nest in the order added: operation is the outer level and RC name
            // the innermost.
            view.GroupDescriptions.Add(description);

            description = new PropertyGroupDescription("NameOfDelo");
            description.PropertyName = "NameOfDelo";
            view.GroupDescriptions.Add(description);
            description = new PropertyGroupDescription("RCName");
            description.PropertyName = "RCName";
            view.GroupDescriptions.Add(description);
        }



        bool _canCloseWindow = true;
        public bool CanCloseWindow
        {
            get => _canCloseWindow;
            set
            {
                _canCloseWindow = value;
                if (CanCloseWindow) _instance.SetProgressMessage?.Invoke("");
                else _instance.SetProgressMessage?.Invoke("Идет подготовка дел. Ожидайте...");
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {


            // A cancelled close leaves both this window and the disabled owner as they are.
            if (!CanCloseWindow)
            {
                SolteTia.CommonUI.DialogFactory.ShowWarning("Операции еще не закончены, дождитесь выполнения всех операций.", "Предупреждение");
                e.Cancel = true;
            }
            else
            {
                this.Owner.IsEnabled = true;
                this.Owner.Activate();
            }
        }
    }
}
