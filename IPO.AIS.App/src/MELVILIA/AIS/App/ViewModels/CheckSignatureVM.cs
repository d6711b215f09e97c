/*
 * Wraps a list of signature check results in an observable collection that a bound view can
 * display.
 */
using SolteTia.TelleNor;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace MELVILIA.AIS.App.ViewModels
{
    public class CheckSignatureVM : BaseViewModel
    {
        private ObservableCollection<CheckSignatureModel> checkSignatureModels;

        public CheckSignatureVM(List<CheckSignatureModel> checkSignatureModels) 
        {
            // The list's items are copied into a new collection here, so later changes to the
            // caller's list do not show up; a null list throws.
            this.checkSignatureModels = new ObservableCollection<CheckSignatureModel>(checkSignatureModels);
        }

        public ObservableCollection<CheckSignatureModel> SignatureModels 
        { 
            get 
            { 
                return this.checkSignatureModels; 
            } 
        }
    }
}
