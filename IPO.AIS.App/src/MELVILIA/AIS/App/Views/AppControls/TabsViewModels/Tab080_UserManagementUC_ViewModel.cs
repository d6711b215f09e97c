/*
 * Backs the user management tab. It reads users from the IPO database into IpoUsers and lets the
 * operator create, edit, soft-delete or restore them, and choose the one user who holds the VAIS
 * flag. Every action opens its own IPOContext, saves its change and ends in RefreshIpoUsers, which
 * rebuilds the list, restores the selection by Id and re-reads the licence limit. The limit from
 * LICENCE_ITEMS is compared with UndeletedUsers before creating, editing and restoring a user.
 * Commands are created lazily on first access and cached in private fields.
 */
using MELVILIA.AIS.App.ViewModels;
using MELVILIA.AIS.App.Logic;
using MELVILIA.AIS.App.Views.AppWindows;
using SolteTia.Database;
using SolteTia.Loggers;
using SolteTia.CommonUI;
using LinqKit;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MELVILIA.AIS.App.Views.AppControls.TabsViewModels
{
    /// <summary>
    /// Вкладка 'Управление пользователями' - логика и поля
    /// </summary>
    public sealed class Tab080_UserManagementUC_ViewModel : BaseViewModel, IUpdate
    {
        /// <summary>
        /// Получить\установить предельное кол-во пользователей
        /// </summary>
        public int UsersCountByLicense { get; set; }
        /// <summary>
        /// Получить\установить список пользователей ИПО
        /// </summary>
        public ObservableCollection<IpoUserModel> IpoUsers { get; set; } = new ObservableCollection<IpoUserModel>();

        /// <summary>
        /// Получить\установить признак отображения удаленных пользователей
        /// </summary>
        public bool ShowDeleted
        {
            get => showDeleted;
            set
            {
                // Every assignment reloads the list from the database, whether or not the value
                // changed.
                showDeleted = value;
                OnPropertyChanged(nameof(ShowDeleted));
                RefreshIpoUsers();
            }
        }

        /// <summary>
        /// Получить\установить выбранного пользователя ИПО
        /// </summary>
        public IpoUserModel SelectedIpoUser { get => _selectedIpoUser; set => this.SetPropertyCustom(ref _selectedIpoUser, value); }

        /// <summary>
        /// Получить кол-во нейдаленных пользователей ИПО
        /// </summary>
        public int UndeletedUsers
        { get => IpoUsers == null ? 0 : IpoUsers.Where(x => !x.IsDeleted).ToList().Count; }

        /// <summary>
        /// Получить комманду обновления списка пользователей ИПО
        /// </summary>
        public ICommand RefreshUsersCommand
        {
            get
            {
                // Created on first read and reused afterwards.
                if (_refreshUsersCommand == null)
                    _refreshUsersCommand = new RelayCommand(() => RefreshIpoUsers());

                return _refreshUsersCommand;
            }
        }

        /// <summary>
        /// Получить комманду создания нового пользователя ИПО
        /// </summary>
        public ICommand CreateUserCommand
        {
            get
            {
                if (_createUserCommand == null)
                    _createUserCommand = new RelayCommand(() => CreateUser());

                return _createUserCommand;
            }
        }

        /// <summary>
        /// Получить комманду редактирования пользователя ИПО
        /// </summary>
        public ICommand EditUserCommand
        {
            get
            {
                if (_editUserCommand == null)
                    _editUserCommand = new RelayCommand(() => EditUser(), x => SelectedIpoUser != null);

                return _editUserCommand;
            }
        }

        /// <summary>
        /// Получить комманду удаления/восстановления пользователя ИПО
        /// </summary>
        public ICommand DeleteUserCommand
        {
            get
            {
                if (_deleteUserCommand == null)
                    _deleteUserCommand = new RelayCommand(() => DeleteUser(), x => SelectedIpoUser != null);

                return _deleteUserCommand;
            }
        }

        /// <summary>
        /// Получить комманду присвоения атрибута  "Отправитель от ИПО в ВАИС" пользователю ИПО
        /// </summary>
        public ICommand MarkAsMainSenderCommand
        {
            get
            {
                if (_markAsMainSenderCommand == null)
                    _markAsMainSenderCommand = new RelayCommand(() => MarkAsMainSender(), x => SelectedIpoUser != null && !SelectedIpoUser.IsDeleted);

                return _markAsMainSenderCommand;
            }
        }

        /// <summary>
        /// Initial width of the position column.
        /// </summary>
        private double _depWidth = 200;
        private ICommand _refreshUsersCommand;
        private ICommand _createUserCommand;
        private ICommand _editUserCommand;
        private ICommand _deleteUserCommand;
        private ICommand _markAsMainSenderCommand;
        private bool showDeleted;
        private IpoUserModel _selectedIpoUser;
                
        /// <summary>
        /// Конструктор
        /// </summary>
        public Tab080_UserManagementUC_ViewModel()
        {
        }

        /// <summary>
        /// Инициализация представления
        /// </summary>
        public void InitVM()
        {
            // Does the same work as Update, the IUpdate entry point: reloads the users, then
            // notifies DepWidth so the column picks up its current width.
            Update();
        }

        public void Update()
        {
            RefreshIpoUsers();
            OnPropertyChanged(nameof(DepWidth));
        }

        /// <summary>
        /// Получить\установить ширину столбца с должностью
        /// </summary>
        public double DepWidth
        {
            get => _depWidth;
            set
            {
                if (_depWidth != value)
                    SetPropertyCustom(ref _depWidth, value);
            }
        }

        #region TabVM_Methods

        /// <summary>
        /// Обновление списка пользователей ИПО
        /// </summary>
        private void RefreshIpoUsers()
        {
            // The Id is kept because the list is rebuilt from new model objects. After the reload
            // the user with that Id is selected again, or the selection becomes null if that user
            // is no longer listed, for example after a delete while ShowDeleted is off.
            int? selectedUserId = SelectedIpoUser?.Id;

            IpoUsers.Clear();

            using (var db = new IPOContext())
            {
                // Starts from an always-true predicate and adds the IsDeleted condition only when
                // deleted users are hidden.
                var predicate = PredicateBuilder.New<IPO_USER>(x => true);
                if (!ShowDeleted)
                    predicate = predicate.And(x => x.IsDeleted == false);

                foreach (var u in db.IPO_USERS.Where(predicate).ToList())
                {
                    IpoUserModel um = new IpoUserModel(u);
                    // Oldlogin keeps the login as it was read from the database.
                    um.Oldlogin = u.Login;
                    // Online status is looked up for each user with the same open context.
                    um.IsOnline = UserActivitySpy.IsUserOnline(db, um.Id);
                    IpoUsers.Add(um);
                }
            }

            if (selectedUserId != null)
                SelectedIpoUser = IpoUsers.FirstOrDefault(x => x.Id == selectedUserId);

            OnPropertyChanged(nameof(UndeletedUsers));
            // The licence limit is re-read on every refresh.
            GetUsersCountByLicence();
        }

        /// <summary>
        /// Получить кол-во пользователей по лицензии
        /// </summary>
        private void GetUsersCountByLicence()
        {
            using (var db = new IPOContext())
            {
                // Only the first licence row is read; with no row the limit is 0, so creating a
                // user is always refused.
                UsersCountByLicense = db.LICENCE_ITEMS.FirstOrDefault()?.MaxUsersCount ?? 0;
                OnPropertyChanged(nameof(UsersCountByLicense));
            }
        }

        /// <summary>
        /// Создание нового пользователя ИПО
        /// </summary>
        private void CreateUser()
        {
            // The limit is refreshed right before the check; with a limit of 5 and 5 undeleted
            // users, creation is refused.
            GetUsersCountByLicence();

            if (UsersCountByLicense <= UndeletedUsers)
            {
                DialogFactory.ShowWarning("В соответствии с лицензией достигнуто максимальное количество пользователей." +
                    "\nСоздание нового пользователя невозможно.", "Создание пользователя");
                return;
            }
            
            // A null id opens the dialog for a new user; the list reloads only when the dialog
            // returns true.
            var userDetWindow = new UserDetailsWindow(null);
            userDetWindow.ShowDialog();

            if (userDetWindow.DialogResult == true)
                RefreshIpoUsers();
        }

        /// <summary>
        /// Редактирование выбранного пользователя ИПО
        /// </summary>
        private void EditUser()
        {
            if (SelectedIpoUser.IsDeleted)
            {
                DialogFactory.ShowWarning("Редактирование удалённого пользователя невозможно.", "Предупреждение");
                return;
            }

            // Editing is refused only when undeleted users exceed the limit, for example 6 users
            // with a limit of 5; at exactly 5, editing is allowed.
            if (UsersCountByLicense < UndeletedUsers && !SelectedIpoUser.IsDeleted)
            {
                DialogFactory.ShowWarning("В соответствии с лицензией достигнуто максимальное количество пользователей." +
                   "\nРедактирование пользователя невозможно.", "Редактирование пользователя");
                return;
            }

            var userDetWindow = new UserDetailsWindow(SelectedIpoUser.Id);

            userDetWindow.ShowDialog();

            if (userDetWindow.DialogResult == true)
                RefreshIpoUsers();
        }

        /// <summary>
        /// Удаление/восстановление выбранного пользователя ИПО
        /// </summary>
        private void DeleteUser()
        {
            // Only restoring is limited by the licence: if the selected user is deleted and the
            // limit is already reached, nothing changes.
            if (SelectedIpoUser.IsDeleted && UsersCountByLicense <= UndeletedUsers)
            {
                DialogFactory.ShowWarning("В соответствии с лицензией достигнуто максимальное количество пользователей." +
                    "\nВосстановление невозможно.", "Предупреждение");
                return;
            }

            // The online check blocks both deleting and restoring.
            if (UserActivitySpy.IsUserOnline(SelectedIpoUser.Id))
            {
                DialogFactory.ShowWarning("Удаление невозможно. Пользователь работает в приложении.","Предупреждение");                
                return;
            }

            using (var db = new IPOContext())
            {
                // The user is re-read by Id in a new context, so the change is saved to the
                // database row, not to the list model.
                IPO_USER user = db.IPO_USERS.FirstOrDefault(x => x.Id == SelectedIpoUser.Id);
                var desc = user.FIO + "/" + user.Login;

                // Deleting the VAIS holder clears the flag after the warning; restoring that user
                // later does not set it back.
                if (!user.IsDeleted && user.VAIS)
                {
                    DialogFactory.ShowWarning("При удалении у пользователя будет снята функция обеспечения взаимодействия с веб-сервисом АИС Ведомственный архив." + 
                        "\nДля обеспечения взаимодействия назначьте функцию другому не удаленному пользователю.", "Предупреждение");
                    user.VAIS = false;
                }

                // Deletion is a toggled flag, so the same command deletes a listed user or
                // restores a deleted one.
                user.IsDeleted = !user.IsDeleted;
                db.SaveChanges();

                if (user.IsDeleted)
                    TraceLogger.Instance.Write("Удалён пользователь " + desc);
                else
                    TraceLogger.Instance.Write("Восстановлен пользователь " + desc);
            }

            RefreshIpoUsers();
            OnPropertyChanged(nameof(UndeletedUsers));
        }

        /// <summary>
        /// Присвоение выбранному пользователю ИПО атрибута "Отправитель от ИПО в ВАИС" 
        /// </summary>
        private void MarkAsMainSender()
        {
            // If the selected user already holds the flag, the method only shows a message and
            // changes nothing.
            if (SelectedIpoUser.VAIS == true)
            {
                DialogFactory.ShowInfo("Пользователь " + SelectedIpoUser.Login + " имеет право 'Обеспечение взаимодействия с АИС Ведомственный архив'.", "Информация");
                return;
            }

            bool procOk = false;
            using (var db = new IPOContext())
            {
                // All users, deleted ones included, are loaded so the flag is cleared on everyone
                // except the selected user; a removal is logged only for users who had the flag.
                var users = db.IPO_USERS.ToList();

                foreach (var u in users)
                {
                    if (u.Id == SelectedIpoUser.Id)
                    {
                        u.VAIS = true;
                        TraceLogger.Instance.Write("Добавлен признак взаимодействия с АИС для " + u.FIO + "/" + u.Login);
                    }
                    else
                    {
                        if (u.VAIS)
                            TraceLogger.Instance.Write("Убран признак взаимодействия с АИС для " + u.FIO + "/" + u.Login);
                        u.VAIS = false;
                    }
                }

                procOk = true;
                db.SaveChanges();
            }

            // Reloads the list so the new flag holder is shown.
            if (procOk)
            {
                RefreshIpoUsers();
                OnPropertyChanged(nameof(UndeletedUsers));
            }
        }

        #endregion
    }
}
