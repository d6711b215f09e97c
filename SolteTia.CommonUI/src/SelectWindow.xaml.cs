/*
 * Shows a modal list of names and returns the index the user picks. GetSelectedItemIndex fills the
 * list, preselects the first entry and waits in ShowDialog; only the select button gives a true
 * result, so any other close returns -1.
 */
using System.Collections.Generic;
using System.Windows;

namespace SolteTia.CommonUI
{
    /// <summary>
    /// Логика взаимодействия для SelectWindow.xaml
    /// </summary>
    public partial class SelectWindow : Window
    {
        public SelectWindow()
        {
            InitializeComponent();
        }

        public static int GetSelectedItemIndex(string title,List<string> names)
        {
            // With an empty list nothing can be selected, so accepting also returns -1.
            var index = -1;
            var o = new SelectWindow();
            o.Title = title;
            o.elementsListBox.ItemsSource = names;

            if (o.elementsListBox.Items.Count > 0)
                o.elementsListBox.SelectedIndex = 0;

            if (o.ShowDialog() == true)
                index = o.elementsListBox.SelectedIndex;

            return index;
        }

        private void selectButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
