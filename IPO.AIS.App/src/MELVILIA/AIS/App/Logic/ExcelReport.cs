using System.Diagnostics;

namespace MELVILIA.AIS.App.Logic
{
    /// <summary>
    /// Отчет Excel, который сохраняется в заданный при создании файл
    /// </summary>
    public class ExcelReport : Excel
    {
        private readonly string _path;

        public ExcelReport(string path, string sheetName) : base(sheetName)
        {
            _path = path;
        }

        /// <summary>
        /// Заголовок списка документов дела
        /// </summary>
        public void AddHeaderForRc()
        {
            AddRow("Вид документа", "№ в деле", "Рег. №", "Дата", "Содержание", "Корреспондент", "Гриф",
                   "Электронный", "Ссылки", "Файлы ссылок", "Файлы без ЭЦП", "Аннотация для ВО");
        }

        public void AddRowRC(string docKind, int numInKeep, string freeNum, string docDate, string annotat, string correspondent,
                             string grif, string eSymbol, string refDocNumSymbol, int refFileNum, string hasNonEcpFile, string inInvAnnotation)
        {
            AddRow(docKind, numInKeep, freeNum, docDate, annotat, correspondent, grif, eSymbol, refDocNumSymbol, refFileNum, hasNonEcpFile, inInvAnnotation);
        }

        /// <summary>
        /// Сохраняет отчет; при open = true открывает его программой, связанной с xlsx
        /// </summary>
        public bool Close(bool open)
        {
            Save(_path);
            Close();
            if (open)
                Process.Start(_path);
            return true;
        }
    }
}
