/*
 * Filters and sorts the document list, builds an internal inventory for the selected nomenclature
 * entries, refreshes or replaces those entries by ISN, and starts case preparation on a background
 * worker. These methods share state on the view model: _docList, FullNomenclList and its
 * IsSelected flags, SelectedNomencl, docNumeration and UpdateISNs. The user-facing operations
 * (creating an inventory and preparing cases) each start from the entries the user has ticked.
 * Each opens a modal settings dialog and acts only when it returns true. Errors are reported
 * through DialogFactory.ShowError.
 */
using Ookii.Dialogs.Wpf;
using System.Threading.Tasks;
using SolteTia.Extensions;
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.TelleNor;
using SolteTia.Loggers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity;
using System.IO;
using System.Linq;
using MELVILIA.AIS.App.ViewModels;
using MELVILIA.AIS.App.Views.AppWindows;
using MELVILIA.AIS.App.Views.AppWindows.PreparingCasesProgressWindow;
using SolteTia.CommonUI;
using System.ComponentModel.Design;
using System.Data.SqlClient;
using System.Windows.Documents;
using MELVILIA.AIS.App.Views.AppWindows.PreparingCasesSettings;

namespace MELVILIA.AIS.App.Views.AppControls.TabsViewModels
{
    public sealed partial class Tab020_PreparationOfCasesUC_ViewModel : DepartmentContainerVM, IUpdate, IStopTabOperations
    {
        /// <summary>
        /// Works on a copy of _docList, so the stored list and its sort order are left untouched.
        /// The three flags combine as AND, and with all flags off the full copy is returned. For
        /// example, with HasRefOnly and NoRefFilesOnly both on, only documents with HasRefDoc true
        /// and RefFileNum equal to 0 remain.
        /// </summary>
        public List<DocRcModel> ApplyDocFilter()
        {
            var filtered = _docList.ToList();

            if (HasRefOnly)
                filtered = filtered.Where(x => x.HasRefDoc).ToList();

            if (NoRefFilesOnly)
                filtered = filtered.Where(x => x.RefFileNum == 0).ToList();

            if (HasNonECPFileOnly)
                filtered = filtered.Where(x => x.HasNonECPFile).ToList();

            return filtered;
        }

        /// <summary>
        /// Replaces _docList with a newly sorted list. A _sortingMode that matches no case leaves
        /// the current order as it is. OrderBy is a stable sort, so items with equal keys keep
        /// their previous relative order.
        /// </summary>
        private void ApplySorting()
        {
            switch (_sortingMode)
            {
                case DocSortMode.Item1_ПорядковыйНомер:
                    _docList = _docList.OrderBy(x => x.NumInKeep).ToList();
                    break;
                case DocSortMode.Item2_Дата_РегНом_СвязДокумент:
                    // NumGroup is the primary key, so documents of one group stay together. They
                    // are then ordered by DOC_DATE, then DocKind, then FREE_NUM.
                    _docList = _docList.OrderBy(x => x.NumGroup).ThenBy(x => x.DOC_DATE).ThenBy(x => x.DocKind).ThenBy(x => x.FREE_NUM).ToList();
                    break;
                case DocSortMode.Item3_Дата_РегНом:
                    _docList = _docList.OrderBy(x => x.DOC_DATE).ThenBy(x => x.FREE_NUM).ToList();
                    break;
                case DocSortMode.Item4_РегНом_Дата:
                    _docList = _docList.OrderBy(x => x.FREE_NUM).ThenBy(x => x.DOC_DATE).ToList();
                    break;
            }
        }

        /// <summary>
        /// Does nothing when no nomenclature entry is selected. Any exception from the permission
        /// check, the dialog or InnInvCreator.Create ends up in the catch below and is shown as its
        /// message only.
        /// </summary>
        public void CreateNewInventory()
        {
            try
            {
                if (CheckNomenklSelect())
                {
                    var nomenclList = FullNomenclList.Where(x => x.IsSelected).ToList();
                    // Throws when the user may not create the inventory, which skips the dialog
                    // and lands in the catch.
                    IsAllowUserToCreateInnInv();

                    var paramsWindow = new InnInvCreationParamsWindow(AppMainWindow.Instance, nomenclList);
                    var result = paramsWindow.ShowDialog();
                    if (result == true)
                    {
                        var nList = new List<NomenclDeloModel>();
                        // Each selected entry's ISN_LCLASSIF is added to UpdateISNs with no
                        // duplicate check, so repeated runs can add the same ISN again.
                        foreach (var nomenclature in nomenclList)
                            UpdateISNs.Add(nomenclature.ISN_LCLASSIF);

                        // The selection is read again after the modal dialog closes, and this
                        // list, not nomenclList, is what goes to InnInvCreator.Create.
                        nList = FullNomenclList.Where(x => x.IsSelected).ToList();

                        var creationParams = paramsWindow.Result;
                        // docNumeration is shared view-model state that Update clears, so its
                        // contents persist between inventory creations until the next refresh.
                        creationParams.numeration = docNumeration;

                        InnInvCreator.Create(Department, nList, creationParams);

                    }
                }
            }
            catch (Exception ex)
            {
                DialogFactory.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Uses its own short-lived context and reads the user without change tracking. Three
        /// checks run in order: the user exists, is not marked deleted, and has the RVOD flag. The
        /// first one to fail throws an Exception whose message the caller shows to the user.
        /// </summary>
        private void IsAllowUserToCreateInnInv()
        {
            using (var ipoContext = new IPOContext())
            {
                var user = ipoContext.IPO_USERS.AsNoTracking().Where(x => x.Id == DatabaseLogic.CurrentUserId).FirstOrDefault();
                if (user == null)
                    throw new Exception(
                        "Текущий пользователь удален из списка пользователей ИПО. Формирование внутренней описи невозможно. Обратитесь к системному технологу ИПО.");

                if (user.IsDeleted)
                    throw new Exception(
                        "Текущий пользователь имеет признак удаления в списке пользователей ИПО. Формирование внутренней описи невозможно. Обратитесь к системному технологу ИПО.");

                if (!user.RVOD)
                    throw new Exception(
                        "Недостаточно прав для формирования внутренней описи. Обратитесь к системному технологу ИПО.");
            }
        }

        /// <summary>
        /// Returns true when at least one entry in FullNomenclList has IsSelected set.
        /// </summary>
        private bool CheckNomenklSelect()
        {
            var nomenclature = FullNomenclList.Where(x => x.IsSelected).ToList();
            if (nomenclature.Count == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reloads the department and nomenclature data, then resets the numeration. Raising
        /// PropertyChanged with an empty name tells WPF bindings that every property may have
        /// changed.
        /// </summary>
        public void Update()
        {
            inWork = true;
            RefreshDepartment();
            RefreshNomenclRC();
            docNumeration.Clear();
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Handles each ISN independently. When the database returns null, the matching entry is
        /// removed from FullNomenclList. Otherwise the fetched entry gets its DepIndex, is run
        /// through FillHasXmlIndex, and then either replaces the old entry at the same position or
        /// is appended.
        /// </summary>
        public void UpdateDelo(List<int> nomenclISNs)
        {
            using (var context = new IPOContext())
            {
                foreach (var nomenclISN in nomenclISNs)
                {
                    // Each query runs on the thread pool, and the caller blocks until it finishes.
                    // GetAwaiter().GetResult() rethrows the original exception rather than an
                    // AggregateException.
                    var nomencl = Task.Run(() => SqlQueriesCustom.GetNomenclByIsnAsync(nomenclISN)).GetAwaiter().GetResult();
                    if (nomencl == null)
                    {
                        var nomenclToRemove = FullNomenclList.FirstOrDefault(x => x.ISN_LCLASSIF == nomenclISN);
                        if (nomenclToRemove != null)
                        {
                            // The selection is cleared before the item is removed, so
                            // SelectedNomencl never refers to an entry that is no longer in the
                            // list.
                            if (SelectedNomencl != null && SelectedNomencl.ISN_LCLASSIF == nomenclToRemove.ISN_LCLASSIF)
                                SelectedNomencl = null;
                            FullNomenclList.RemoveAt(FullNomenclList.IndexOf(nomenclToRemove));
                        }
                        OnPropertyChanged(nameof(SelectedNomencl));
                        OnPropertyChanged(nameof(NomenclList));
                    }
                    else
                    {
                        var depIndex = Task.Run(() => SqlQueriesCustom.GetDepartmentsIndexByDueAsync(nomencl.DUE)).GetAwaiter().GetResult();
                        nomencl.DepIndex = depIndex;
                        var oldNomencl = FullNomenclList.FirstOrDefault(x => x.ISN_LCLASSIF == nomenclISN);
                        if (oldNomencl != null)
                        {
                            FillHasXmlIndex(new List<NomenclDeloModel> { nomencl });
                            // The list position is preserved. An old entry at index 3 is removed,
                            // the fresh one is inserted at index 3, and it becomes the selected
                            // entry.
                            var oldNomenclIndex = FullNomenclList.IndexOf(oldNomencl);
                            FullNomenclList.RemoveAt(FullNomenclList.IndexOf(oldNomencl));
                            FullNomenclList.Insert(oldNomenclIndex, nomencl);
                            SelectedNomencl = FullNomenclList[oldNomenclIndex];
                            OnPropertyChanged("NomenclList");
                        }
                        else
                        {
                            FillHasXmlIndex(new List<NomenclDeloModel> { nomencl });
                            FullNomenclList.Add(nomencl);
                            OnPropertyChanged(nameof(NomenclList));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the options from the settings dialog and shows a non-modal progress window. It
        /// then logs the chosen parameters and hands the work to a BackgroundWorker whose DoWork
        /// handler is PreparingCasesThread, so this method returns without waiting for it to
        /// finish.
        /// </summary>
        private void PreparingCases()
        {
            try
            {
                var preparingCasesSettings = new PreparingCasesSettings();
                preparingCasesSettings.Owner = System.Windows.Application.Current.MainWindow;
                preparingCasesSettings.ShowDialog();

                if (preparingCasesSettings.DialogResult == true)
                {
                    var PrintRkk = preparingCasesSettings.PrintRkk;
                    var convertToPdf = preparingCasesSettings.ConvertToPdf;
                    var SignPdfFiles = preparingCasesSettings.SignPdfFiles;
                    var CertSerialNumber = preparingCasesSettings.CertSerialNumber;
                    var CertOwner = preparingCasesSettings.CertOwner;
                    var convertibleFormates = preparingCasesSettings.ConvertibleFormates;

                    var progressWindow = new PreparingCasesProgress();
                    // The progress window's view model is passed to the worker, so the background
                    // code can update the window.
                    var progressContext = (PreparingCasesProgressVM)progressWindow.DataContext;
                    progressWindow.Show();
                    progressWindow.Activate();

                    var preparingCasesThread = new BackgroundWorker();
                    preparingCasesThread.WorkerReportsProgress = true;
                    preparingCasesThread.DoWork += PreparingCasesThread;

                    // The selection is captured on the UI thread before the worker starts, so
                    // later ticks in the UI do not change the set being processed.
                    var selectedNomenclList = FullNomenclList.Where(x => x.IsSelected).ToList();

                    ArchiveKeepengLogger.Instance.WriteHeaderForNewRecord();
                    ArchiveKeepengLogger.Instance.Write($"Начало обработки документов подготовки дел. Выбрано дел: {selectedNomenclList.Count}");
                    ArchiveKeepengLogger.Instance.Write($"Параметры:" +
                        $"\r\nПечать РКК - {(PrintRkk ? "да" : "нет")}" +
                        $"\r\nПреобразовывать в PDF/A1,A2 - {(convertToPdf ? "да" : "нет")}({convertibleFormates})" +
                        $"\r\nПодписание файлов PDF/A1,A2 -" + " " + (SignPdfFiles ? "да (serial: " + CertSerialNumber + ", owner: " + CertOwner + ")" : "нет"));

                    // The handler receives this array as DoWorkEventArgs.Argument and reads it by
                    // position. Adding, removing or reordering elements here requires the same
                    // change in PreparingCasesThread.
                    preparingCasesThread.RunWorkerAsync(new object[] { selectedNomenclList, progressContext, progressWindow, PrintRkk,
                    convertToPdf, SignPdfFiles, CertSerialNumber, null, convertibleFormates});
                }
            }
            catch (Exception e)
            {
                // Only exceptions raised before RunWorkerAsync reach this catch. Exceptions thrown
                // inside DoWork are captured by BackgroundWorker instead.
                ArchiveKeepengLogger.Instance.Write($"{e} - {e.StackTrace}");
                DialogFactory.ShowError("Возникло исключение: " + e);
            }
        }
    }
}
