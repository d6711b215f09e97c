/*
 * Asks the user for deletion parameters in a modal dialog and, if confirmed, collects the selected
 * nomenclature items, opens a non-modal progress window, logs the run settings and starts a
 * background worker running DeleteFilesFromRcThread. The worker receives all inputs as one object
 * array, so the handler must read it in the same order. Setup exceptions are logged and shown in
 * an error dialog.
 */
using MELVILIA.AIS.App.ViewModels;
using MELVILIA.AIS.App.Views.AppWindows;
using SolteTia.Loggers;
using SolteTia.CommonUI;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace MELVILIA.AIS.App.Views.AppControls.TabsViewModels
{
    public sealed partial class Tab020_PreparationOfCasesUC_ViewModel : DepartmentContainerVM, IUpdate, IStopTabOperations
    {
        private void DeleteFilesFromRc()
        {
            try
            {
                var deleteFilesWindow = new DeleteFilesParamsWindow();
                deleteFilesWindow.Owner = Application.Current.MainWindow;
                deleteFilesWindow.ShowDialog();

                // DialogResult is a nullable bool, so both a cancel (false) and closing the window
                // (null) stop here.
                if (deleteFilesWindow.DialogResult != true)
                    return;

                // ToList fixes the selection now, so later IsSelected changes do not reach the
                // worker.
                var selectedNomencls = FullNomenclList.Where(x => x.IsSelected).ToList();
                var onlyRkk = deleteFilesWindow.DeleteOnlyRkk;
                var saveFiles = deleteFilesWindow.SaveDeletedFiles;
                var pathToSave = deleteFilesWindow.PathToSave;

                var progressWindow = new AppWindows.DeleteFilesFromRc();
                var progressWindowVM = (AppWindows.DeleteFilesFromRcWindow.DeleteFilesFromRcVM)progressWindow.DataContext;

                progressWindow.Show();
                progressWindow.Activate();

                var worker = new BackgroundWorker();
                worker.WorkerReportsProgress = true;
                worker.DoWork += DeleteFilesFromRcThread;

                ArchiveKeepengLogger.Instance.WriteHeaderForNewRecord();
                ArchiveKeepengLogger.Instance.Write($"Начало удаления файлов из РК. Выбрано дел: {selectedNomencls.Count}");
                ArchiveKeepengLogger.Instance.Write($"Параметры:\r\nУдалять только РКК - {(onlyRkk ? "да" : "нет")}" +
                    $"\r\nСохранять файлы - {(saveFiles ? "да" : "нет")}" +
                    $"{(saveFiles ? $"\r\nПуть для сохранения файлов: {pathToSave}" : "")}");

                // The fifth element is inverted: choosing to save files passes false.
                worker.RunWorkerAsync(new object[] { selectedNomencls, progressWindowVM, progressWindow, onlyRkk, !saveFiles, pathToSave });
            }
            catch (Exception ex)
            {
                ArchiveKeepengLogger.Instance.Write($"{ex} - {ex.StackTrace}");
                DialogFactory.ShowError("Возникло исключение: " + ex.ToString());
            }
        }
    }
}
