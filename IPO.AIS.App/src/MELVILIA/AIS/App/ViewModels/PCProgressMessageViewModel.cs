/*
 * View-model for one progress message shown during a PC operation. It carries the message kind,
 * case name, operation kind, text and RC name, and each property raises PropertyChanged when set.
 */
using MELVILIA.AIS.App.Models;
using SolteTia.Enums;

namespace MELVILIA.AIS.App.ViewModels
{
	public class PCProgressMessageViewModel : BaseViewModel
	{
		public PCProgressMessageViewModel()
		{
			
		}
		/// <summary>
		/// Writes the backing fields directly, so no change notifications are raised while the
		/// message is copied in.
		/// </summary>
		public PCProgressMessageViewModel(PCProgressMessage message)
		{
            this._messageKind = message.ProgressMessageKind;
			this._nameOfDelo = message.DeloName;
			this._nameOfOperation = message.OperationKind;
			this._message = message.Message;
			this._rcName = message.RcName;
		}

        /// <summary>
        /// Stays None for instances built with the parameterless constructor until it is set.
        /// </summary>
        private ProgressMessageKind _messageKind = ProgressMessageKind.None;
        /// <summary>
        /// Every setter here raises PropertyChanged even when the new value equals the old one.
        /// </summary>
        public ProgressMessageKind MessageKind
        {
            get => this._messageKind;
            set
            {
                _messageKind = value;
                OnPropertyChanged();
            }
        }
        
		private string _nameOfDelo;
		public string NameOfDelo
		{
			get => this._nameOfDelo;
			set
			{
				this._nameOfDelo = value;
				this.OnPropertyChanged();
			}
		}
		private PCOperationKind _nameOfOperation;
		public PCOperationKind NameOfOperation
		{
			get => this._nameOfOperation;
			set
			{
				_nameOfOperation = value;
				OnPropertyChanged();
			}
		}
        private string _message;
		public string Message
		{
			get => this._message;
			set
			{
				this._message = value;
				this.OnPropertyChanged();
			}
		}

		private string _rcName;
		public string RCName
		{
			get => this._rcName;
			set
			{
				this._rcName = value;
				this.OnPropertyChanged();
			}
		}
	}
}
