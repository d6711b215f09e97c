/*
 * Loads one DELO_LIST_ITEM by ISN together with its Pso and ActualInnInv, and derives what the
 * details window shows: the language codes, the department name and the sent packets tied to the
 * record. All loading happens once, in the constructor; a missing record closes the window and
 * throws. SaveDelo writes back only Description and StorageComment, guarded by a CheckIn lock on
 * the ISN. The two packet commands act on SelectedPacket and are enabled only while a packet is
 * chosen.
 */
using MELVILIA.AIS.App.ViewModels;
using System.Threading.Tasks;
using SolteTia.Database;
using SolteTia.Enums;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Windows.Input;
using SolteTia.TelleNor;
using SolteTia.Extensions;
using System;

namespace MELVILIA.AIS.App.Views.AppWindows
{
    public class DeloDetailsWindowVM : BaseViewModel
    {
        public DELO_LIST_ITEM delo;
        private System.Action closeWindow;
        private ObservableCollection<RegPacketVM> _packets { get; set; } = new ObservableCollection<RegPacketVM>();

        public string Languages { get; set; } = string.Empty;

        public string DepartmentName { get; set; } = string.Empty;

        public ICommand ViewPacketInfoCommand { get; private set; }
        public ICommand ExportPacketsOnDiskCommand { get; private set; }

        public DeloDetailsWindowVM(int deloIsn, System.Action closeWindow)
        {
            // The close delegate must be stored before InitVM runs, because InitVM calls it when
            // the record is missing.
            this.closeWindow += closeWindow;
            InitVM(deloIsn);
        }

        private void InitVM(int deloIsn)
        {
            using (var context = new IPOContext())
            {
                delo = context.DELO_LIST_ITEMS.Include("Pso").Include("ActualInnInv").FirstOrDefault(x => x.ISN == deloIsn);

                if (delo == null)
                {
                    closeWindow?.Invoke();
                    // The exception leaves this constructor, so the window that creates this view
                    // model fails to construct as well.
                    throw new NotFoundInDBException();
                }

                if (delo.ActualInnInv != null)
                {
                    // Grouping by Code makes each distinct language code count once.
                    List<IGrouping<string, DOC_LANGUAGE>> languages = context.DOC_LANGUAGES.Where(x => x.IDInnInv == delo.ActualInnInv.Id).GroupBy(x => x.Code).ToList();
                    foreach (IGrouping<string, DOC_LANGUAGE> item in languages)
                    {
                        Languages += item.Key + ";";
                    }
                    // Drops the trailing separator: codes ru and en give "ru;en;", then "ru;en",
                    // and the next step adds a final period to make "ru;en."; a single code gives
                    // just "ru".
                    if (Languages.Length > 0)
                        Languages = Languages.Remove(Languages.Length - 1, 1);
                    if (languages.Count() > 1)
                        Languages += ".";

                    // Packets are found through ActualInnInv, so they are loaded only when the
                    // record has one.
                    LoadPackages();
                }

                if (delo.Pso != null)
                {
                    // Blocks until the async lookup finishes; Task.Run starts it on a pool thread,
                    // so its continuations do not wait for this thread.
                    DepartmentName = Task.Run(() => SqlQueriesCustom.GetDepartmentNameByDueCodeAsync(delo.DUE)).GetAwaiter().GetResult();
                }
            }

            // Both commands can run only while a packet is selected, because their actions read
            // SelectedPacket.
            ViewPacketInfoCommand = new RelayCommand(() => ViewPacketInfo(), x => SelectedPacket != null);
            ExportPacketsOnDiskCommand = new RelayCommand(() => ExportPacketsOnDisk(), x => SelectedPacket != null);
        }

        public DELO_LIST_ITEM Delo
        {
            get
            {
                return delo;
            }
        }

        public PSO_LIST_ITEM Pso
        {
            get
            {
                return delo.Pso;
            }
        }

        public ObservableCollection<RegPacketVM> Packets
        {
            get
            {
                return _packets;
            }
        }

        private RegPacketVM _selectedPacket;
        public RegPacketVM SelectedPacket
        {
            get => _selectedPacket;
            set => SetPropertyCustom(ref _selectedPacket, value, nameof(SelectedPacket));
        }

        public string PacketsTitle
        {
            get
            {
                return $"Пакеты [{_packets.Count}]";
            }
        }

        public string Storage => (Delo.StoreAttribute).GetStorageCodeV2();

        private RelayCommand _saveDelo;
        public RelayCommand SaveDelo
        {
            get
            {
                return _saveDelo ??
                       (_saveDelo = new RelayCommand(() =>
                       {
                           using (var context = new IPOContext())
                           {
                               // If another operation holds a check-in on this ISN, the user is
                               // warned and nothing is saved.
                               if (!CheckIn.CheckCheckIn(SolteTia.Enums.CheckInTargetType.ISNDelo, delo.ISN))
                               {
                                   SolteTia.CommonUI.DialogFactory.ShowWarning($"{CheckIn.GetError(SolteTia.Enums.CheckInTargetType.ISNDelo, delo.ISN)}Повторите операцию позже.", "Предупреждение");
                                   return;
                               }
                               // Marks the record as being edited until DeleteCheckIn below
                               // releases it.
                               CheckIn.CreateCheckIn(OperationType.Редактирование_реквизитов_дела, delo.ISN, SolteTia.Enums.CheckInTargetType.ISNDelo);

                               // The row is reloaded by Id in this new context, and only the two
                               // editable fields are copied over from the in-memory record before
                               // saving.
                               var item = context.DELO_LIST_ITEMS.Where(x => x.Id == delo.Id).FirstOrDefault();
                               if (item != null)
                               {
                                   item.Description = delo.Description;
                                   item.StorageComment = delo.StorageComment;
                                   context.SaveChanges();
                               }

                               CheckIn.DeleteCheckIn(delo.ISN, SolteTia.Enums.CheckInTargetType.ISNDelo);
                               // The window closes after saving; if the row was not found, the
                               // check-in is still released and the window still closes.
                               closeWindow?.Invoke();
                           }
                       }, null));
            }
        }

        private void LoadPackages()
        {
            using (var db = new IPOContext())
            {
                _packets.Clear();

                // Gathers the distinct XmlPSO ids of the packets found for this record, so that
                // PSO packets not tied to any InnInv can be looked up afterwards.
                List<int> psoNumber = new List<int>();

                // First pass: elements that point to the record's ActualInnInv, with SentPackage
                // and its ReceivedPackage loaded together with each element.
                var sentPackageEl = db.WEB_SENT_PACKAGES_ELEMENTS.Include("SentPackage.ReceivedPackage")
                    .Where(x => x.XmlInnInv.Id == delo.ActualInnInv.Id).ToList();

                foreach (var el in sentPackageEl)
                {
                    if (!psoNumber.Contains(el.XmlPSO.Id)) psoNumber.Add(el.XmlPSO.Id);
                    if (el != null)
                    {
                        var packet = new RegPacketVM(el.SentPackage);
                        _packets.Add(packet);
                    }
                }

                foreach (var psoId in psoNumber)
                {
                    // Second pass: elements for the same PSO that have no XmlInnInv.
                    var sentPackageEll = db.WEB_SENT_PACKAGES_ELEMENTS.Include("SentPackage.ReceivedPackage")
                        .Where(x => x.XmlInnInv == null && x.XmlPSO.Id == psoId).ToList();

                    foreach (var el in sentPackageEll)
                    {
                        if (el != null)
                        {
                            var packet = new RegPacketVM(el.SentPackage);
                            _packets.Add(packet);
                        }
                    }
                }

                // Sorts with the newest sent first. This replaces the collection instance instead
                // of reordering it, so the Packets notification below is what makes bindings pick
                // up the new list.
                _packets = new ObservableCollection<RegPacketVM>(_packets.OrderByDescending(x => x.RequestSentTs).ToList());

            }
            OnPropertyChanged("Packets");
        }

        private void ViewPacketInfo()
        {
            PacketLogic.ViewPacketInfo(SelectedPacket.Id);
        }

        private void ExportPacketsOnDisk()
        {
            // A packet without a sent result is exported too; the exporter does not read the result.
            PsoPacketViewModel psoPacketViewModel = new PsoPacketViewModel(SelectedPacket.Id, SelectedPacket.RequestSentTs, SelectedPacket.PackageType, SelectedPacket.SentResult.GetValueOrDefault(), SelectedPacket.PackageId, SelectedPacket.ResponseReceivedTs, SelectedPacket.DenyReason);
            PacketExporter.ExportPackets(psoPacketViewModel);
        }
    }
}
