/*
 * Backs the password-change form. Each setter for NewPassword and NewPasswordConfirm stores the
 * value and then recomputes IsPasswordsValidated, so the flag always reflects the latest pair of
 * entries.
 */
using MELVILIA.AIS.App.ViewModels;

namespace MELVILIA.AIS.App.Views.AppWindows
{
    public sealed class ChangePasswordWindow_ViewModel : BaseViewModel
    {
        public string TargetLogin
        {
            get => _targetLogin;
            set => SetPropertyCustom(ref _targetLogin, value);
        }

        public string NewPassword
        {
            get => _newPassword;
            set
            {
                SetPropertyCustom(ref _newPassword, value);
                CheckPasswords();
            }
        }

        public string NewPasswordConfirm
        {
            get => _newPasswordConfirm;
            set
            {
                SetPropertyCustom(ref _newPasswordConfirm, value);
                CheckPasswords();
            }
        }

        public bool IsPasswordsValidated
        {
            get => _isPasswordsValidated;
            set => SetPropertyCustom(ref _isPasswordsValidated, value);
        }

        private string _targetLogin;
        private string _newPassword;
        private string _newPasswordConfirm;
        private bool _isPasswordsValidated;

        /// <summary>
        /// True only when both passwords are non-empty and match exactly under ordinal comparison.
        /// For example, "Abc" against "abc" gives false, and two empty fields give false.
        /// </summary>
        private void CheckPasswords()
        {
            IsPasswordsValidated = !string.IsNullOrEmpty(NewPassword) &&
                                   !string.IsNullOrEmpty(NewPasswordConfirm) &&
                                   NewPassword.Equals(NewPasswordConfirm, System.StringComparison.Ordinal);
        }
    }
}
