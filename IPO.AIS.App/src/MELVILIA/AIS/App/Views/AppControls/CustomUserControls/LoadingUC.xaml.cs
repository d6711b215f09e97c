using System.Windows.Controls;

namespace MELVILIA.AIS.App.Views.AppControls.CustomUserControls
{
    /// <summary>
    /// Interaction logic for LoadingUC.xaml
    /// </summary>
    public partial class LoadingUC : UserControl
    {
        /// <summary>
        /// Markup-only loading indicator; no logic behind it.
        /// </summary>
        public LoadingUC()
        {
            InitializeComponent();
        }
    }
}
