/*
 * Holds the data for the registration result window: whether registration was done, its date,
 * identifiers and fund number, and the list of sent review packages. InitVM reads the first
 * SEDINAIS_ITEMS row to set the status fields, then reloads the package list from
 * WEB_SENT_PACKAGES. Each query opens its own short-lived database context. Commands let the view
 * refresh the packages, show details of the selected one, or export it.
 */
using EdWpfPack;
using SolteTia.Constants;
using SolteTia.Database;
using SolteTia.Enums;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;

namespace SolteTia
{
    /// <summary>
    /// ViewModel окна результата регистрации.
    /// </summary>
    /// <seealso cref="EdWpfPack.EdBaseViewModel" />
    public sealed class RegistrationResultWindow_ViewModel : EdBaseViewModel
    {
        private bool _isRegistered;
        /// <summary>
        /// Defaults match the not-registered state, so the view shows it before InitVM runs.
        /// </summary>
        private string _regStatus = "Не выполнена";
        private SolidColorBrush _foreg = Brushes.Red;
        private string _regDate;
        private string _sedIdInIPO;
        private string _sedIdInAIS;
        private string _fundNumber;
        private RegPacketVM _SelectedPackage;


        #region Properties
        /// <summary>
        /// Регистрация выполнена.
        /// </summary>
        public bool IsRegistered
        {
            get { return _isRegistered; }
            set { this.SetPropertyCustom(ref _isRegistered, value); }
        }

        /// <summary>
        /// Статус регистрации.
        /// </summary>
        public string RegStatus
        {
            get { return _regStatus; }
            set { this.SetPropertyCustom(ref _regStatus, value); }
        }

        /// <summary>
        /// Цвет статуса регистрации.
        /// </summary>
        public SolidColorBrush Foreg
        {
            get { return _foreg; }
            set { this.SetPropertyCustom(ref _foreg, value); }
        }

        /// <summary>
        /// Дата регистрации.
        /// </summary>
        public string RegDate
        {
            get { return _regDate; }
            set { this.SetPropertyCustom(ref _regDate, value); }
        }

        /// <summary>
        /// Идентификатор ПСО в ПОИ.
        /// </summary>
        public string SedIdInIPO
        {
            get { return _sedIdInIPO; }
            set { this.SetPropertyCustom(ref _sedIdInIPO, value); }
        }

        /// <summary>
        /// Идентификатор ПСО в АИС.
        /// </summary>
        public string SedIdInAIS
        {
            get => _sedIdInAIS;
            set { this.SetPropertyCustom(ref _sedIdInAIS, value); }
        }

        /// <summary>
        /// Номер Архивного Фонда
        /// </summary>
        public string FundNumber
        {
            get => _fundNumber;
            set { this.SetPropertyCustom(ref _fundNumber, value); }
        }

        /// <summary>
        /// Коллекция с результатами отправки пакетов по протоколу WEB.
        /// </summary>
        public ObservableCollection<RegPacketVM> RegPackets { get; set; }

        /// <summary>
        /// Выбранный пакет с результатами отправки по PESH.
        /// </summary>
        public RegPacketVM SelectedPackage
        {
            get { return _SelectedPackage; }
            set { this.SetPropertyCustom(ref _SelectedPackage, value); }
        }
        #endregion


        /// <summary>
        /// Сохраненная команда просмотра результата выбранного пакета с результатами отправки по PESH.
        /// </summary>
        public ICommand ShowPacketInfoCommand { get; }

        /// <summary>
        /// Сохраненная команда обновления результатов регистрации.
        /// </summary>
        public ICommand RefreshPacketsCommand { get; }

        /// <summary>
        /// Сохраненная команда выгрузки выбранных пакетов
        /// </summary>
        public ICommand UnloadPacketsCommand { get; }


        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="RegistrationResultWindow_ViewModel"/>.
        /// </summary>
        public RegistrationResultWindow_ViewModel()
        {
            RegPackets = new ObservableCollection<RegPacketVM>();

            // Can run only while a package is selected.
            ShowPacketInfoCommand = new EdRelayCommand(p => ShowPacketInfo(), p => SelectedPackage != null);
            // Reloads only the package list; the registration status is read only in RefreshInfo.
            RefreshPacketsCommand = new EdRelayCommand(p => RefreshPackages());
            UnloadPacketsCommand = new EdRelayCommand(p => UnloadPackets());
        }


        /// <summary>
        /// Инициализация VM.
        /// </summary>
        public void InitVM()
        {
            RefreshInfo();
        }

        private void RefreshInfo()
        {
            using (IPOContextA db = new IPOContextA())
            {
                // Projects only the needed columns. The first row returned is used, and any row at
                // all counts as registered.
                var info = db.SEDINAIS_ITEMS.Select(e => new
                {
                    e.RegResponseTs,
                    e.SedIdFromIpo,
                    e.SedIdFromAis,
                    e.FundNumber
                }).FirstOrDefault();

                if (info != null)
                {
                    IsRegistered = true;
                    RegStatus = "Выполнена";
                    Foreg = Brushes.Green;
                    // A missing response timestamp is shown as "---".
                    RegDate = info.RegResponseTs?.ToString() ?? "---";
                    SedIdInIPO = info.SedIdFromIpo;
                    SedIdInAIS = info.SedIdFromAis;
                    FundNumber = info.FundNumber;
                }
                else
                {
                    // The other fields are not cleared here, so on a repeat call they keep earlier
                    // values.
                    IsRegistered = false;
                    RegStatus = "Не выполнена";
                    Foreg = Brushes.Red;
                }
            }

            RefreshPackages();
        }

        private void ShowPacketInfo()
        {
            if (SelectedPackage != null) PacketLogic.ViewPacketInfo(SelectedPackage.Id);
        }

        private void RefreshPackages()
        {
            using (IPOContextA db = new IPOContextA())
            {
                // Cleared and refilled in place, so bindings keep the same collection instance.
                RegPackets.Clear();

                // Include loads the response package and its info items now, so the null checks
                // below work after the context is disposed.
                WEB_SENT_PACKAGE[] webPacks = db.WEB_SENT_PACKAGES.Include("ReceivedPackage.InfoItems")
                    .Where(x => x.PackType == DocPackType.DocPackReview)
                    .ToArray();
                foreach (var webPack in webPacks)
                    RegPackets.Add(new RegPacketVM
                    {
                        Id = webPack.Id,
                        RequestSentTs = webPack.DateOfTransmission,
                        ResponseReceivedTs = webPack.ReceivedPackage?.DateOfTransmission,
                        PackageType = webPack.PackType,
                        SentResult = webPack.SentResult,
                        ErrorCode = webPack.ReceivedPackage?.InfoItems?.FirstOrDefault()?.ErrorCode,
                        DenyReason = webPack.RequestDenyReason,
                        PackageId = webPack.PacketId
                    });
                // Raised on top of the collection's own change notices.
                OnPropertyChanged(nameof(RegPackets));
            }
        }

        private void UnloadPackets()
        {
            // Passes the current selection as is; the command has no CanExecute guard, so it can
            // be null.
            PacketExporter.ExportPackets(SelectedPackage);
        }
    }
}
