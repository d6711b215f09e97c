/*
 * Holds the choices of the delete-files dialog: the DeleteOnlyRkk flag, whether deleted files are
 * kept, and the folder to keep them in. Each setter goes through SetPropertyCustom so that
 * bindings are told of changes, and the window copies these values when it closes. Confirming is
 * passed back through the SetDialogResult delegate, which the window subscribes to; the two
 * commands are built on first access and then reused.
 */
using System;
using MELVILIA.AIS.App.ViewModels;
using SolteTia.Constants;
using Ookii.Dialogs.Wpf;

namespace MELVILIA.AIS.App.Views.AppWindows
{
    public class DeleteFilesParamsWindowVM : BaseViewModel
    {
        public Action<bool> SetDialogResult;

        private bool _deleteOnlyRkk;
        /// <summary>
        /// Defaults: deleted files are kept, in the application's Folder_DelFilesFromRK folder.
        /// </summary>
        private bool _saveDeletedFiles = true;
        private string _pathToSave = AppFolders.Folder_DelFilesFromRK;
        private RelayCommand _changeFolderPath;
        private RelayCommand _ok;

        public bool DeleteOnlyRkk
        {
            get => _deleteOnlyRkk;
            set => SetPropertyCustom(ref _deleteOnlyRkk, value, nameof(DeleteOnlyRkk));
        }

        public bool SaveDeletedFiles
        {
            get => _saveDeletedFiles;
            set => SetPropertyCustom(ref _saveDeletedFiles, value, nameof(SaveDeletedFiles));
        }

        public string PathToSave
        {
            get => _pathToSave;
            set => SetPropertyCustom(ref _pathToSave, value, nameof(PathToSave));
        }

        public RelayCommand ChangeFolderPath
        {
            get
            {
                return _changeFolderPath ??
                       (_changeFolderPath = new RelayCommand(() =>
                       {
                           var dialog = new VistaFolderBrowserDialog();
                           // The browser always starts at the default folder, not at the current
                           // PathToSave.
                           dialog.SelectedPath = AppFolders.Folder_DelFilesFromRK + "\\";
                           var result = dialog.ShowDialog();

                           // ShowDialog returns a nullable bool; cancelling leaves PathToSave as
                           // it was.
                           if (result == true)
                           {
                               PathToSave = dialog.SelectedPath;
                           }
                       }, null));
            }
        }

        public RelayCommand OK
        {
            get
            {
                return _ok ??
                       (_ok = new RelayCommand(() =>
                       {
                           SetDialogResult?.Invoke(true);
                       }, null));
            }
        }
    }
}
