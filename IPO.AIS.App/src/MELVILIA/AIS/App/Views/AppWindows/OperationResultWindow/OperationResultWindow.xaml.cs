using System;
using System.Windows;
using System.Windows.Controls;
using SolteTia.Enums;

namespace MELVILIA.AIS.App.Views.AppWindows.OperationResultWindow
{
  /// <summary>
  /// Окно, информирующее о результате проделанной оператором операции.
  /// </summary>
  public partial class OperationResultWindow
  {
    /// <summary>
    /// Вид журнала, связанного с данной операцией.
    /// </summary>
    private readonly LoggerType loggerType;

    /// <summary>
    /// Инициализация нового экземпляра класса <see cref="OperationResultWindow"/>.
    /// </summary>
    /// <param name="owner">Родительское окно.</param>
    /// <param name="resultWindowKind">Вид результата операции.</param>
    /// <param name="delosCount">Количество выделенных ДЕЛОВ.</param>
    /// <param name="success">Количество успешно обработанных ДЕЛОВ.</param>
    /// <param name="fail">Количество ДЕЛОВ с ошибками.</param>
    /// <param name="error">Количество ДЕЛОВ, при обработке которых возникла критическая ошибка.</param>
    /// <param name="loggerType">Вид логгера.</param>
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

      // Each paired kind shares one branch; the title picks the inner-inventory wording only if
      // the enum name contains "ВО", otherwise the transfer-act wording is used.
      if (resultWindowKind == ResultWindowKind.ПодписаниеЭЦПXmlВО || resultWindowKind == ResultWindowKind.ПодписаниеЭЦПXmlПСО)
      {
        Title = (resultWindowKind.ToString().Contains("ВО")) ? "Подписание ЭЦП XML-документа для внутренней описи" : "Подписание ЭЦП XML-документа для ПСО";
        OperationLabel.Content = Title + " завершено:";
      }

      if (resultWindowKind == ResultWindowKind.ПроверкаЭЦПXmlВО || resultWindowKind == ResultWindowKind.ПроверкаЭЦПXmlПСО)
      {
        Title = (resultWindowKind.ToString().Contains("ВО")) ? "Проверка ЭЦП XML-документа для внутренней описи" : "Проверка ЭЦП XML-документа для ПСО";
        OperationLabel.Content = Title + " завершено:";
      }

      if (resultWindowKind == ResultWindowKind.УдалениеЭЦПXmlВО || resultWindowKind == ResultWindowKind.УдалениеЭЦПXmlПСО)
      {
        Title = (resultWindowKind.ToString().Contains("ВО")) ? "Удаление ЭЦП XML-документа для внутренней описи" : "Удаление ЭЦП XML-документа для ПСО";
        OperationLabel.Content = Title + " завершено:";
      }

      if (resultWindowKind == ResultWindowKind.СозданиеDocxВО || resultWindowKind == ResultWindowKind.СозданиеDocxПСО)
      {
        Title = (resultWindowKind.ToString().Contains("ВО")) ? "Операция формирования актуальной внутренней описи в формате .docx" : "Операция формирования ПСО в формате .docx";
        OperationLabel.Content = (resultWindowKind.ToString().Contains("ВО")) ? $"Формирование актуальной внутренней описи в формате .docx завершено:" : $"Формирование ПСО в формате .docx завершено:";
        // Export windows size height to content and get a fixed width, wider for the
        // inner-inventory text.
        SizeToContent = SizeToContent.Height;

        if (resultWindowKind.ToString().Contains("ВО"))
          Width = 490;
        else
          Width = 350;
      }

      // DocumentDeleted и PsoDocumentDeleted
      if (resultWindowKind == ResultWindowKind.УдалениеXmlПСО || resultWindowKind == ResultWindowKind.УдалениеXmlВО)
      {
        Title = (resultWindowKind.ToString().Contains("ВО")) ? "Удаление XML-документа для внутренней описи" : "Удаление XML-документа для ПСО";
        OperationLabel.Content = Title + " завершено:";
      }

      if (resultWindowKind == ResultWindowKind.СозданиеXMLПСО)
      {
        Title = $"Создание XML-документа для ПСО";
        OperationLabel.Content = Title + " завершено:";
      }

      if (resultWindowKind == ResultWindowKind.УдалениеПСО)
      {
        Title = $"Удаление ПСО";
        OperationLabel.Content = Title + " завершено:";
      }

      // Uploads report only a file count, so the failure and error rows are hidden and the success
      // label is reworded.
      if (resultWindowKind == ResultWindowKind.ВыгрузкаФайловПСО || resultWindowKind == ResultWindowKind.ВыгрузкаФайловВО)
      {
        Title = resultWindowKind.ToString().Contains("ВО") ? "Выгрузка файлов ВО" : "Выгрузка файлов ПСО";
        OperationLabel.Content = Title + " завершена:";
        // Скрытие вьюх с лейблами "Не выгружено" и "Ошибка выгрузки".
        errorBlock.Visibility = Visibility.Collapsed;
        failBlock.Visibility = Visibility.Collapsed;
        // "Выгружено успешно" теперь звучит как "Выгружено".
        successLabel.Content = "выгружено файлов:";
      }

      // The selection label also depends on "ВО" in the enum name, so kinds without it are always
      // described as transfer acts.
      SelecteditemsLabel.Content = resultWindowKind.ToString().Contains("ВО") ? "выделено дел: " : "выделено ПСО: ";
    }

    /// <summary>
    /// Обработка события нажатия на кнопку 'Закрыть'.
    /// </summary>
    /// <param name="sender">Отправитель.</param>
    /// <param name="e">Параметры обработки.</param>
    private void Button_Close_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }

    /// <summary>
    /// Обработка события нажатия на кнопку 'Показать отчет'.
    /// </summary>
    /// <param name="sender">Отправитель.</param>
    /// <param name="e">Параметры обработки</param>
    private void Button_ShowReport_Click(object sender, RoutedEventArgs e)
    {
      // The report window is modeless and opened with the log kind passed to this window.
      ReportWindow reportWindow = new ReportWindow(loggerType);
      reportWindow.Show();
      reportWindow.Activate();
    }
  }
}
