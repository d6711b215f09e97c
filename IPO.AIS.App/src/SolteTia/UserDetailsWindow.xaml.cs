/*
 * Modal user editor. The view model already set as DataContext is initialised with the given id,
 * and the accept button saves through it.
 */
using System;
using System.Security.Principal;
using System.Windows;

namespace SolteTia
{
    /// <summary>
    /// Interaction logic for UserDetailsWindow.xaml
    /// </summary>
    public partial class UserDetailsWindow : Window
    {
        private readonly UserDetailsWindowVM _instance;

        public UserDetailsWindow(Nullable<int> userId)
        {
            InitializeComponent();

            Owner = (Window)AppMainWindow.Instance;

            // The view model must be the DataContext once InitializeComponent has run; otherwise
            // the constructor throws.
            if (this.DataContext is UserDetailsWindowVM)
            {
                _instance = (UserDetailsWindowVM)this.DataContext;

                _instance.InitVM(userId);
            }
            else throw new Exception("DataContext is null");
        }

        private void acceptButton_Click(object sender, RoutedEventArgs e)
        {
            // An empty password box leaves the view model's Password as it was.
            if (!string.IsNullOrEmpty(pBox.Password))
                ((UserDetailsWindowVM)this.DataContext).Password = pBox.Password;

            // If the save fails, the window stays open.
            if (_instance.SaveUser())
                DialogResult = true;

        }
    }
}
