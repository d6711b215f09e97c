/*
 * Row view-model for a case listed for adding to a PSO. Only rows whose PsoIndex is null can be
 * checked. ListViewGroupTitle puts each row in the "available" or "already included" group.
 * IsChecked is the only value that changes after construction and the only one that raises
 * PropertyChanged.
 */
using System;

namespace MELVILIA.AIS.App.ViewModels
{
	public sealed class DeloForAddingToPsoVM : BaseViewModel
	{
        public DeloForAddingToPsoVM()
        {
            // Для дизайнера
        }

		public DeloForAddingToPsoVM(int id,string index, string title, int yearBegin, int yearEnd, int? storageYears, string psoIndex)
		{
		    // Every row starts unchecked, whether or not it can be checked.
		    this.IsChecked = false;
            this.Id = id;
			this.Index = index;
			this.Title = title;
			this.YearBegin = yearBegin;
			this.YearEnd = yearEnd;
			this.StorageYears = storageYears;
			this.PsoIndex = psoIndex;
            // Only a null PsoIndex makes the row selectable. Any non-null index counts as already
            // being in a PSO.
            this.CanCheckForPso = psoIndex is null;
            this.ListViewGroupTitle = this.CanCheckForPso
		        ? "Доступно для выбора"
		        : "Уже включены в ПСО";
		}

        public string ListViewGroupTitle { get; }

        public bool CanCheckForPso { get; }

        private bool _isChecked;

        /// <summary>
        /// Raises PropertyChanged so that a bound checkbox and any selection logic watching this
        /// row stay in step.
        /// </summary>
        public bool IsChecked
        {
            get => this._isChecked;
            set
            {
                this._isChecked = value;
                this.OnPropertyChanged();
            }
        }

        public int Id { get; }
		public string Index { get; }
		public string Title { get; }
		public int YearBegin { get; }
		public int YearEnd { get; }
		public int? StorageYears { get; }
		public string PsoIndex { get; }
	}
}
