/*
 * Holds two check flags that choose which signatures to delete and derives from them whether the
 * delete button is active.
 */
namespace MELVILIA.AIS.App.ViewModels
{
    public class DeleteSignatureSelectVM : BaseViewModel
    {

        private bool isDeleteAproveEds = true;
        public bool IsDeleteAproveEds 
        {
            get 
            {
                return isDeleteAproveEds;
            }
            set
            {
                isDeleteAproveEds = value;
                this.OnPropertyChanged("IsDeleteAproveEds");
                // IsActiveDeleteButton has no backing field, so each flag setter also raises its
                // change; without that, a bound button would keep its old enabled state.
                this.OnPropertyChanged("IsActiveDeleteButton");
            }
        }

        private bool isDeleteCreatorEds = true;

        public bool IsDeleteCreatorEds 
        {
            get
            {
                return isDeleteCreatorEds;
            }
            set
            {
                isDeleteCreatorEds = value;
                this.OnPropertyChanged("IsDeleteCreatorEds");
                this.OnPropertyChanged("IsActiveDeleteButton");
            }
        }

        public bool IsActiveDeleteButton
        {
            get 
            { 
                // True when at least one flag is set; with both cleared it gives false and the
                // button is disabled.
                return this.IsDeleteCreatorEds || this.IsDeleteAproveEds; 
            }
        }
    }
}
