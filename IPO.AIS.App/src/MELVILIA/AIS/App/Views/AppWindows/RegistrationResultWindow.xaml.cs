/*
 * Shows whether registration with the integration service has been done and lists the registration
 * packets that were sent. The window only requires its XAML DataContext to be the view model, and
 * it starts that model. The view model reads the registration record and then the packets from
 * IPOContext, and exposes them through bindable properties and three commands: packet details,
 * reload and export. Each database read opens and disposes its own context.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SolteTia.Database;
using SolteTia.WebService.IntegraService;
using MELVILIA.AIS.App.ViewModels;
using System.Data.Entity;
using System.Runtime.CompilerServices;

namespace MELVILIA.AIS.App.Views.AppWindows
{
    /// <summary>
    /// Логика взаимодействия для RegistrationResultWindow.xaml
    /// </summary>
    public partial class RegistrationResultWindow : Window
    {
        public RegistrationResultWindow()
        {
            InitializeComponent();
            // The DataContext is expected to come from the XAML, so it exists after
            // InitializeComponent; any other type stops construction.
            if(this.DataContext is RegistrationResultWindow_ViewModel vm)
                vm.InitVM();
            else
                throw new Exception("DataContext is null");
        }
    }

    public sealed class RegistrationResultWindow_ViewModel : BaseViewModel
    {
        #region UI_Properties
        /// <summary>
        /// Enabled only while a packet is selected.
        /// </summary>
        public ICommand ShowPacketInfoCommand { get; }
        public ICommand RefreshPacketsCommand { get; }
        public ICommand UnloadPacketsCommand { get; }

        private bool _isRegistered;
        public bool IsRegistered
        {
            get => _isRegistered;
            set => SetPropertyCustom(ref _isRegistered, value);
        }
        /// <summary>
        /// The initial values match the not-registered state, so the window reads correctly before
        /// RefreshInfo runs.
        /// </summary>
        private string _regStatus = "Не выполнена";
        public string RegStatus
        {
            get => _regStatus;
            set => SetPropertyCustom(ref _regStatus, value);
        }
        private SolidColorBrush _foreg = Brushes.Red;
        public SolidColorBrush Foreg
        {
            get => _foreg;
            set => SetPropertyCustom(ref _foreg, value);
        }
        private string _regDate;
        public string RegDate
        {
            get => _regDate;
            set => SetPropertyCustom(ref _regDate, value);
        }
        private string _sedIdInIPO;
        public string SedIdInIPO
        {
            get => _sedIdInIPO;
            set => SetPropertyCustom(ref _sedIdInIPO, value);
        }
        private string _sedIdInAIS;
        public string SedIdInAIS
        {
            get => _sedIdInAIS;
            set => SetPropertyCustom(ref _sedIdInAIS, value);
        }
        private string _fundNumber;
        public string FundNumber
        {
            get => _fundNumber;
            set => SetPropertyCustom(ref _fundNumber, value);
        }
        /// <summary>
        /// Filled in place by RefreshPackages, so bindings to this one collection instance see each
        /// reload.
        /// </summary>
        public ObservableCollection<RegPacketVM> RegPackets { get; set; }

        private RegPacketVM _SelectedPackage;
        public RegPacketVM SelectedPackage
        {
            get => _SelectedPackage;
            set => SetPropertyCustom(ref _SelectedPackage, value);
        }
        #endregion
        public RegistrationResultWindow_ViewModel()
        {
            RegPackets = new ObservableCollection<RegPacketVM>();
            // RelayCommand's second argument is the can-execute test.
            ShowPacketInfoCommand = new RelayCommand((() => ShowPacketInfo()), (x => SelectedPackage != null));
            RefreshPacketsCommand = new RelayCommand((() => RefreshPackages()));
            UnloadPacketsCommand = new RelayCommand((() => UnloadPackets()));
        }

        public void InitVM()
        {
            RefreshInfo();
        }

        private void RefreshInfo()
        {
            using (IPOContext context = new IPOContext())
            {
                // Only the first registration record is taken, projected to the four displayed
                // values.
                var regInfo = context.SEDINAIS_ITEMS.Select(e => new { e.RegResponseTs, e.SedIdFromIpo, e.SedIdFromAis, e.FundNumber}).FirstOrDefault();

                // No record means not registered; RegDate and the id fields are left as they were.
                if (regInfo == null)
                {
                    IsRegistered = false;
                    RegStatus = "Не выполнена";
                    Foreg = Brushes.Red;
                }
                else
                {
                    IsRegistered = true;
                    RegStatus = "Выполнена";
                    Foreg = Brushes.Green;
                    // A missing response timestamp is shown as three dashes.
                    RegDate = regInfo.RegResponseTs?.ToString() ?? "---";
                    SedIdInIPO = regInfo.SedIdFromIpo;
                    SedIdInAIS = regInfo.SedIdFromAis;
                    FundNumber = regInfo.FundNumber;
                }
            }

            // The packet list is reloaded every time the registration info is.
            RefreshPackages();
        }

        private void ShowPacketInfo()
        {
            if(SelectedPackage!=null)
                PacketLogic.ViewPacketInfo(SelectedPackage.Id);
        }

        private void RefreshPackages()
        {
            using (IPOContext context = new IPOContext())
            {
                // Cleared before the query so that a reload replaces the list rather than
                // appending to it.
                RegPackets.Clear();
                // The string Include loads each response package and its info items in the same
                // query, and the mapping below reads both.
                var initPackages = context.WEB_SENT_PACKAGES
                   .Include("ReceivedPackage.InfoItems")
                    .Where(x => x.PackType == PackageType.ПакетРегистрации).ToArray();

                foreach (var package in initPackages)
                {
                    // The response time and error code stay null when no response package was
                    // received; the error code is taken from the first info item only.
                    RegPackets.Add(new RegPacketVM
                    {
                        Id = package.Id,
                        RequestSentTs = package.DateOfTransmission,
                        ResponseReceivedTs = package.ReceivedPackage?.DateOfTransmission,
                        PackageType = package.PackType,
                        SentResult = package.SentResult,
                        ErrorCode = package.ReceivedPackage?.InfoItems?.FirstOrDefault()?.ErrorCode,
                        DenyReason = package.RequestDenyReason,
                        PackageId = package.PacketId
                    });
                }

                // Raised after filling, because RegPackets has a plain setter that sends no
                // notification of its own.
                OnPropertyChanged(nameof(RegPackets));
            }
        }

        private void UnloadPackets()
        {
            // Passes the current selection, which may be null, since this command has no
            // can-execute test.
            PacketExporter.ExportPackets(this.SelectedPackage);
        }
    }
}
