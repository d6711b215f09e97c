/*
 * View model behind the case-preparation progress window, which uses Messages as its list source
 * and groups it by operation, case and RC name. Code on any thread adds rows built from
 * PCProgressMessage objects, rewrites the newest row or removes a matching one, and the dispatcher
 * carries each step onto the UI thread. InformationMessage is the status line, fed through
 * SetProgressMessage, which the window calls when CanCloseWindow changes.
 */
using MELVILIA.AIS.App.Models;
using MELVILIA.AIS.App.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace MELVILIA.AIS.App.Views.AppWindows.PreparingCasesProgressWindow
{
    public class PreparingCasesProgressVM : BaseViewModel
    {
        #region Fields
        ObservableCollection<PCProgressMessageViewModel> messages;
        /// <summary>
        /// Set by the window to its Close method; the CloseWindow command invokes it.
        /// </summary>
        public Action action;
        private string _informationMessage = "";
        public Action<string> SetProgressMessage;
        #endregion



        #region UI Bindings



        #endregion

        #region Properties
        public PreparingCasesProgressVM()
        {
            messages = new ObservableCollection<PCProgressMessageViewModel>();
            SetProgressMessage += (message) =>
            {
                InformationMessage = message;
            };
        }

        /// <summary>
        /// Добавления сообщения в ProgressList
        /// </summary>
        /// <param name="message"></param>
        public void AddMessage(PCProgressMessage message)
        {
            // The collection bound to ProgressList must only change on the UI thread, so the add
            // is dispatched and waited for.
            Application.Current.Dispatcher.Invoke(() =>
            {
                messages.Add(new PCProgressMessageViewModel(message));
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
                // With no rows, nothing is edited and no notification is raised.
                var elem = messages.LastOrDefault();

                if (elem != null)
                {

                    elem.NameOfDelo = deloName;
                    elem.RCName = rcName;
                    elem.Message = messageText;
                    elem.MessageKind = kind;

                    // Taking the row out and putting it back makes the window's grouped view file
                    // it again under its new case and RC name.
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
        public void DeleteMessage(PCProgressMessage message)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Removes at most one row: the first whose case name contains the message's
                // DeloName and whose operation and text are equal. If nothing matches, the list is
                // unchanged.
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

        public ObservableCollection<PCProgressMessageViewModel> Messages
        {
            get
            {
                return messages;
            }
        }

        #region Buttons
        public RelayCommand CloseWindow => _closeWindow ?? (_closeWindow = new RelayCommand(() =>
        {
            action?.Invoke();
        }, null));

        /// <summary>
        /// Each execution opens a new non-modal report window for the archive-keeping log.
        /// </summary>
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
