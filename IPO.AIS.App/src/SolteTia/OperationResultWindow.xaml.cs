/*
 * Shows the result of a batch operation. The constructor writes the total, success, fail and error
 * counts into labels, then sets the title, caption and layout from the operation kind. Most kinds
 * come in Delos and PSO pairs, and the code picks between their texts by testing the kind's name.
 * A button opens a report window for the logger type passed to the constructor.
 */
using System.Windows;
using SolteTia.Enums;

namespace SolteTia
{
    /// <summary>
    /// Interaction logic for OperationResultWindow.xaml
    /// </summary>
    public partial class OperationResultWindow : Window
    {
        /// <summary>
        /// Kept only so the report button can open a ReportWindow for the same logger type.
        /// </summary>
        private LoggerType loggerType;

        public OperationResultWindow(Window owner, ResultWindowKind resultWindowKind, int delosCount, int success, int fail, int error, LoggerType loggerType)
        {
            InitializeComponent();

            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            DelosCountLabel.Content = delosCount;
            DelosSuccessLabel.Content = success;
            DelosFailLabel.Content = fail;
            DelosErrorLabel.Content = error;
            this.loggerType = loggerType;

            // These are separate ifs rather than else-ifs, but each kind appears in at most one
            // test, so at most one block runs. A kind that none of them matches keeps whatever
            // Title and OperationLabel held before.
            if (resultWindowKind == ResultWindowKind.SignDelosFile || resultWindowKind == ResultWindowKind.SignPSO)
            {
                // Which wording is used depends only on whether the enum member's name contains
                // "Delos"; renaming enum members changes the text.
                Title = (resultWindowKind.ToString().Contains("Delos")) ? "Подписание ЭЦП XML-документа для внутренней описи" : "Подписание ЭЦП XML-документа для ПСО";
                OperationLabel.Content = Title + " завершено:";
            }
            if (resultWindowKind == ResultWindowKind.CheckDelosFile|| resultWindowKind == ResultWindowKind.CheckPSO)
            {
                Title = (resultWindowKind.ToString().Contains("Delos")) ? "Проверка ЭЦП XML-документа для внутренней описи" : "Проверка ЭЦП XML-документа для ПСО";
                OperationLabel.Content = Title + " завершено:";
            }
            if (resultWindowKind == ResultWindowKind.RemoveDelosXmlSigns || resultWindowKind == ResultWindowKind.RemovePsoXmlSigns)
            {
                Title = (resultWindowKind.ToString().Contains("Delos")) ? "Удаление ЭЦП XML-документа для внутренней описи" : "Удаление ЭЦП XML-документа для ПСО";
                OperationLabel.Content = Title + " завершено:";
            }
            // Only the document-forming kinds use a caption that differs from the title, and only
            // they resize the window. Height follows the content, and width is fixed at 490 for
            // the inner-inventory text or 350 for the PSO text.
            if (resultWindowKind == ResultWindowKind.FormDelosDastFile || resultWindowKind == ResultWindowKind.FormPSODastFile)
            {
                Title = (resultWindowKind.ToString().Contains("Delos")) ? "Операция формирования актуальной внутренней описи в формате .docx" : "Операция формирования ПСО в формате .docx";
                OperationLabel.Content = (resultWindowKind.ToString().Contains("Delos")) ? "Формирование актуальной внутренней описи в формате .docx завершено:" : "Формирование ПСО в формате .docx завершено:";
                SizeToContent = SizeToContent.Height;
                if (resultWindowKind.ToString().Contains("Delos")) Width = 490;
                else Width = 350;
            }
            if (resultWindowKind == ResultWindowKind.RemoveDelosDastFile || resultWindowKind == ResultWindowKind.RemovePsoDastFile)
            {
                Title = (resultWindowKind.ToString().Contains("Delos")) ? "Удаление XML-документа для внутренней описи" : "Удаление XML-документа для ПСО";
                OperationLabel.Content = Title + " завершено:";
            }
            // SetPsoXml and RemovePso have no Delos counterpart, so their texts are fixed.
            if (resultWindowKind == ResultWindowKind.SetPsoXml)
            {
                Title = "Создание XML-документа для ПСО";
                OperationLabel.Content = Title + " завершено:";
            }
            if (resultWindowKind == ResultWindowKind.RemovePso)
            {
                Title = "Удаление ПСО";
                OperationLabel.Content = Title + " завершено:";
            }
            // Upload results use a single count, so the error and fail rows are hidden and the
            // success row is relabelled as the number of exported files.
            if (resultWindowKind == ResultWindowKind.UploadDelosFiles || resultWindowKind == ResultWindowKind.UploadPsoFiles)
            {
                Title = (resultWindowKind.ToString().Contains("Delos")) ? "Выгрузка файлов ВО" : "Выгрузка файлов ПСО";
                OperationLabel.Content = Title + " завершена:";
                errorBlock.Visibility = Visibility.Collapsed;
                failBlock.Visibility = Visibility.Collapsed;
                successLabel.Content = "выгружено файлов:";
            }
            // Runs for every kind, including the unlisted ones. Any kind whose name lacks "Delos",
            // such as RemovePso, gets the PSO wording.
            SelecteditemsLabel.Content = (resultWindowKind.ToString().Contains("Delos")) ? "выделено дел: " : "выделено ПСО: ";
        }

        private void Button_Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Button_ShowReport_Click(object sender, RoutedEventArgs e)
        {
            // Each click creates a new modeless report window, so several can be open at once;
            // Activate brings the newest one to the front.
            var reportWindow = new ReportWindow(loggerType);
            reportWindow.Show();
            reportWindow.Activate();
        }
    }
}
