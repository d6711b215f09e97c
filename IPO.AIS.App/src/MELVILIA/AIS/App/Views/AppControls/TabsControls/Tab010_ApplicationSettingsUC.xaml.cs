/*
 * Binds the application settings tab to its view model and keeps the two password boxes in step
 * with it in both directions, because PasswordBox.Password cannot be data-bound. Reload and
 * rollback events from the view model rewrite the boxes, and each box edit is pushed back through
 * PasswordChanged. Every write into a box is guarded by a comparison, since setting Password
 * raises PasswordChanged again. The password-change button either runs the database-owner flow or
 * changes the current user's login through a system connection, then stores the new password and
 * saves the settings. The tab also reports whether it may be left.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MELVILIA.AIS.App.Views.AppControls.TabsViewModels;
using MELVILIA.AIS.App.Views.AppWindows;
using SolteTia.Constants;
using SolteTia.Database;
using EdExtensions;
using SolteTia.CommonUI;
using SolteTia.Extensions;

namespace MELVILIA.AIS.App.Views.AppControls.TabsControls
{
    /// <summary>
    /// Interaction logic for Tab010_ApplicationSettingsUC.xaml
    /// </summary>
    public partial class Tab010_ApplicationSettingsUC : UserControl, IModeLeaveController
    {
        private readonly Tab010_ApplicationSettingsUC_ViewModel _instance;

        /// <summary>
        /// Requires DataContext to already hold the view model once InitializeComponent returns,
        /// and throws otherwise. IniModel is read only after InitVM has run.
        /// </summary>
        public Tab010_ApplicationSettingsUC()
        {
            InitializeComponent();

            if (DataContext is Tab010_ApplicationSettingsUC_ViewModel vm)
            {
                _instance = vm;
                _instance.OnRolledBack += _instance_OnRolledBack;
                _instance.OnReloaded += _instance_OnReloaded;
                _instance.InitVM();
                _instance.IniModel.PropertyChanged += IniModel_PropertyChanged;
                ipoPasswordPwdBox.Password = _instance.IPO_Password;
                sedPasswordPwdBox.Password = _instance.SED_Password;
                beltOidTextBox.Text = EdCryptoW.BeltCalculator.BeltOid;
            }
            else
            {
                throw new Exception("DataContext не является Tab010_ApplicationSettingsUC_ViewModel");
            }
        }

        private void _instance_OnReloaded(object sender, EventArgs e)
        {
            // Removing the handler before adding it keeps it attached exactly once to whatever
            // object IniModel now returns.
            _instance.IniModel.PropertyChanged -= IniModel_PropertyChanged;
            _instance.IniModel.PropertyChanged += IniModel_PropertyChanged;
            // The comparison avoids a needless write, which would raise PasswordChanged and send
            // the same value back to the view model.
            if (!_instance.IPO_Password.EqualsIgnoreCase(ipoPasswordPwdBox.Password))
                ipoPasswordPwdBox.Password = _instance.IPO_Password;
            if (!_instance.SED_Password.EqualsIgnoreCase(sedPasswordPwdBox.Password))
                sedPasswordPwdBox.Password = _instance.SED_Password;
        }

        private void _instance_OnRolledBack(object sender, EventArgs e)
        {
            _instance.IniModel.PropertyChanged -= IniModel_PropertyChanged;
            _instance.IniModel.PropertyChanged += IniModel_PropertyChanged;
            if (!_instance.IPO_Password.EqualsIgnoreCase(ipoPasswordPwdBox.Password))
                ipoPasswordPwdBox.Password = _instance.IPO_Password;
            if (!_instance.SED_Password.EqualsIgnoreCase(sedPasswordPwdBox.Password))
                sedPasswordPwdBox.Password = _instance.SED_Password;
        }

        private void IniModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // A model-side change to the IPO password that differs from the box updates the
                // box and sets IPOCanChangePassword to false.
                case nameof(_instance.IPO_Password):
                    if (!_instance.IPO_Password.EqualsIgnoreCase(ipoPasswordPwdBox.Password))
                    {
                        ipoPasswordPwdBox.Password = _instance.IPO_Password;
                        _instance.IPOCanChangePassword = false;
                    }
                    break;
                case nameof(_instance.SED_Password):
                    if (!_instance.SED_Password.EqualsIgnoreCase(sedPasswordPwdBox.Password))
                        sedPasswordPwdBox.Password = _instance.SED_Password;
                    break;
            }
        }

        private void btChangePassword_Click(object sender, RoutedEventArgs e)
        {
            // Server, database and login must all be filled in. The labels of any empty fields
            // come back in missedParameters and are shown in the warning.
            if (new[] { edIPOServerName.Text, edIPODBName.Text, edIPO_Login.Text }.IsNotFilled(new[] { "Сервер", "База", "Логин" }, out var missedParameters))
            {
                DialogFactory.ShowWarning("Введите значения параметров: " + missedParameters + " для соединения с базой данных ИПО.",
                    "Предупреждение");
                return;
            }
            if (DatabaseLogic.CurrentUserIsDbOwner)
            {
                // In the owner flow, an empty result leaves the stored password and settings
                // untouched.
                var strNew = ChangeDBOwnerPassword.Start(edIPOServerName.Text, edIPODBName.Text);
                if (!string.IsNullOrEmpty(strNew))
                {
                    _instance.IPO_Password = strNew;
                    _instance.SaveApplicationSettings();
                }

                return;
            }
            var newPassword = string.Empty;

            var dialog = new ChangePasswordWindow(edIPO_Login.Text);

            if (dialog.ShowDialog() == true)
            {
                newPassword = dialog.Password;
                try
                {
                    // The password is changed through a connection made with the system login. The
                    // active connection string is rebuilt with the new password only after that
                    // call succeeds.
                    using (var adminDb = new IPOContext(DatabaseLogic.BuildConnectionString(edIPOServerName.Text, edIPODBName.Text,
                        IniSettingsHelper.IniSettings.IPO_SystemLogin, DatabaseLogic.SystemPassword)))
                        adminDb.ChangeLoginPassword(edIPODBName.Text, DatabaseLogic.CurrentUser.Id, newPassword);
                    AppVariables.ActualConnStr = "data source=" + edIPOServerName.Text + ";Initial Catalog=" + edIPODBName.Text +
                                                     ";User id=" + DatabaseLogic.CurrentUser.ServerLogin + ";Password=" +
                                                     newPassword;
                }
                catch (Exception exception)
                {
                    // On failure the method returns before the stored password is replaced or the
                    // settings are saved.
                    DialogFactory.ShowError("Пароль пользователя не изменен: " + exception.Message + ".", "Ошибка");
                    return;
                }
                _instance.IPO_Password = newPassword;
                DialogFactory.ShowInfo("Пароль пользователя изменен.", "Информация");
                _instance.SaveApplicationSettings();
            }
        }

        private void cbxUseOfficeINI_Click(object sender, RoutedEventArgs e)
        {
            DialogFactory.ShowInfo(
                "Для вступления изменений в силу нажмите кнопку \"Активировать пользователя\".",
                "Используется Office.INI");
        }
        
        public bool CanSwitchToAnotherMode(out string denyReason)
        {
            denyReason = string.Empty;

            // Leaving is denied only when the view model implements ITabLogic and CanLeaveTab
            // returns false. If errStr is empty in that case, the method still returns true.
            if (_instance is ITabLogic mvGroup && !mvGroup.CanLeaveTab(out string errStr))
                denyReason = errStr;

            return string.IsNullOrEmpty(denyReason);
        }

        private void IpoPasswordPwdBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            _instance.IPO_Password = ipoPasswordPwdBox.Password;
        }

        private void SedPasswordPwdBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            _instance.SED_Password = sedPasswordPwdBox.Password;
        }
    }
}
