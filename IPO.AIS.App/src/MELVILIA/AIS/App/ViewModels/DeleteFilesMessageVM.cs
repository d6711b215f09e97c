/*
 * A bindable row for one file-deletion progress message. The second constructor copies the kind,
 * case name, operation, text and RC name from a DeleteFileMessage into private fields. Each public
 * property returns its field; when set, it stores the value and raises a change notification. The
 * parameterless constructor leaves every string null and the kind at its default value.
 */
using MELVILIA.AIS.App.Models;
using SolteTia.Enums;

namespace MELVILIA.AIS.App.ViewModels
{
    class DeleteFilesMessageVM : BaseViewModel
    {
        ProgressMessageKind _messageKind = default(ProgressMessageKind);
        string _nameOfDelo;
        string _nameOfOperation;
        string _message;
        string _rcName;

        public DeleteFilesMessageVM()
        {

        }
        /// <summary>
        /// Takes the message's values once; later reassignments on the message object do not reach
        /// this row.
        /// </summary>
        public DeleteFilesMessageVM(DeleteFileMessage message)
        {
            _messageKind = message.ProgressMessageKind;
            _nameOfDelo = message.DeloName;
            _nameOfOperation = message.OperationKind;
            _message = message.Message;
            _rcName = message.RcName;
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
                // The literal must equal the property name exactly, or bound views will not
                // refresh; renaming a property means changing its literal too.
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

        public string NameOfOperation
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

        public string RCName
        {
            get
            {
                return _rcName;
            }
            set
            {
                _rcName = value;
                OnPropertyChanged("RCName");
            }
        }

    }
}
