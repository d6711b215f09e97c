/*
 * Code-behind for a progress window that only loads its XAML-defined layout and adds no behavior.
 */
using System.Windows;

namespace MELVILIA.AIS.App.Views.AppWindows.PreparingOfCasesProgress
{
  /// <summary>
  /// Логика взаимодействия для PreparingOfCasesProgress.xaml
  /// </summary>
  public partial class PreparingOfCasesProgress : Window
  {
    public PreparingOfCasesProgress()
    {
      // Builds the controls declared in the XAML; without this call the window stays empty.
      InitializeComponent();
    }
  }
}
