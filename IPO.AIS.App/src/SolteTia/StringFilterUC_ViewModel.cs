/*
 * Holds the filter tooltip, raising change notifications through `SetPropertyCustom`, for the
 * filter control's bindings.
 */
using EdWpfPack;

namespace SolteTia
{
    internal sealed class StringFilterUC_ViewModel : EdBaseViewModel
    {

        private string _filterToolTip;
        public string FilterToolTip
        {
            get => _filterToolTip;
            set => this.SetPropertyCustom(ref _filterToolTip, value);
        }
    }
}
