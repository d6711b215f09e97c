/*
 * Backs a progress window with counters for formed and not-formed items and a list of progress
 * messages. Callers add a message, later switch it to error or complete, or remove it. Each change
 * to the collection runs through Dispatcher.Invoke, so it happens on the UI thread to which the
 * bound collection belongs; the property notifications are raised afterwards on the caller's
 * thread. A message is found by a substring match on its delo name plus its operation kind, and
 * for completion and deletion also by exact text. Only the first match changes. Closing is
 * delegated to the action field, and a command opens a report window.
 */
using SolteTia.Enums;
using MELVILIA.AIS.App.Views.AppWindows;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace MELVILIA.AIS.App.ViewModels
{
    class InnInvCreationProgressWindowVM : BaseViewModel
    {
        /// <summary>
        /// Nothing in this class changes these counters; callers set them through the properties
        /// below, which notify the view.
        /// </summary>
        private int _succesFormed = 0;
        private int _notFormed = 0;

        private int _delosCount = 0;
        private int _counterForFormingInnInv = 0;

        public int SuccesFormed
        {
            get
            {
                return _succesFormed;
            }
            set
            {
                _succesFormed = value;
                OnPropertyChanged("SuccesFormed");
            }
        }
        public int NotFormed
        {
            get
            {
                return _notFormed;
            }
            set
            {
                _notFormed = value;
                OnPropertyChanged("NotFormed");
            }
        }
        public int DelosCount
        {
            get
            {
                return _delosCount;
            }
            set
            {
                _delosCount = value;
                OnPropertyChanged("DelosCount");
            }
        }
        public int CounterForFormingInnInv
        {
            get
            {
                return _counterForFormingInnInv;
            }
            set
            {
                _counterForFormingInnInv = value;
                OnPropertyChanged("CounterForFormingInnInv");
            }
        }
        /// <summary>
        /// Set from outside; the CloseWindow command invokes it only when it is not null, and
        /// otherwise does nothing.
        /// </summary>
        public Action action;

        /// <summary>
        /// Created once in the constructor and never replaced, so a binding to Messages stays on
        /// the same instance and only its contents change.
        /// </summary>
        ObservableCollection<ProgressMessageViewModel> messages;

        public InnInvCreationProgressWindowVM()
        {
            messages = new ObservableCollection<ProgressMessageViewModel>();
        }

        [Obsolete("Использовать AddMessage(ProgressMessage message) со структурой")]
        public void AddMessage(string deloName, string message, ProgressMessageKind progressMessageKind, OperationKind operationKind)
        {
            // Invoke blocks until the add has run on the UI thread, so the message is already in
            // the collection when this method returns.
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                messages.Add(new ProgressMessageViewModel()
                {
                    NameOfDelo = deloName,
                    Message = message,
                    MessageKind = progressMessageKind,
                    NameOfOperation = operationKind
                });
            }));
            OnPropertyChanged("Messages");
        }

        public void AddMessage(ProgressMessage message)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => {
                messages.Add(new ProgressMessageViewModel(message));
            }));
            OnPropertyChanged("Messages");
        }

        [Obsolete("Использовать SwitchToError(ProgressMessage message) со структурой")]
        public void SwitchToError(string deloIndex, OperationKind operationKind)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // Contains is a substring test, so a deloIndex of "12" also matches a name "112";
                // only the first hit becomes Error, and no match changes nothing.
                var v = messages.Where(x => x.NameOfDelo.Contains(deloIndex) && x.NameOfOperation == operationKind).FirstOrDefault();
                if (v != null)
                {
                    v.MessageKind = ProgressMessageKind.Error;
                }
            }));
            OnPropertyChanged("Messages");
            OnPropertyChanged("MessageKind");
        }

        public void SwitchToError(ProgressMessage message)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // Same lookup as the overload above, with the name and operation taken from the
                // message. Its text is not compared here, unlike in the completion and delete
                // lookups.
                var v = messages.Where(x => x.NameOfDelo.Contains(message.DeloName) && x.NameOfOperation == message.OperationKind).FirstOrDefault();
                if (v != null)
                {
                    v.MessageKind = ProgressMessageKind.Error;
                }
            }));
            OnPropertyChanged("Messages");
            OnPropertyChanged("MessageKind");
        }

        [Obsolete("Использовать SwitchToComplete(ProgressMessage message, string newMessage) со структурой")]
        public void SwitchToComplete(string deloIndex, OperationKind operationKind, string oldMessage, string newMessage)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // The old text must match exactly too, which separates several messages for the
                // same delo and operation; for example, a Loading entry becomes Complete only if
                // its text equals oldMessage.
                var v = messages.Where(x => x.NameOfDelo.Contains(deloIndex) && x.NameOfOperation == operationKind && x.Message == oldMessage).FirstOrDefault();
                if (v != null)
                {
                    v.MessageKind = ProgressMessageKind.Complete;
                    // A null newMessage keeps the current text and changes only the kind.
                    if (newMessage != null)
                    {
                        v.Message = newMessage;
                    }
                }
            }));
            OnPropertyChanged("Messages");
            OnPropertyChanged("MessageKind");
        }

        public void SwitchToComplete(ProgressMessage message, string newMessage)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // The text searched for is the message's own Message, so the caller passes the
                // same value it added; newMessage then replaces that text.
                var v = messages.Where(x => x.NameOfDelo.Contains(message.DeloName) && x.NameOfOperation == message.OperationKind && x.Message == message.Message).FirstOrDefault();
                if (v != null)
                {
                    v.MessageKind = ProgressMessageKind.Complete;
                    if (newMessage != null)
                    {
                        v.Message = newMessage;
                    }
                }
            }));
            OnPropertyChanged("Messages");
            OnPropertyChanged("MessageKind");
        }

        [Obsolete("Использовать DeleteMessage(ProgressMessage message) со структурой")]
        public void DeleteMessage(string deloIndex, OperationKind operationKind, string message)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                var v = messages.Where(x => x.NameOfDelo.Contains(deloIndex) && x.NameOfOperation == operationKind && x.Message == message).FirstOrDefault();
                if (v != null)
                {
                    messages.Remove(v);
                }
            }));
            OnPropertyChanged("Messages");
            OnPropertyChanged("MessageKind");
        }

        public void DeleteMessage(ProgressMessage message)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // Removal also happens inside the dispatcher call, like the add, so the bound
                // collection changes on the UI thread; if nothing matches, nothing is removed.
                var v = messages.Where(x => x.NameOfDelo.Contains(message.DeloName) && x.NameOfOperation == message.OperationKind && x.Message == message.Message).FirstOrDefault();
                if (v != null)
                {
                    messages.Remove(v);
                }
            }));
            OnPropertyChanged("Messages");
            OnPropertyChanged("MessageKind");
        }

        public ObservableCollection<ProgressMessageViewModel> Messages
        {
            get
            {
                return messages;
            }
        }

        private RelayCommand _showReport;
        public RelayCommand ShowReport
        {
            get
            {
                // Created on the first get and cached, so bindings get one command instance. Each
                // run opens a new report window for the InnInv logger type without blocking.
                return _showReport ?? (_showReport = new RelayCommand(() =>
                {
                    var report = new ReportWindow(LoggerType.InnInv);
                    report.Show();
                    // Activate brings the newly shown report window to the front.
                    report.Activate();

                }));
            }
        }
        private RelayCommand _closeWindow;
        public RelayCommand CloseWindow
        {
            get
            {
                // Cached on first get like ShowReport; it reads the action field at run time, so
                // an action assigned later is still used.
                return _closeWindow ?? (_closeWindow = new RelayCommand(() =>
                {
                    if (action != null)
                    {
                        action();
                    }
                }));
            }
        }
    }
}
