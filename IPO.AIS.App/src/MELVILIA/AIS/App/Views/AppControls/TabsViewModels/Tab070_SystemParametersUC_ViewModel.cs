/*
 * Backs a settings tab that edits two single-row tables, the license data and the AIS web-service
 * and package parameters. InitVM wires the four commands, loads the signature kinds into
 * checkboxes and fills every property from the database; RollbackValues reloads the same way.
 * SaveParameters runs the license and AIS checks before writing the first row of each table.
 * CanLeaveTab compares the current values with the stored rows, or with the constructor defaults
 * when no license row exists, and blocks leaving while edits are unsaved or no signature kind is
 * checked. InitVM must run before the commands are bound, since they stay null until then.
 */
using System;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Windows.Input;
using EdExtensions;
using MELVILIA.AIS.App.Views.AppWindows;
using SolteTia.Constants;
using SolteTia.Database;
using SolteTia.TelleNor;
using SolteTia.CommonUI;
using SolteTia.Extensions;
using System.Xml;

namespace MELVILIA.AIS.App.Views.AppControls.TabsViewModels
{
    /// <summary>
    /// Модель представления для страницы параметров системы.
    /// </summary>
    public sealed class Tab070_SystemParametersUC_ViewModel : ViewModels.BaseViewModel, ITabLogic
    {
        #region Variables&Properties

        /// <summary>
        /// Начальная дата окончания лицензии при отсутствии данных в БД.
        /// </summary>
        private DateTime _defActEndDate;

        /// <summary>
        /// Начальное количество пользователей при отсутствии данных в БД.
        /// </summary>
        private int _defActUsersCnt;

        /// <summary>
        /// Index of the inner tab shown on screen; every validation failure sets it to 0 so the
        /// fields being complained about become visible.
        /// </summary>
        private int _mainTabSelectedIndex = 0;

        /// <summary>
        /// Наименование организации, зарегистрированной в лицензии.
        /// </summary>
        private string _licOrgName;

        /// <summary>
        /// УНП организации, зарегистрированной в лицензии.
        /// </summary>
        private string _licUnp;

        /// <summary>
        /// УНПФ организации, зарегистрированной в лицензии.
        /// </summary>
        private string _licUnpf;

        /// <summary>
        /// Лицензионный ключ организации, зарегистрированной в лицензии.
        /// </summary>
        private string _licKeyValue;

        /// <summary>
        /// Дата окончания лицензии для организации, зарегистрированной в лицензии.
        /// </summary>
        private DateTime _licEndDate = DateTime.Today;

        /// <summary>
        /// Количество пользователей для организации, зарегистрированной в лицензии.
        /// </summary>
        private int _licMaxUsersCount = 1;

        /// <summary>
        /// URL web-сервиса АИС.
        /// </summary>
        private string _aisUrlWebService;

        /// <summary>
        /// Размер пакета на отправку.
        /// </summary>
        private int _aisPackageSize = AppVariables.DefaultDocPacketSize;

        /// <summary>
        /// Нужно ли проверять максимально допустимый размер отправки для пакета.
        /// </summary>
        private bool _aisNeedWarnAboutLimit;

        /// <summary>
        /// Плановое количество файлов к отправке в пакете.
        /// </summary>
        private int _aisPlanFileCount = 1000;

        /// <summary>
        /// Плановый размер всех файлов в пакете.
        /// </summary>
        private int _aisPlanFileSize = 2;

        /// <summary>
        /// Текущее количество файлов на отправку.
        /// </summary>
        private int _aisSentFileCount = 0;

        /// <summary>
        /// Текущий размер всех файлов в пакете.
        /// </summary>
        private decimal _aisSentFileSize = 2.0m;

        #endregion Variables&Properties

        #region Command

        /// <summary>
        /// Assigned only in InitVM, so this and the other commands are null until InitVM has run.
        /// </summary>
        public ICommand ActivateLicenseCommand { get; set; }

        public ICommand CheckAisUrlCommand { get; set; }

        public ICommand SaveParametersCommand { get; set; }

        public ICommand RollbackValuesCommand { get; set; }

        #endregion Command

        #region Constructors

        /// <summary>
        /// Инициализация экземпляра класса <see cref="Tab070_SystemParametersUC_ViewModel"/>.
        /// </summary>
        public Tab070_SystemParametersUC_ViewModel()
        {
            // Created here rather than in InitVM so CheckedSignsKinds can always enumerate it; it
            // stays empty until InitVM fills it.
            this.SignKindsToSentList = new ObservableCollection<CheckBoxItem>();

            // Captured once at construction, so when no license row exists, FillVmFromDb and
            // CanLeaveTab both use this same date and not a later Today.
            this._defActEndDate = DateTime.Today;
            this._defActUsersCnt = 1;
        }

        #endregion Constructors

        #region Public methods

        // UI

        /// <summary>
        /// Вкладка на экране, которую нужно показать пользователю.
        /// </summary>
        public int MainTabSelectedIndex
        {
            get { return this._mainTabSelectedIndex; }
            set { this.SetPropertyCustom(ref this._mainTabSelectedIndex, value, nameof(this.MainTabSelectedIndex)); }
        }

        /// <summary>
        /// Наименование организации, зарегистрированной в лицензии.
        /// </summary>
        public string LIC_OrgName
        {
            get { return this._licOrgName; }
            set { this.SetPropertyCustom(ref this._licOrgName, value, nameof(this.LIC_OrgName)); }
        }

        /// <summary>
        /// УНП организации, зарегистрированной в лицензии.
        /// </summary>
        public string LIC_UNP
        {
            get { return this._licUnp; }
            set { this.SetPropertyCustom(ref this._licUnp, value, nameof(this.LIC_UNP)); }
        }

        /// <summary>
        /// УНПФ организации, зарегистрированной в лицензии.
        /// </summary>
        public string LIC_UNPF
        {
            get { return this._licUnpf; }
            set { this.SetPropertyCustom(ref this._licUnpf, value, nameof(this.LIC_UNPF)); }
        }

        /// <summary>
        /// Лицензионный ключ организации, зарегистрированной в лицензии.
        /// </summary>
        public string LIC_KeyValue
        {
            get { return this._licKeyValue; }
            set { this.SetPropertyCustom(ref this._licKeyValue, value, nameof(this.LIC_KeyValue)); }
        }

        /// <summary>
        /// Дата окончания лицензии для организации, зарегистрированной в лицензии.
        /// </summary>
        public DateTime LIC_EndDate
        {
            get { return this._licEndDate; }
            set
            {
                // Written by hand rather than through SetPropertyCustom because
                // LIC_LicenseDaysRemain is computed from this value and has no field of its own,
                // so a second notification must be raised for it.
                this._licEndDate = value;
                this.OnPropertyChanged(nameof(this.LIC_EndDate));
                this.OnPropertyChanged(nameof(this.LIC_LicenseDaysRemain));
            }
        }

        /// <summary>
        /// Количество дней, оставшихся до конца срока действия лицензии для организации, зарегистрированной в лицензии.
        /// </summary>
        public int LIC_LicenseDaysRemain
        {
            // Days truncates toward zero and Now carries the time of day. With an end date of
            // tomorrow and Now at 15:00 today, the span is 9 hours, giving 0. With an end date of
            // today, the span is -15 hours, which also gives 0. Earlier dates give negative
            // counts.
            get { return (this.LIC_EndDate - DateTime.Now).Days; }
        }

        /// <summary>
        /// Количество пользователей для организации, зарегистрированной в лицензии.
        /// </summary>
        public int LIC_MaxUsersCount
        {
            get { return this._licMaxUsersCount; }
            set { this.SetPropertyCustom(ref this._licMaxUsersCount, value, nameof(this.LIC_MaxUsersCount)); }
        }

        /// <summary>
        /// URL web-сервиса АИС.
        /// </summary>
        public string AIS_URL_WebService
        {
            get { return this._aisUrlWebService; }
            set { this.SetPropertyCustom(ref this._aisUrlWebService, value, nameof(this.AIS_URL_WebService)); }
        }

        /// <summary>
        /// Размер пакета на отправку.
        /// </summary>
        public int AIS_Package_Size
        {
            get { return this._aisPackageSize; }
            set { this.SetPropertyCustom(ref this._aisPackageSize, value, nameof(this.AIS_Package_Size)); }
        }

        /// <summary>
        /// Нужно ли проверять максимально допустимый размер отправки для пакета.
        /// </summary>
        public bool AIS_NeedWarnAboutLimit
        {
            get { return this._aisNeedWarnAboutLimit; }
            set { this.SetPropertyCustom(ref this._aisNeedWarnAboutLimit, value, nameof(this.AIS_NeedWarnAboutLimit)); }
        }

        /// <summary>
        /// Плановое количество файлов к отправке в пакете.
        /// </summary>
        public int AIS_Plan_FileCount
        {
            get { return this._aisPlanFileCount; }
            set { this.SetPropertyCustom(ref this._aisPlanFileCount, value, nameof(this.AIS_Plan_FileCount)); }
        }

        /// <summary>
        /// Плановый размер всех файлов в пакете.
        /// </summary>
        public int AIS_Plan_FileSize
        {
            get { return this._aisPlanFileSize; }
            set { this.SetPropertyCustom(ref this._aisPlanFileSize, value, nameof(this.AIS_Plan_FileSize)); }
        }

        /// <summary>
        /// Текущее количество файлов на отправку.
        /// </summary>
        public int AIS_Sent_FileCount
        {
            get { return this._aisSentFileCount; }
            set { this.SetPropertyCustom(ref this._aisSentFileCount, value, nameof(this.AIS_Sent_FileCount)); }
        }

        /// <summary>
        /// Текущий размер всех файлов в пакете.
        /// </summary>
        public decimal AIS_Sent_FileSize
        {
            get { return this._aisSentFileSize; }
            set { this.SetPropertyCustom(ref this._aisSentFileSize, value, nameof(this.AIS_Sent_FileSize)); }
        }

        /// <summary>
        /// Виды подписей, которые могут быть направлены в ЭО.
        /// </summary>
        public ObservableCollection<CheckBoxItem> SignKindsToSentList { get; set; }

        /// <summary>
        /// Отмеченные элементы списка видов подписей, которые могут быть направлены в ЭО.
        /// </summary>
        public string CheckedSignsKinds
        {
            // Joins the checked texts with ";" in list order and yields an empty string when
            // nothing is checked. SaveParameters builds the stored value the same way, which lets
            // CanLeaveTab compare the two strings directly.
            get { return string.Join(";", this.SignKindsToSentList.Where(x => x.IsChecked).Select(x => x.Text)); }
        }

        #endregion Public methods

        #region ViewModel Init/Fill/Implementation/Actions

        /// <summary>
        /// Синхронизировать состояние вкладки с состоянием заполнения связанной модели и установить обработчики событий.
        /// </summary>
        public void InitVM()
        {
            // The commands discard the bool results of ActivateLicense and SaveParameters; only
            // the dialogs and status text reach the user.
            this.ActivateLicenseCommand = new RelayCommand(() => this.ActivateLicense());
            this.CheckAisUrlCommand = new RelayCommand(() => this.CheckAisUrl());
            this.SaveParametersCommand = new RelayCommand(() => this.SaveParameters());
            this.RollbackValuesCommand = new RelayCommand(() => this.RollbackValues());
            // список видов подписей для отметки
            string[] signKinds = Task.Run(() => SqlQueriesCustom.GetSignKindsAsync()).GetAwaiter().GetResult();
            // The kinds were fetched by blocking on the async query through Task.Run, so InitVM
            // does not return until the query finishes. Each kind becomes an unchecked item, and
            // the list is never cleared, so InitVM is meant to run once per instance.
            foreach (string sign in signKinds)
            {
                SignKindsToSentList.Add(new CheckBoxItem(sign));
            }

            // Must come after the list is filled, because loading marks saved kinds by finding
            // them among these items.
            this.FillVmFromDb();
        }

        // заполнение данных из модели (БД) в контрол
        private void FillVmFromDb()
        {
            // A fresh context per call, so values always come from the database rather than from
            // entities cached by an earlier call.
            using (IPOContext ipoContext = new IPOContext())
            {
                // Only the first row is read, and no ordering is given; the code treats the table
                // as holding a single row.
                LICENSE_ITEM licenseItem = ipoContext.LICENCE_ITEMS.FirstOrDefault();
                if (licenseItem != null)
                {
                    this.LIC_OrgName = licenseItem.OrgName;
                    this.LIC_UNP = licenseItem.UNP;
                    this.LIC_UNPF = licenseItem.UNPF;
                    this.LIC_KeyValue = licenseItem.KeyValue;
                    this.LIC_EndDate = licenseItem.EndDate;
                    this.LIC_MaxUsersCount = licenseItem.MaxUsersCount;
                }
                else
                {
                    // These empty strings and defaults are exactly what the no-row branch of
                    // CanLeaveTab compares against, so a freshly loaded tab counts as unchanged.
                    this.LIC_OrgName = string.Empty;
                    this.LIC_UNP = string.Empty;
                    this.LIC_UNPF = string.Empty;
                    this.LIC_KeyValue = string.Empty;
                    this.LIC_EndDate = this._defActEndDate;
                    this.LIC_MaxUsersCount = this._defActUsersCnt;
                }

                AIS_ITEM aisItem = ipoContext.AIS_ITEMS.FirstOrDefault();
                if (aisItem != null)
                {
                    // Any exception here is swallowed. Properties assigned before the failure keep
                    // their new values, and the remaining ones keep whatever they held before.
                    try
                    {
                        this.AIS_URL_WebService = aisItem.URL_WebService;
                        this.AIS_Package_Size = aisItem.Package_Size;
                        this.AIS_NeedWarnAboutLimit = aisItem.IsLimit;
                        this.AIS_Plan_FileCount = aisItem.Plan_FileCount;
                        this.AIS_Sent_FileCount = aisItem.IPO_FileCount;
                        this.AIS_Plan_FileSize = aisItem.Plan_FileSize;
                        // Divides the stored size by 1024 three times. For example, 3,221,225,472
                        // gives 3 and 1,610,612,736 gives 1.5. The zero test only changes the
                        // decimal scale of the result, since the division would also give zero.
                        decimal convertedMBbackToGB = aisItem.IPO_FileSize == 0 ? 0.00m : aisItem.IPO_FileSize / 1024.0m / 1024.0m / 1024.0m;
                        // Keeps three decimals and cuts toward zero: 1.23456 becomes 1234.56, then
                        // 1234, then 1.234.
                        this.AIS_Sent_FileSize = Math.Truncate(1000 * convertedMBbackToGB) / 1000;
                        // поиск видов подписей
                        if (!string.IsNullOrEmpty(aisItem.SignsKindsToSendInEoPackage))
                        {
                            // Kinds are matched by exact, case-sensitive string equality. Saved
                            // kinds that are no longer in the list are ignored, and items are only
                            // ever set to checked here, never cleared.
                            string[] savedKinds = aisItem.SignsKindsToSendInEoPackageArray;
                            foreach (CheckBoxItem signKind in this.SignKindsToSentList)
                            {
                                if (savedKinds.Contains(signKind.Text))
                                {
                                    signKind.IsChecked = true;
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // These defaults mirror the field initializers. The two Sent values are left
                    // as they were.
                    this.AIS_URL_WebService = string.Empty;
                    this.AIS_Package_Size = AppVariables.DefaultDocPacketSize;
                    this.AIS_NeedWarnAboutLimit = false;
                    this.AIS_Plan_FileCount = 1000;
                    this.AIS_Plan_FileSize = 2;
                }

                // If nothing ended up checked, two kinds named in AppVariables are checked,
                // ignoring case. This gives a fresh database a non-empty selection, which
                // SaveParameters and CanLeaveTab both require.
                if (string.IsNullOrEmpty(this.CheckedSignsKinds))
                {
                    SignKindsToSentList.Where(x => x.Text.Equals(AppVariables.SK_НеОпределен, StringComparison.OrdinalIgnoreCase) || x.Text.Equals(AppVariables.SK_Утверждающая, StringComparison.OrdinalIgnoreCase)).ToList().ForEach(x => x.IsChecked = true);
                }
            }
        }

        // проверить срок действия лицензии и УНП
        private bool IsValidLicense()
        {
            string notFilledFields;
            // The label array is parallel to the value array, and notFilledFields receives the
            // labels inserted into the warning. The checks below run in order and stop at the
            // first failure.
            if (new[] { this.LIC_UNP, this.LIC_KeyValue, this.LIC_EndDate.ToString(), this.LIC_MaxUsersCount.ToString() }.IsNotFilled(new[] { "УНП", "лицензионный ключ", "дата окончания", "количество пользователей" }, out notFilledFields))
            {
                // Each failed check switches to the first tab, shows a warning and returns false
                // without running the later checks.
                this.MainTabSelectedIndex = 0;
                DialogFactory.ShowWarning("Недостаточно данных для активации лицензии. Введите данные в поля: " + notFilledFields + ".", "Предупреждение");
                return false;
            }

            // The allowed range is inclusive at both ends: an end date equal to today passes, and
            // one day past today plus five years fails.
            if (this.LIC_EndDate < DateTime.Today || this.LIC_EndDate > DateTime.Today.AddYears(5))
            {
                this.MainTabSelectedIndex = 0;
                DialogFactory.ShowWarning("Дата окончания лицензии должна попадать в интервал: текущая дата + 5 лет.", "Предупреждение");
                return false;
            }

            // Length is the only test here: "12345678" has eight characters and fails, and any
            // nine-character string passes.
            if (this.LIC_UNP == null || this.LIC_UNP.Length != 9)
            {
                this.MainTabSelectedIndex = 0;
                DialogFactory.ShowWarning("УНП организации должен содержать 9 цифр.", "Предупреждение");
                return false;
            }

            // The same nine-character length test as UNP, applied independently to UNPF.
            if (this.LIC_UNPF == null || this.LIC_UNPF.Length != 9)
            {
                this.MainTabSelectedIndex = 0;
                DialogFactory.ShowWarning("УНПФ организации должен содержать 9 цифр.", "Предупреждение");
                return false;
            }

            // The key is trimmed so stray spaces around a pasted key do not affect the check. The
            // organization name and UNPF are not passed to it.
            if (!SolteTia.LG.LicenseGenerator.CheckLicense(this.LIC_UNP, this.LIC_EndDate, this.LIC_MaxUsersCount.ToString(), this.LIC_KeyValue.Trim()))
            {
                this.MainTabSelectedIndex = 0;
                DialogFactory.ShowWarning("Лицензия недействительна.\r\nНа вкладке 'Общие' проверьте значения: УНП, лицензионный ключ, дата окончания, количество пользователей.", "Предупреждение");
                return false;
            }

            return true;
        }

        // валидация параметров АИС ЭО
        private bool IsAisValuesProperlyEntered()
        {
            // Only the planned size is range-checked, from 2 to 50 inclusive; package size and
            // file count are saved as entered.
            if (this.AIS_Plan_FileSize < 2 || this.AIS_Plan_FileSize > 50)
            {
                this.MainTabSelectedIndex = 0;
                DialogFactory.ShowWarning("Размер хранимых файлов должен быть от 2 до 50 Гб.", "Предупреждение");
                return false;
            }

            return true;
        }

        // действие по активации лицензии
        private bool ActivateLicense()
        {
            // Clears the status line first so a message from an earlier action does not remain
            // beside the result of this one.
            AppMainWindow.Instance?.ClearStatusText();

            bool isValidLicense = this.IsValidLicense();

            if (isValidLicense)
            {
                DialogFactory.ShowInfo("Лицензия действительна.", "Активация лицензии");
            }

            return isValidLicense;
        }

        // проверка url для connection string web-сервиса
        private void CheckAisUrl()
        {
            try
            {
                // A string argument is treated as a URI, so the reader fetches that address.
                // DtdProcessing.Ignore skips a DOCTYPE declaration rather than processing it. An
                // empty or unreachable URL throws and is reported by the catch.
                XmlTextReader xmlReader = new XmlTextReader(this.AIS_URL_WebService);
                xmlReader.DtdProcessing = DtdProcessing.Ignore;

                // Reading a single node is enough to show that the address answered with parseable
                // content; the loop breaks after the first read, and the console line is
                // diagnostic only.
                while (xmlReader.Read())
                {
                    Console.WriteLine(xmlReader.Name);
                    break;
                }

                DialogFactory.ShowInfo("Проверка выполнена успешно.", "Информация");
            }
            catch (Exception exc)
            {
                string msg = exc.Message;
                string rMsg = exc.GetRootMessage();
                // When the outer and root messages match, ignoring case, the message is shown
                // once; otherwise both are shown, separated by a line break.
                if (msg.EqualsIgnoreCase(rMsg))
                {
                    DialogFactory.ShowError(exc.Message, "Ошибка");
                }
                else
                {
                    DialogFactory.ShowError(msg + "\r\n" + rMsg, "Ошибка");
                }
            }
        }

        // действие по сохранению данных в СУБД для таблиц LICENSE_ITEM, AIS_ITEM
        private bool SaveParameters()
        {
            // The && short-circuits, so the AIS range warning can appear only once the license
            // checks have all passed.
            if (this.IsValidLicense() && this.IsAisValuesProperlyEntered())
            {
                using (IPOContext ipoContext = new IPOContext())
                {
                    // для сведения оставляем изначальное значение web-сервиса
                    string initUrl = ipoContext.AIS_ITEMS.FirstOrDefault()?.URL_WebService;

                    // When more than one license row exists, all of them are marked for removal.
                    if (ipoContext.LICENCE_ITEMS.Count() > 1)
                    {
                        ipoContext.LICENCE_ITEMS.RemoveRange(ipoContext.LICENCE_ITEMS);
                    }

                    LICENSE_ITEM licenseItem = ipoContext.LICENCE_ITEMS.FirstOrDefault();
                    // An empty table gets a new row, which is filled below and inserted by
                    // SaveChanges.
                    if (licenseItem == null)
                    {
                        licenseItem = new LICENSE_ITEM();
                        ipoContext.LICENCE_ITEMS.Add(licenseItem);
                    }

                    licenseItem.OrgName = this.LIC_OrgName;
                    licenseItem.UNP = this.LIC_UNP;
                    licenseItem.UNPF = this.LIC_UNPF;
                    licenseItem.KeyValue = this.LIC_KeyValue;
                    licenseItem.EndDate = this.LIC_EndDate;
                    licenseItem.MaxUsersCount = this.LIC_MaxUsersCount;

                    // The same handling of multiple rows as for the license table.
                    if (ipoContext.AIS_ITEMS.Count() > 1)
                    {
                        ipoContext.AIS_ITEMS.RemoveRange(ipoContext.AIS_ITEMS);
                    }

                    AIS_ITEM aisItem = ipoContext.AIS_ITEMS.FirstOrDefault();
                    if (aisItem == null)
                    {
                        aisItem = new AIS_ITEM();
                        ipoContext.AIS_ITEMS.Add(aisItem);
                    }

                    aisItem.URL_WebService = this.AIS_URL_WebService;
                    aisItem.Package_Size = this.AIS_Package_Size;
                    aisItem.IsLimit = this.AIS_NeedWarnAboutLimit;
                    aisItem.Plan_FileCount = this.AIS_Plan_FileCount;
                    aisItem.Plan_FileSize = this.AIS_Plan_FileSize;
                    // The current user is written on every save, not only when the row is created.
                    aisItem.CREATE_WHO = AppVariables.CurrentUserId;

                    // This check runs after both entities have been modified but before
                    // SaveChanges. Returning here disposes the context, so none of the edits are
                    // written and the status line is not updated.
                    if (string.IsNullOrEmpty(this.CheckedSignsKinds))
                    {
                        DialogFactory.ShowInfo("Необходимо выбрать виды подписей.", "Информация");
                        return false;
                    }

                    // Built exactly like CheckedSignsKinds, so right after a save CanLeaveTab
                    // finds the stored string equal to the current one.
                    aisItem.SignsKindsToSendInEoPackage = string.Join(";", this.SignKindsToSentList.Where(x => x.IsChecked).Select(x => x.Text));

                    // Both tables are written in one SaveChanges call. The fund number is then
                    // refreshed from the first SEDINAIS_ITEMS row and becomes null if that table
                    // is empty.
                    ipoContext.SaveChanges();
                    DatabaseLogic.FundNumberFromAis = ipoContext.SEDINAIS_ITEMS.FirstOrDefault()?.FundNumber;
                    // если изменился url - перезапуск!
                    if (!string.Equals(initUrl, this.AIS_URL_WebService))
                    {
                        // Only informs the user; nothing here restarts the module or reconnects
                        // with the new URL.
                        DialogFactory.ShowInfo("URL изменился, перезапустите модуль.", "Информация");
                    }
                }

                AppMainWindow.Instance?.SetStatusText("Системные параметры сохранены.");
                return true;
            }
            else
            {
                // Reached when either validation failed; the warning dialog from that check has
                // already been shown.
                AppMainWindow.Instance?.SetStatusText("Системные параметры не сохранены. Введены неверные данные.");
                return false;
            }
        }

        // выполнить возвращение значений к последнему состоянию в БД
        public void RollbackValues()
        {
            // Reloads every property from the stored rows, discarding unsaved edits.
            this.FillVmFromDb();
            AppMainWindow.Instance?.SetStatusText("Системные параметры отменены.");
        }

        /// <summary>
        /// Проверка возможности выхода со вкладки.
        /// </summary>
        /// <returns>
        /// True - вкладку возможно покинуть, False - вкладку покинуть невозможно.
        /// В <paramref name="reason"/> возвращается описание причины, в случае, если невозможно покинуть вкладку.
        /// </returns>
        public bool CanLeaveTab(out string reason)
        {
            // Stays null when the method returns true; each false return sets it to the message to
            // show.
            reason = null;
            using (IPOContext ipoContext = new IPOContext())
            {
                // начальные to-db значения
                LICENSE_ITEM licenseItem = ipoContext.LICENCE_ITEMS.FirstOrDefault();
                if (licenseItem != null)
                {
                    // Compared field by field with the stored row; strings are compared by value,
                    // so null and "" count as different.
                    if (this.LIC_OrgName != licenseItem.OrgName
                        || this.LIC_UNP != licenseItem.UNP
                        || this.LIC_UNPF != licenseItem.UNPF
                        || this.LIC_KeyValue != licenseItem.KeyValue
                        || this.LIC_EndDate != licenseItem.EndDate
                        || this.LIC_MaxUsersCount != licenseItem.MaxUsersCount)
                    {
                        reason = "Параметры были изменены. Необходимо выполнить сохранение или отмену изменений.";
                        return false;
                    }
                }
                else
                {
                    // With no license row, any value that differs from what FillVmFromDb sets in
                    // that case counts as an edit.
                    if (!string.IsNullOrEmpty(this.LIC_OrgName)
                        || !string.IsNullOrEmpty(this.LIC_UNP)
                        || !string.IsNullOrEmpty(this.LIC_UNPF)
                        || !string.IsNullOrEmpty(this.LIC_KeyValue)
                        || this.LIC_EndDate != this._defActEndDate
                        || this.LIC_MaxUsersCount != this._defActUsersCnt)
                    {
                        reason = "Параметры были изменены. Необходимо выполнить сохранение или отмену изменений.";
                        return false;
                    }
                }

                // When no AIS row exists, the AIS fields are not compared, so edits to them do not
                // block leaving.
                AIS_ITEM aisItem = ipoContext.AIS_ITEMS.FirstOrDefault();
                if (aisItem != null)
                {
                    // The signature kinds are compared as one joined string, so a stored value
                    // with a different order, or a null versus an empty string, counts as a
                    // change.
                    if (this.AIS_URL_WebService != aisItem.URL_WebService
                        || this.AIS_Package_Size != aisItem.Package_Size
                        || this.AIS_NeedWarnAboutLimit != aisItem.IsLimit
                        || this.AIS_Plan_FileCount != aisItem.Plan_FileCount
                        || this.AIS_Plan_FileSize != aisItem.Plan_FileSize
                        || this.CheckedSignsKinds != aisItem.SignsKindsToSendInEoPackage)
                    {
                        reason = "Параметры были изменены. Необходимо выполнить сохранение или отмену изменений.";
                        return false;
                    }
                }

                // Even with nothing changed, leaving is blocked until at least one signature kind
                // is checked.
                if (this.SignKindsToSentList.Count(x => x.IsChecked) == 0)
                {
                    reason = "Необходимо выбрать виды подписей.";
                    return false;
                }
            }

            // Reached only when every comparison matched and at least one kind is checked.
            return true;
        }

        #endregion ViewModel Init/Fill/Implementation/Actions
    }
}
