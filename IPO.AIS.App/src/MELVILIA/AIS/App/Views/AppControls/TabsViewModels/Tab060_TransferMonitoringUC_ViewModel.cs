/*
 * Backs a tab that lists monitoring packets for the last N days and filters them in the view.
 * Loading runs through RefreshPacketsList: GetAisMonPackets is called on a worker thread, its
 * result replaces the contents of Packets, and the default collection view PacketsCV is then
 * re-filtered by FiltSet. Filtering combines the selected packet type, the selected send result
 * and a '+'-separated search text, and each of those setters re-applies it at once. InitVM must
 * run first: it fills the two choice lists while _init suppresses loading, then sets LastDays to
 * 10, which performs the first load.
 */
using EdExtensions;
using MELVILIA.AIS.App.ViewModels;
using MELVILIA.AIS.App.Views.AppWindows;
using SolteTia.WebService;
using SolteTia.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace MELVILIA.AIS.App.Views.AppControls.TabsViewModels
{
    /// <summary>
    /// Вкладка 'Монитор передачи ППО' - логика и поля
    /// </summary>
    public sealed partial class Tab060_TransferMonitoringUC_ViewModel : BaseViewModel
    {
        /// <summary>
        /// Set only while InitVM runs, so that property setters called there do not start a load.
        /// </summary>
        private bool _init = false;
        /// <summary>
        /// Splits FilterForPackets into alternative search terms; for example "2023+abc" keeps
        /// packets where either term is found.
        /// </summary>
        private const char delimiter = '+';

        public Tab060_TransferMonitoringUC_ViewModel()
        {
            // AllowRefresh is false while a load is running, so the command stays disabled until
            // the load finishes.
            RefreshPacketsCommand = new RelayCommand(() => RefreshPacketsList(), x => AllowRefresh);
            ViewPacketCommand = new RelayCommand(() => ViewPacket(), x => SelectedPacket != null);

            Packets = new ObservableCollection<AisMonPacket>();
            // Filtering is done on this view, so Packets itself holds every loaded packet.
            PacketsCV = CollectionViewSource.GetDefaultView(Packets);
        }

        public ICommand RefreshPacketsCommand { get; }
        public ICommand ViewPacketCommand { get; }

        /// <summary>
        /// Both events are raised with a null sender: one just before Packets is cleared, one after
        /// the new packets and the filter are in place.
        /// </summary>
        public event EventHandler OnBeforePacketsReloadind;
        public event EventHandler OnCompletePacketsReloading;

        private int _lastdays = 1;
        private bool _allowRefresh = true;

        public string GroupTitle
        {
            // Counts all loaded packets in Packets, not only those that pass the filter.
            get => $"ПАКЕТЫ [{Packets?.Cast<object>().Count() ?? 0}]";
        }

        /// <summary>
        /// Sentinel first entry of PacketsTypes; while it is selected, FiltSet ignores the packet
        /// type.
        /// </summary>
        private const string CONST_AllPacketsTypes = "Все типы пакетов";
        
        private string _selectedPackageType;
        public string SelectedPackageType
        {
            get => _selectedPackageType;
            set
            {
                this.SetPropertyCustom(ref _selectedPackageType, value);
                ApplyFilters();
            }
        }

        private const string CONST_AllSentResultsTypes = "Все результаты передачи";

        private string _selectedSentResult;
        public string SelectedSentResult
        {
            get => _selectedSentResult;
            set
            {
                this.SetPropertyCustom(ref _selectedSentResult, value);
                ApplyFilters();
            }
        }

        public int LastDays
        {
            get => _lastdays;
            set
            {
                // Values of zero or less are stored as 1, so 0 or -5 become 1; every assignment,
                // even of the same value, reloads the list.
                if (value > 0)
                    SetPropertyCustom(ref _lastdays, value);
                else
                    SetPropertyCustom(ref _lastdays, 1);

                RefreshPacketsList();
            }
        }

        public bool AllowRefresh { get => _allowRefresh; set => SetPropertyCustom(ref _allowRefresh, value); }

        private string _filterForPackets;
        public string FilterForPackets
        {
            get => _filterForPackets;
            set
            {
                this.SetPropertyCustom(ref _filterForPackets, value);
                ApplyFilters();
            }

        }

        private AisMonPacket _selectedPacket;

        public AisMonPacket SelectedPacket
        {
            get => _selectedPacket;
            set => this.SetPropertyCustom(ref _selectedPacket, value);
        }

        public List<string> PacketsTypes { get; set; }
        public List<string> SentResultsTypes { get; set; }

        public ObservableCollection<AisMonPacket> Packets { get; set; }

        public ICollectionView PacketsCV { get; set; }

        public void InitVM(Action<bool> doSort)
        {
            _init = true;

            PacketsTypes = new List<string>() { CONST_AllPacketsTypes };
            // Type descriptions containing "ошибк" in any letter case are left out of the choices.
            PacketsTypes.AddRange(PackageTypeHelper.Descriptions.Where(x => !x.ContainsIgnoreCase("ошибк")));
            SelectedPackageType = PacketsTypes.FirstOrDefault();
            
            SentResultsTypes = new List<string>() { CONST_AllSentResultsTypes };
            SentResultsTypes.AddRange(SentPackageResultKindConverter.Descriptions);
            SelectedSentResult = SentResultsTypes.FirstOrDefault();

            // The lists are plain auto-properties, so bindings only see them after these explicit
            // notifications.
            OnPropertyChanged(nameof(PacketsTypes));
            OnPropertyChanged(nameof(SelectedPackageType));
            OnPropertyChanged(nameof(SentResultsTypes));
            OnPropertyChanged(nameof(SelectedSentResult));

            _init = false;

            // Runs after _init is cleared, so this assignment performs the first load.
            LastDays = 10;
        }

        /// <summary>
        /// Loading errors are caught here and shown in a message box; if the fetch fails, Clear is
        /// never reached and the previous packets stay listed.
        /// </summary>
        private async void RefreshPacketsList()
        {
            if (_init) return;

            try
            {
                AllowRefresh = false;
                
                // The fetch runs on a worker thread; the code after the await updates the bound
                // collection on the calling context.
                var packetsFromDb = await Task.Run(() => GetAisMonPackets());

                OnBeforePacketsReloadind?.Invoke(null, EventArgs.Empty);

                // Contents are replaced in place, so the same collection object stays bound.
                Packets.Clear();
                foreach (var p in packetsFromDb)
                    Packets.Add(p);
                
                OnPropertyChanged(nameof(GroupTitle));
                OnPropertyChanged(nameof(Packets));

                RefreshPsosCollection();

                // AllowRefresh is also restored in the finally block if an exception is thrown.
                AllowRefresh = true;
                
                OnCompletePacketsReloading?.Invoke(null, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                AllowRefresh = true;
            }
        }


        private void ViewPacket()
        {
            if (SelectedPacket != null)
               PacketLogic.ViewPacketInfo(SelectedPacket.Id);
        }

        private void RefreshPsosCollection()
        {
            // Reacquires the default view for Packets and re-attaches the filter, then moves the
            // current item to the first visible packet.
            PacketsCV = CollectionViewSource.GetDefaultView(Packets);
            PacketsCV.Filter = FiltSet;
            PacketsCV.Refresh();
            PacketsCV.MoveCurrentToFirst();

            OnPropertyChanged(nameof(PacketsCV));
        }

        private void ApplyFilters()
        {
            PacketsCV.Filter = FiltSet;
            PacketsCV.Refresh();
            PacketsCV.MoveCurrentToFirst();

            OnPropertyChanged(nameof(Packets));
        }

        private bool FiltSet(object target)
        {
            bool res = false;
            
            // Items that are not AisMonPacket never pass.
            AisMonPacket p = target as AisMonPacket;
            if (p != null)
            {
                // All three checks must hold; for example, with all types selected, result "X" and
                // an empty search text, only packets whose SentResultStr equals "X" remain.
                bool typeOk = SelectedPackageType == CONST_AllPacketsTypes || p.RequestType == SelectedPackageType;
                bool sentResultOk = SelectedSentResult == CONST_AllSentResultsTypes || p.SentResultStr == SelectedSentResult;
                bool filterOk = PacketsContainsFilter(p);

                res = typeOk && sentResultOk && filterOk;
            }

            return res;
        }

        public bool PacketsContainsFilter(AisMonPacket p)
        { 
            // A null or empty search text lets every packet through.
            if (!String.IsNullOrEmpty(this.FilterForPackets))
            {
                string[] searchW = this.FilterForPackets.Split(delimiter);

                // Empty pieces are skipped, so "abc+" acts as "abc", while a search text of only
                // "+" leaves no terms and hides every packet.
                foreach (string s in searchW.Where(x => x.Length > 0))
                {
                    if (p.RequestType.ContainsIgnoreCase(s))
                        return true;

                    // RequestId is matched as text, so "12" finds ids 12, 120 or 312.
                    if (p.RequestId.ToString().ContainsIgnoreCase(s))
                        return true;

                    // PsoNumber and ForYear are checked only when they have a value.
                    if (!String.IsNullOrEmpty(p.PsoNumber) && p.PsoNumber.ContainsIgnoreCase(s))
                        return true;

                    if (p.ForYear != null && p.ForYear.ToString().ContainsIgnoreCase(s))
                        return true;
                }

                return false;
            }
            else
                return true;
        }
    }
}
