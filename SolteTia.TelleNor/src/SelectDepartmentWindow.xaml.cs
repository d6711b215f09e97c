/*
 * Dialog where the user picks a department from a list and types a year. The caller reads
 * SelectedDepartment and SelectedYear once DialogResult is true.
 */
using SolteTia.CommonUI;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace SolteTia.TelleNor
{
    /// <summary>
    /// Выбор подразделения и года
    /// </summary>
    public partial class SelectDepartmentWindow : Window
    {
        public SelectDepartmentWindow(Window owner, List<DepartmentModel> departments, int year, string selectedDue)
        {
            InitializeComponent();
            Owner = owner;
            departmentsListBox.ItemsSource = departments;
            // Preselects the department whose DUE equals selectedDue, otherwise the first one;
            // with an empty list nothing is selected.
            departmentsListBox.SelectedItem = departments.FirstOrDefault(x => x.DUE == selectedDue) ?? departments.FirstOrDefault();
            yearTextBox.Text = year.ToString();
            SelectedYear = year;
        }

        /// <summary>
        /// Stays null until a click on the select button passes both checks.
        /// </summary>
        public DepartmentModel SelectedDepartment { get; private set; }

        public int SelectedYear { get; private set; }

        private void selectButton_Click(object sender, RoutedEventArgs e)
        {
            // Both checks run before any property changes, so a rejected click keeps the earlier
            // values and leaves the window open.
            if (!int.TryParse(yearTextBox.Text, out int year))
            {
                DialogFactory.ShowWarning("Введите год числом.");
                return;
            }
            if (!(departmentsListBox.SelectedItem is DepartmentModel department))
            {
                DialogFactory.ShowWarning("Выберите подразделение.");
                return;
            }
            SelectedYear = year;
            SelectedDepartment = department;
            // When the window was opened with ShowDialog, setting DialogResult closes it.
            DialogResult = true;
        }
    }
}
