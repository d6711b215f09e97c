/*
 * Keeps the progress rows and status text for a file-deletion window. Callers on any thread add a
 * row, rewrite the newest one or remove a matching one, and each list change runs through the
 * application dispatcher so it happens on the UI thread that owns the bound view. The close
 * command only calls the action delegate the owner assigns, and the report command opens a report
 * window for the archive-keeping log.
 */
using MELVILIA.AIS.App.Models;
using MELVILIA.AIS.App.ViewModels;
using MELVILIA.AIS.App.Views.AppWindows.PreparingCasesProgressWindow;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace MELVILIA.AIS.App.Views.AppWindows.DeleteFilesFromRcWindow
{
    class DeleteFilesFromRcVM : BaseViewModel
    {
        #region Fields
        ObservableCollection<DeleteFilesMessageVM> messages;
        public Action action;
        private string _informationMessage = "";
        /// <summary>
        /// Public delegate that the constructor subscribes to; assigning it with = instead of +=
        /// would drop the handler that updates InformationMessage.
        /// </summary>
        public Action<string> SetProgressMessage;
        #endregion



        #region UI Bindings



        #endregion

        #region Properties
        public DeleteFilesFromRcVM()
        {
            messages = new ObservableCollection<DeleteFilesMessageVM>();
            SetProgressMessage += (message) =>
            {
                InformationMessage = message;
            };
        }

        /// <summary>
        /// Добавления сообщения в ProgressList
        /// </summary>
        /// <param name="message"></param>
        public void AddMessage(DeleteFileMessage message)
        {
            // Invoke blocks until the UI thread has added the row; the notification after it is
            // raised on the calling thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                messages.Add(new DeleteFilesMessageVM(message));
            });
            OnPropertyChanged("Messages");
        }

        /// <summary>
        /// Редактирование последенего сообщения в ProgressList
        /// </summary>
        /// <param name="deloName"></param>
        /// <param name="messageText"></param>
        /// <param name="kind"></param>
        public void EditLastMessage(string deloName, string rcName, string messageText, SolteTia.Enums.ProgressMessageKind kind)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Only the newest row is rewritten; with an empty list the call does nothing.
                var elem = messages.LastOrDefault();

                if (elem != null)
                {

                    elem.NameOfDelo = deloName;
                    elem.RCName = rcName;
                    elem.Message = messageText;
                    elem.MessageKind = kind;

                    // Removing and re-adding the same row raises collection change events, so a
                    // view that groups or sorts by the edited properties places it again.
                    messages.RemoveAt(messages.Count - 1);
                    messages.Add(elem);
                    OnPropertyChanged("Messages");
                }

            });
        }

        /// <summary>
        /// Удаление сообщения из ProgressList
        /// </summary>
        /// <param name="message"></param>
        public void DeleteMessage(DeleteFileMessage message)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Case names match by substring, while operation and text must be equal, and only
                // the first match is removed; for example, a DeloName of 12 also matches a row
                // named Case 123. Every row's NameOfDelo must be non-null, since Contains is
                // called on it.
                var elem = messages.Where(x => x.NameOfDelo.Contains(message.DeloName) && x.NameOfOperation == message.OperationKind && x.Message == message.Message).FirstOrDefault();
                if (elem != null)
                {
                    messages.Remove(elem);
                }
            });
            OnPropertyChanged("Messages");
            OnPropertyChanged("MessageKind");
        }
        #endregion

        public string InformationMessage
        {
            get => _informationMessage;
            set
            {
                SetPropertyCustom(ref _informationMessage, value);
            }
        }

        public ObservableCollection<DeleteFilesMessageVM> Messages
        {
            get
            {
                return messages;
            }
        }

        #region Buttons
        /// <summary>
        /// Created on first read and cached in _closeWindow; with no action assigned, executing it
        /// does nothing.
        /// </summary>
        public RelayCommand CloseWindow => _closeWindow ?? (_closeWindow = new RelayCommand(() =>
        {
            action?.Invoke();
        }, null));

        public RelayCommand ShowReport => _showReport ?? (_showReport = new RelayCommand(() =>
        {
            ReportWindow load = new ReportWindow(SolteTia.Enums.LoggerType.ArchiveKeeping);
            load.Show();
            load.Activate();
        }, null));

        private RelayCommand _closeWindow;
        private RelayCommand _showReport;

        #endregion
    }

}
