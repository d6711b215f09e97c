/*
 * Backs a dialog that picks a target folder and which file kinds to unload: docx, XML and Eds.
 * UnloadFiles does no unloading itself; it calls SetDialogToTrue and then CloseWindow, and the
 * code that opened the dialog reads FilePath and the flags afterwards. Both delegates are assigned
 * from outside, and any that is null is skipped.
 */
using System;
using SolteTia.Constants;
using Ookii.Dialogs.Wpf;

namespace MELVILIA.AIS.App.ViewModels
{
    public class UnloadInnInvFilesOnDiskVM : BaseViewModel
    {
       
        public Action CloseWindow;
        public Action SetDialogToTrue;

        /// <summary>
        /// Starts at the application's export folder and changes only when the folder dialog is
        /// confirmed or FilePath is set directly.
        /// </summary>
        private string _filePath = AppFolders.Folder_EXPORT;
        public string FilePath
        {
            get
            {
                return _filePath;
            }
            set
            {
                _filePath = value;
                OnPropertyChanged("FilePath");
            }
        }
        private bool _unloadDocx = true;
        private bool _unloadXml = true;
        private bool _unloadEds = true;
        public bool UnloadDocx
        {
            get
            {
                return _unloadDocx;
            }
            set
            {
                _unloadDocx = value;
                OnPropertyChanged("UnloadDocx");
                // IsUnloadEdsEnabled depends on this flag and on UnloadXml, so both setters raise
                // its change as well.
                OnPropertyChanged("IsUnloadEdsEnabled");
            }
        }
        public bool UnloadXml
        {
            get
            {
                return _unloadXml;
            }
            set
            {
                _unloadXml = value;
                OnPropertyChanged("UnloadXml");
                OnPropertyChanged("IsUnloadEdsEnabled");
            }
        }
        public bool UnloadEds
        {
            get
            {
                return _unloadEds;
            }
            set
            {
                _unloadEds = value;
                // UnloadEds does not affect IsUnloadEdsEnabled, so only its own change is raised.
                OnPropertyChanged("UnloadEds");
            }
        }
        public bool IsUnloadEdsEnabled
        {
            get
            {
                // Eds unloading is offered only if docx or XML is chosen; with both cleared this
                // gives false. UnloadEds keeps its value when this turns false.
                if (UnloadXml || UnloadDocx)
                {
                    return true;
                }
                return false;
            }
        }

        private RelayCommand _changeFolderPath;
        public RelayCommand ChangeFolderPath
        {
            get
            {
                return _changeFolderPath ?? (_changeFolderPath = new RelayCommand(() =>
                {
                    VistaFolderBrowserDialog openDialog = new VistaFolderBrowserDialog();
                    // ShowDialog returns a nullable bool; cancelling gives false and keeps the
                    // current path.
                    if (openDialog.ShowDialog() == true)
                    {
                        FilePath = openDialog.SelectedPath;
                    }

                }));
            }
        }
        private RelayCommand _unloadFiles;
        public RelayCommand UnloadFiles
        {
            get
            {
                return _unloadFiles ?? (_unloadFiles = new RelayCommand(() =>
                {
                    // The dialog result is set before the window closes, and each ?. call skips a
                    // delegate that is null.
                    SetDialogToTrue?.Invoke();
                   
                    CloseWindow?.Invoke();
                }));
            }
        }
    }
}
