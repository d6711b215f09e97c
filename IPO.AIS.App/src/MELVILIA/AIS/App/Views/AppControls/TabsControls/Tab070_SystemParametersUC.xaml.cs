/*
 * Shows system and licence parameters through a view model that the control creates and
 * initialises itself. Edits are restricted by digit-only filtering and length limits. Leaving the
 * tab is refused while unsaved changes exist.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;
using MELVILIA.AIS.App.Views.AppControls.TabsViewModels;
using MELVILIA.AIS.App.Views.AppWindows;
using SolteTia.TelleNor;
using SolteTia.CommonUI;

namespace MELVILIA.AIS.App.Views.AppControls.TabsControls
{
    /// <summary>
    /// Interaction logic for Tab070_SystemParametersUC.xaml
    /// </summary>
    public partial class Tab070_SystemParametersUC : UserControl, IModeLeaveController
    {
        private readonly Tab070_SystemParametersUC_ViewModel _instance;
        private readonly Regex _numRgx = new Regex("[^0-9]+");

        public Tab070_SystemParametersUC()
        {
            InitializeComponent();
            _instance = new Tab070_SystemParametersUC_ViewModel();
            _instance.InitVM();
            DataContext = _instance;
        }

        public void UndoChanges()
        {
            _instance.RollbackValues();
        }

        private void btSelectOrganization_Click(object sender, RoutedEventArgs e)
        {
            if (!EosDeloConnectionManager.IsConnected) return;
            // A null result ends the method and leaves both fields unchanged. A 250-character name
            // keeps its first 200 characters.
            var orgItem =  ApiQueriesUI.SelectOrganiz();
            if (orgItem == null) return;
            _instance.LIC_OrgName = orgItem.Name.Length > 200 ? orgItem.Name.Substring(0, 200) : orgItem.Name;
            _instance.LIC_UNP = orgItem.Inn;
        }
        private void OnlyDigitBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Non-digits are removed first, then the text is cut to 9 characters.
            ControlHelper.TextBoxRemoveNonDigit((TextBox)sender);
            ControlHelper.TextBoxSetTextLength((TextBox)sender, 9);
        }

        private void edOrganizationName_TextChanged(object sender, TextChangedEventArgs e)
        {
            ControlHelper.TextBoxSetTextLength((TextBox)sender, 200);
        }
        private void edLiceneseUserNum_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Input containing any non-digit, such as "5a", is marked handled and never reaches
            // the box.
            e.Handled = _numRgx.IsMatch(e.Text);
        }

        public bool CanSwitchToAnotherMode(out string denyReason)
        {
            denyReason = string.Empty;

            // The reason from CanLeaveTab is replaced by a fixed message.
            if (_instance is ITabLogic mvGroup && !mvGroup.CanLeaveTab(out string errStr))
                denyReason = "Системные параметры были изменены. Необходимо выполнить сохранение или отмену изменений.";

            return string.IsNullOrEmpty(denyReason);
        }
    }
}
