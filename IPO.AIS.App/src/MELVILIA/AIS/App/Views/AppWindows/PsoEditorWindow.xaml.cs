/*
 * Code-behind for the dialog that creates or edits a PSO record. Each constructor takes the view
 * model that the XAML supplies as DataContext and initialises it with a department code, name,
 * year and the record being edited, if there is one. The accept handler asks the view model for
 * reasons that block saving: if there are none it saves and logs, otherwise it shows the reasons
 * in a warning. The edit panel is shown only when an existing record is passed.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using SolteTia.TelleNor;
using MELVILIA.AIS.App.ViewModels;
using SolteTia.Loggers;
using SolteTia.CommonUI;


namespace MELVILIA.AIS.App.Views.AppWindows
{
    /// <summary>
    /// Логика взаимодействия для PsoEditorWindow.xaml
    /// </summary>
    public partial class PsoEditorWindow
    {
        private readonly PsoEditorWindow_ViewModel _instance;

        public PsoEditorWindow(System.Windows.Window ownerWindow, DepartmentModel dep, int selectedDepYear, PsoViewModel pso = null)
        {
            InitializeComponent();
            Owner = ownerWindow;
            Title = "Создание приёмо-сдаточной описи";
            if (DataContext is PsoEditorWindow_ViewModel context)
            {
                _instance = context;
                _instance.InitVM(dep.DUE, dep.CLASSIF_NAME, selectedDepYear, pso);
            }
            EditPanel.Visibility = pso == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// The record is read for its department name and year, so callers must pass an existing
        /// one.
        /// </summary>
        public PsoEditorWindow(System.Windows.Window ownerWindow, string depDue, PsoViewModel pso)
        {
            InitializeComponent();
            Owner = ownerWindow;
            Title = "Редактирование приёмо-сдаточной описи";
            if (DataContext is PsoEditorWindow_ViewModel context)
            {
                _instance = context;
                _instance.InitVM(depDue, pso.DepName, pso.Year, pso);
            }
            EditPanel.Visibility = pso == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }


        private void AcceptButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // An empty array means no duplicate was found, or that the view model is in edit mode,
            // where no check is made.
            var messages = _instance.CanSave();
            if (!messages.Any())
            {
                // Сохранение 
                _instance.SaveData();
                TraceLogger.Instance.Write(DatabaseLogic.CurrentUser.FIO + ": " + Title + ": " + _instance.NumberIndex);
                // Setting DialogResult closes a window shown with ShowDialog and reports success
                // to the caller.
                DialogResult = true;
            }
            else
                DialogFactory.ShowWarning(string.Join(";\r\n", messages) + ".", "Предупреждение");
        }

        private void TitleLabel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }
    }
}
