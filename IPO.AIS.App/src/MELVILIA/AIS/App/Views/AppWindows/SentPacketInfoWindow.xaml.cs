/*
 * Shows details of one sent packet. The view model created in XAML is initialised with the packet
 * id, every tab of the main tab control is collapsed, and Escape closes the window. A DataContext
 * of any other type makes the constructor throw.
 */
namespace MELVILIA.AIS.App.Views.AppWindows
{
    using System.Windows;
    using System.Windows.Controls;
    
    public partial class SentPacketInfoWindow : Window
    {
        private readonly SentPacketInfoWindowViewModel _instance;

        public SentPacketInfoWindow(int packetId)
        {
            InitializeComponent();
            if (DataContext is SentPacketInfoWindowViewModel instance)
            {
                _instance = instance;
                _instance.InitVM(packetId);
                foreach (TabItem item in mainTabControl.Items)
                    item.Visibility = Visibility.Collapsed;
                // PreviewKeyUp tunnels from the window down to the focused element, so Escape
                // closes the window even when a child control has focus.
                this.PreviewKeyUp += SentPacketInfoWindow_PreviewKeyUp;
            }
            else
            {
                throw new System.Exception("DataContext не является SentPacketInfoWindowViewModel.");
            }         
        }

        private void SentPacketInfoWindow_PreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
                this.Close();
        }
    }
}
