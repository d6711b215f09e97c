/*
 * Code-behind for a user control with no logic of its own: the constructor only builds its
 * XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace MELVILIA.AIS.App.Views.AppControls.CustomUserControls
{
    /// <summary>
    /// Логика взаимодействия для DepSelectorUC.xaml
    /// </summary>
    public partial class DepSelectorUC : UserControl
    {
        public DepSelectorUC()
        {
            InitializeComponent();
        }
    }
}
