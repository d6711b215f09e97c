/*
 * Holds the list of PSO row models for a transfer; the list starts empty rather than null.
 */
using System.Collections.Generic;

namespace MELVILIA.AIS.App.ViewModels
{
    public sealed class TransferingToAisViewModel : BaseViewModel
    {
        public TransferingToAisViewModel()
        {
            Psos = new List<PsoViewModel>();
        }
        public List<PsoViewModel> Psos { get; set; }
    }
}
