namespace SolteTia
{
    /// <summary>
    /// Окно хода формирования материалов дел.
    /// </summary>
    public partial class PreparingOfCasesProgress : System.Windows.Window
    {
        public PreparingOfCasesProgress()
        {
            // Loads the XAML markup; must run before any element is used.
            InitializeComponent();
        }
    }
}
