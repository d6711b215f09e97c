/*
 * Modal window that lists signature check results for one file. The constructor binds a
 * CheckSignatureVM, centres the window on the owner and calls ShowDialog itself, so constructing
 * it blocks until the user closes it.
 */
using System.Collections.Generic;
using System.Windows;
using MELVILIA.AIS.App.ViewModels;
using SolteTia.TelleNor;

namespace MELVILIA.AIS.App.Views.AppWindows
{
    public partial class CheckSignaturesWindow : Window
    {
        public CheckSignaturesWindow(Window owner, List<CheckSignatureModel> checkSignatureModels, string fileName)
        {
            InitializeComponent();
            DataContext = new CheckSignatureVM(checkSignatureModels);

            Owner = owner;

            Title = $"Проверка подписи файла {fileName}";
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowDialog();
        }
    }
}
