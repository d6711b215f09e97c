/*
 * One row of the progress list, holding the delo name, operation kind, text and kind. Every setter
 * raises its change, so a row updates in place when the window model switches it to error or
 * complete or edits its text.
 */
using System.Diagnostics.CodeAnalysis;
using SolteTia.Enums;

namespace MELVILIA.AIS.App.ViewModels
{
    public class ProgressMessageViewModel : BaseViewModel
    {
        /// <summary>
        /// A message made with the parameterless constructor starts as Loading; the ProgressMessage
        /// constructor overwrites this with the incoming kind.
        /// </summary>
        private ProgressMessageKind _messageKind = ProgressMessageKind.Loading;
        private string _nameOfDelo;
        private OperationKind _nameOfOperation;
        private string _message;

        public ProgressMessageViewModel()
        {

        }
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="message">Объект класса ProgressMessage</param>
        public ProgressMessageViewModel(ProgressMessage message)
        {
            // The backing fields are written directly, so no change notifications fire while the
            // object is built; the values are copied once and later edits here do not reach the
            // source message.
            _messageKind = message.ProgressMessageKind;
            _nameOfDelo = message.DeloName;
            _nameOfOperation = message.OperationKind;
            _message = message.Message;
        }
        public ProgressMessageKind MessageKind
        {
            get
            {
                return _messageKind;
            }
            set
            {
                _messageKind = value;
                OnPropertyChanged("MessageKind");
            }
        }

        public string NameOfDelo
        {
            get
            {
                return _nameOfDelo;
            }
            set
            {
                _nameOfDelo = value;
                OnPropertyChanged("NameOfDelo");
            }
        }
        public OperationKind NameOfOperation
        {
            get
            {
                return _nameOfOperation;
            }
            set
            {
                _nameOfOperation = value;
                OnPropertyChanged("NameOfOperation");
            }
        }
        public string Message
        {
            get
            {
                return _message;
            }
            set
            {
                _message = value;
                OnPropertyChanged("Message");
            }
        }
    }
}
