/*
 * Shows one case record, which DeloDetailsWindowVM looks up by its ISN, and hands that view model
 * a delegate that closes this window.
 */
using System.Windows;

namespace MELVILIA.AIS.App.Views.AppWindows
{
    public partial class DeloDetailsWindow : Window
    {
        public DeloDetailsWindow(Window owner, int deloIsn, string title, bool isEdit = false)
        {
            InitializeComponent();

            Owner = owner;
            DataContext = new DeloDetailsWindowVM(deloIsn, 
                new System.Action(() =>
                {
                    Close();
                }));
            // Edit mode unlocks the two text fields and shows the buttons panel; otherwise the
            // window stays read-only.
            if (isEdit)
            {
                CommentTextBox.IsReadOnly = false;
                СharacteristicTextBox.IsReadOnly = false;
                ButtonsStackPanel.Visibility = Visibility.Visible;
            }
            Title = title;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
