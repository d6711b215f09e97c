/*
 * Builds a registration card PDF by driving a hidden Word instance, and converts signature files
 * from text to binary. The constructor makes sure both output folders exist. CreateForRC extracts
 * two templates through the base class's ExtractTemplate and opens the first one in Word. It then
 * runs the "Start" macro with the card's identifier, kind, head value and both output paths.
 * Finally it closes the document and quits Word without saving. ConvertSigContentFromBase64String
 * strips the PKCS7 armor lines and rewrites the file in place with the decoded bytes.
 */
using EdExtensions;
using SolteTia.TelleNor;
using SolteTia.Extensions;
using SolteTia.Loggers;
using Microsoft.Office.Interop.Word;
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Document = Microsoft.Office.Interop.Word.Document;
using Application = Microsoft.Office.Interop.Word.Application;

namespace SolteTia.Reports
{
    /// <summary>
    /// Формирование отчетов для ДЕЛО
    /// </summary>
    public class RkkReportGenerator : BaseReportService
    {
        /// <summary>
        /// Каталог для сохранения
        /// </summary>
        private readonly string _saveLocation;

        /// <summary>
        /// Каталог для сохранения ошибочных файлов
        /// </summary>
        private readonly string _errorSaveDir;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="saveDirectory">Каталог для сохранения</param>
        /// <param name="errorSaveDir">Каталог для сохранения ошибочных файлов</param>
        public RkkReportGenerator(string saveDirectory, string errorSaveDir)
        {
            // The folders are created before the fields are assigned, so if creation fails the
            // constructor throws and no instance exists.
            if (!Directory.Exists(saveDirectory))
                Directory.CreateDirectory(saveDirectory);

            if (!Directory.Exists(errorSaveDir))
                Directory.CreateDirectory(errorSaveDir);

            _saveLocation = saveDirectory;
            _errorSaveDir = errorSaveDir;
        }

        /// <summary>
        /// Заполняет данными шаблон карточки и сохраняет ее как PDF-документ
        /// </summary>       
        /// <returns>Путь к сформированному файлу</returns>
        public string CreateForRC(DocRcModel rcModel)
        {
            object missing = System.Reflection.Missing.Value;
            var logger = LoggerBase<ArchiveKeepengLogger>.Instance;

            logger.Write("        Выгрузка шаблона RKK.dot", nameof(CreateForRC));
            var templatePath = ExtractTemplate("RKK.dot", false);
            logger.Write($"        Шаблон выгружен: {templatePath}", nameof(CreateForRC));

            // This blocks the calling thread for two seconds between the two template extractions.
            Thread.Sleep(2000);

            logger.Write("        Выгрузка шаблона RKK_data.dot", nameof(CreateForRC));
            var templateDataPath = ExtractTemplate("RKK_data.dot", false);
            logger.Write($"        Шаблон выгружен: {templateDataPath}", nameof(CreateForRC));

            //Сохраняемый файл
            var rkkPdfPath = Path.Combine(_saveLocation, "РКК.pdf");
            logger.Write($"        Путь для сохранения РКК: {rkkPdfPath}", nameof(CreateForRC));

            //Кривой файл
            var rkk2docPath = Path.Combine(_errorSaveDir, "РКК.doc");
            logger.Write($"        Путь для ошибочного РКК: {_errorSaveDir}", nameof(CreateForRC));

            logger.Write("        Создание процесса Word", nameof(CreateForRC));
            // Each call starts its own Word process, which is released again by the Quit call
            // further down.
            var wordApp = new Application();

            //Вид запуска
            wordApp.Visible = false;

            logger.Write("        Открытие шаблона", nameof(CreateForRC));
            var docs = wordApp.Documents;

            //Открытие шаблона
            Document doc = docs.Open(templatePath);

            // The arguments are boxed as object because Application.Run takes its macro arguments
            // as objects. The document kind enum is cast to int first, so the macro receives its
            // numeric value.
            object isn = rcModel.Isn,
                kind = (int)rcModel.DocKind,
                eapiHead = DeloProviderHolder.CurrentProvider.GetEapiHead();

            // The macro gets both target paths, the PDF in the save folder and the .doc in the
            // error folder; this method never writes either file itself.
            wordApp.Run("Start", isn, kind, eapiHead, rkkPdfPath, rkk2docPath);

            logger.Write("        Закрытие документа", nameof(CreateForRC));
            object obIsDontSave = WdSaveOptions.wdDoNotSaveChanges;
            // Closing with wdDoNotSaveChanges discards whatever the macro changed in the opened
            // template.
            doc.Close(ref obIsDontSave, ref missing, ref missing);
            doc = null;

            logger.Write("        Выход из приложения", nameof(CreateForRC));
            obIsDontSave = WdSaveOptions.wdDoNotSaveChanges;
            // Quit uses the same do-not-save option, so any other documents the macro opened are
            // also closed without saving.
            wordApp.Quit(ref obIsDontSave, ref missing, ref missing);
            wordApp = null;

            // The PDF path is returned as built, without checking that the macro actually created
            // the file.
            return rkkPdfPath;
        }
        public static void ConvertSigContentFromBase64String(string sigPath)
        {
            string content = File.ReadAllText(sigPath);
            content = content.Replace("----- BEGIN PKCS7 SIGNED -----", string.Empty);
            content = content.Replace("----- END PKCS7 SIGNED -----", string.Empty);
            content = content.Replace("\r\n", string.Empty);
            content = content.Replace("\r", string.Empty);
            // Example: "----- BEGIN PKCS7 SIGNED -----\r\nTWFu\r\n----- END PKCS7 SIGNED -----"
            // reduces to "TWFu" and is rewritten as 3 bytes. Content that fails the base64 check
            // leaves the file untouched.
            if (content.IsBase64String())
            {
                var sigRt = Convert.FromBase64String(content);
                File.WriteAllBytes(sigPath, sigRt);
            }
        }

        /// <summary>
        /// Проверка объекта на null учитывая DBNull
        /// </summary>
        /// <param name="value">Объект для проверки</param>
        /// <returns>Состояние объекта: true - заполнен, false - пуст</returns>
        private static bool CheckOnNull(object value)
        {
            // Both null and DBNull count as empty; any other value, including an empty string,
            // counts as filled.
            if (value == null)
                return false;
            if (value is DBNull)
                return false;
            return true;
        }
    }
}
