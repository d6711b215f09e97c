/*
 * Shows the details of one sent packet in a window. The constructor requires the DataContext
 * created by the XAML to be a SentPacketInfoWindowVM, loads the packet into it, collapses every
 * tab header and lets Escape close the window.
 */
using SolteTia.Constants;
using SolteTia.Database;
using SolteTia.Enums;
using System;
using System.Data.Entity;
using System.Windows;
using System.Windows.Input;

namespace SolteTia
{
    /// <summary>
    /// Логика взаимодействия для SentPacketInfoWindow.xaml
    /// </summary>
    public partial class SentPacketInfoWindow : Window
    {
        readonly SentPacketInfoWindowVM _instance;

        public SentPacketInfoWindow(int packetId)
        {
            InitializeComponent();
            // The XAML sets DataContext during InitializeComponent, so this check is only
            // meaningful after that call; any other type throws and the window is not built.
            if (this.DataContext is SentPacketInfoWindowVM vm)
            {
                _instance = vm;
                _instance.InitVM(packetId);
                // Collapsing a TabItem hides only its header, so the user cannot switch pages by
                // hand; which page is selected is left to the view model.
                foreach (System.Windows.Controls.TabItem item in mainTabControl.Items)
                {
                    item.Visibility = System.Windows.Visibility.Collapsed;
                }
                this.PreviewKeyUp += SentPacketInfoWindow_PreviewKeyUp;
            }
            else
            {
                throw new Exception("DataContext не является SentPacketInfoWindowVM.");
            }
        }

        private void SentPacketInfoWindow_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                this.Close();
        }
    }
}
