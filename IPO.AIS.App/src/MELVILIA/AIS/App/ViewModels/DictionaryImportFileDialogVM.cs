/*
 * Imports one document dictionary (languages, types or classes, numbered 1 to 3) from an XML file
 * chosen by the user. The Load command checks that the file exists and then starts LoadDict on a
 * worker thread. LoadDict takes one of two paths. LoadAll adds only records whose code is not yet
 * stored. LoadWithActualization first deletes every existing record and then adds or actualizes
 * each record from the file. Both paths validate the file through LoadDocument and turn each XML
 * record into an item view model through the parser that refOnMethodsCreate holds for the selected
 * dictionary. All UI changes from the worker thread go through the application dispatcher.
 */
using SolteTia.CommonUI;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Xml;

namespace MELVILIA.AIS.App.ViewModels
{
    using Views.AppControls.TabsViewModels;
    using SolteTia.Database;

    internal class DictionaryImportFileDialogVM : BaseViewModel
    {
        /// <summary>
        /// Maps the dictionary number (1, 2, 3) to its record parser. Both load paths look up
        /// selectedDictionary here, so a number with no entry throws KeyNotFoundException during
        /// import.
        /// </summary>
        private Dictionary<int, CreateDelegate> refOnMethodsCreate;

        /// <summary>
        /// Set by the owner of the dialog and invoked on the UI thread once the import ends, on
        /// success and on failure alike.
        /// </summary>
        public Action close;
        private Tab090_DictionariesUC_ViewModel vm;

        #region Загрузка данных из файла
        private string _fileName;

        /// <summary>
        /// Matches a string made up wholly of the digits 0 to 9, with at least one digit.
        /// </summary>
        private Regex num = new Regex("^[0-9]+$");
        /// <summary>
        /// Matches a string made up wholly of characters in the Cyrillic range from А to я, with at
        /// least one character.
        /// </summary>
        private Regex symb = new Regex(@"^[А-я]+$");

        /// <summary>
        /// Filled by LoadAll. A value of -1 means the file was rejected and nothing was added.
        /// </summary>
        private int addedRecords = 0;

        private int selectedDictionary = 0;
        /// <summary>
        /// Record count supplied by the caller before the import, shown as the "before" figure in
        /// the actualization summary.
        /// </summary>
        private int totalRecords = 0;

        /// <summary>
        /// The two import modes. LoadDict checks AddWithActualization first, so it wins when both
        /// flags are true.
        /// </summary>
        private bool _onlyAddNewRecords = true;
        public bool OnlyAddNewRecords { get => _onlyAddNewRecords; set { _onlyAddNewRecords = value; OnPropertyChanged("OnlyAddNewRecords"); } }
        private bool _addWithActualization = false;
        public bool AddWithActualization { get => _addWithActualization; set { _addWithActualization = value; OnPropertyChanged("AddWithActualization"); } }

        private string _selectedPath = String.Empty;
        public string SelectedPath { get => _selectedPath; set { _selectedPath = value; OnPropertyChanged("SelectedPath"); } }

        private bool _isEnabled =true;
        public bool IsEnabled { get => _isEnabled; set { _isEnabled = value; OnPropertyChanged("IsEnabled"); } }

        /// <summary>
        /// The dictionary number picks the prompt text shown in FileName and fixes which parser and
        /// type check apply. A number other than 1, 2 or 3 leaves FileName null.
        /// </summary>
        public DictionaryImportFileDialogVM(int selectedDictionary, int totalRecords, int totalDeleted, Tab090_DictionariesUC_ViewModel vm)
        {
            this.selectedDictionary = selectedDictionary;
            this.totalRecords = totalRecords;
            this.vm = vm;

            if (selectedDictionary == 1)
            {
                _fileName = "Путь к файлу DocLanguage.xml";
            }

            if (selectedDictionary == 2)
            {
                _fileName = "Путь к файлу DocType.xml";
            }

            if (selectedDictionary == 3)
            {
                _fileName = "Путь к файлу DocClass.xml";
            }

            refOnMethodsCreate = new Dictionary<int, CreateDelegate>();
            refOnMethodsCreate.Add(1, CreateLang);
            refOnMethodsCreate.Add(2, CreateType);
            refOnMethodsCreate.Add(3, CreateClass);
        }

        public string FileName { get => _fileName; set { _fileName = value; OnPropertyChanged("FileName"); } }

        private RelayCommand _selectFile;
        /// <summary>
        /// Lets the user pick a single .xml file. SelectedPath changes only when the dialog returns
        /// true, so cancelling keeps the previous path.
        /// </summary>
        public RelayCommand SelectFile => _selectFile ?? (_selectFile = new RelayCommand(() =>
        {
            VistaOpenFileDialog openFileDialog = new VistaOpenFileDialog();
            openFileDialog.Filter = "Файлы XML | *.xml";
            openFileDialog.Multiselect = false;
            bool? result = openFileDialog.ShowDialog();
            if (result == true)
            {
                SelectedPath = openFileDialog.FileName;
            }
        }));

        private RelayCommand _load;
        /// <summary>
        /// Runs the import on a new thread so the window stays responsive while records are
        /// written. The command returns at once, without waiting for the thread.
        /// </summary>
        public RelayCommand Load => _load ?? (_load = new RelayCommand(() =>
        {
            if (File.Exists(SelectedPath))
            {
                Thread t = new Thread(LoadDict);
                t.Start();
            }
            else
            {
                DialogFactory.ShowWarning("Файл не найден.", "Предупреждение");
            }
        }));

        /// <summary>
        /// Worker-thread body. It disables the dialog, runs the chosen load path, then uses the
        /// dispatcher to show a summary, re-enable the dialog and close it.
        /// </summary>
        private void LoadDict()    
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                IsEnabled = false;
            });

            bool result = false;

            // If neither mode is set, result stays false, no summary is shown, and the dialog is
            // still re-enabled and closed.
            if(AddWithActualization)
            {
                result = LoadWithActualization();
            }
            else if(OnlyAddNewRecords)
            {
                // LoadAll returns -1 when LoadDocument rejects the file; any other count,
                // including 0, counts as success.
                addedRecords = LoadAll();
                if (addedRecords != -1)
                    result = true;
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                // Any dictionary number other than 1 or 2 is named as the class dictionary in the
                // message.
                var dict = selectedDictionary == 1 ? "Языки документов" : selectedDictionary == 2 ? "Виды документов" : "Классы документов";
                if(OnlyAddNewRecords && result)
                    DialogFactory.ShowInfo($"Добавление новых записей в справочник ИПО {dict} выполнено успешно:\r\n      добавлены новые записи - {addedRecords}", "Загрузка данных из файла");
                else if(result)
                {
                    // The tab view model is refreshed first so that TotalRecords and TotalDeleted
                    // give the counts after the import.
                    vm.Refresh();
                    var total = vm.TotalRecords;
                    var deleted = vm.TotalDeleted;
                    DialogFactory.ShowInfo($"Актуализация записей в справочнике ИПО {dict} выполнена успешно:\r\n      было записей - {this.totalRecords}\r\n      стало записей – {total}\r\n      записи удалены логически – {deleted}", "Загрузка данных из файла");
                }

                IsEnabled = true;
                // Reached whether or not the import succeeded, so the dialog closes after an error
                // message as well.
                close?.Invoke();
            });
        }

        private bool LoadWithActualization()
        {
            // The file is validated before anything is deleted, so a rejected file leaves the
            // stored dictionary untouched.
            if (!LoadDocument(SelectedPath, out string errors, out XmlNodeList data))
            {
                DialogFactory.ShowError(errors, "Ошибка");
                return false;
            }

            // Every existing record is deleted before the file is applied. Stored records whose
            // code is absent from the file stay deleted, and each record in the file is then added
            // or actualized.
            ClearDictionary();

            foreach (XmlNode node in data)
            {
                var item = refOnMethodsCreate[selectedDictionary].Invoke(node);
                // Records that fail parsing or format checks are skipped without any message.
                if (item == null)
                {
                    continue;
                }

                item.AddOrActualizeToDataBase(item.Code, item.Code_Num, item.Name, item.Note);
            }

            return true;
        }

        private int LoadAll()
        {
            if (!LoadDocument(SelectedPath, out string errors, out XmlNodeList data))
            {
                DialogFactory.ShowError(errors, "Ошибка");
                return -1;
            }

            var addCounter = 0;

            foreach (XmlNode node in data)
            {
                var item = refOnMethodsCreate[selectedDictionary].Invoke(node);
                if (item == null)
                {
                    continue;
                }

                // A true result from CheckCodeInDB(code, true) is the case the details dialog
                // treats as an unused code. For example, a file with 5 valid records, 2 of whose
                // codes are already stored, adds 3 and returns 3.
                if (item.CheckCodeInDB(item.Code, true))
                {
                    item.AddToDataBase(item.Code, item.Code_Num, item.Name, item.Note);
                    addCounter++;
                }
            }

            return addCounter;
        }

        /// <summary>
        /// Expects a root element with a Type child and a Data child, where each child of Data is
        /// one record. On failure it returns false with a message in errors and leaves data null.
        /// </summary>
        private bool LoadDocument(string filePath, out string errors, out XmlNodeList data)
        {
            errors = String.Empty;
            data = null;
            try
            {
                XmlDocument document = new XmlDocument();
                document.Load(filePath);
                var xmlType = document.DocumentElement.SelectSingleNode("Type");

                if (xmlType == null)
                {
                    errors += "В файле не найден тип справочника.";
                    return false;
                }

                var type = xmlType.InnerText;
                // Stops the import when the file's declared type does not belong to the dictionary
                // chosen in the tab.
                if(!CheckTypeOfLoadingFile(type))
                {
                    errors += "Выбранный тип справочника не совпадает с типом справочника указанном в файле.";
                    return false;
                }

                var xmlData = document.DocumentElement.SelectSingleNode("Data");
                // A Data element with no children is rejected the same way as a missing one.
                if (xmlData == null || xmlData.ChildNodes.Count == 0)
                {
                    errors += "В файле не найдено ни одной записи.";
                    return false;
                }

                data = xmlData.ChildNodes;
                return true;
            }
            catch (FileNotFoundException)
            {
                errors += "Файл не найден.";
                return false;
            }
            catch
            {
                errors += "Произошла ошибка.";
                return false;
            }
        }

        private delegate DictionaryItemVM CreateDelegate(XmlNode xmlNode);

        /// <summary>
        /// A language record needs Name, a Code_Num of exactly three digits and a Code of exactly
        /// three Cyrillic letters. For example, Code_Num "045" passes and "45" fails. A missing
        /// child element makes SelectSingleNode return null, and the resulting exception is caught,
        /// so the record yields null and is skipped.
        /// </summary>
        private DictionaryItemVM CreateLang(XmlNode xmlNode)
        {
            try
            {
                var name = xmlNode.SelectSingleNode("Name").InnerText;
                var codeNum = xmlNode.SelectSingleNode("Code_Num").InnerText;
                var code = xmlNode.SelectSingleNode("Code").InnerText;
                if(name == null || ((codeNum == null || !num.IsMatch(codeNum) || codeNum.Length != 3) || (code == null || (!symb.IsMatch(code) || code.Length != 3))))
                {
                    return null;
                }
                var item = new DOC_LANGUAGE_CL_ITEM();
                item.Name = name;
                item.Code = code;
                item.Code_Num = codeNum;
                item.IsDeleted = false;
                return new DictionaryLangVM(item);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A type record reads its numeric code from the Code element and needs exactly three
        /// digits. The value is stored in Code, with no Code_Num.
        /// </summary>
        private DictionaryItemVM CreateType(XmlNode xmlNode)
        {
            try
            {
                var name = xmlNode.SelectSingleNode("Name").InnerText;
                var codeNum = xmlNode.SelectSingleNode("Code").InnerText;
                if (name == null || (codeNum == null || (!num.IsMatch(codeNum) || codeNum.Length != 3)))
                {
                    return null;
                }
                var item = new DOC_TYPE_CL_ITEM();
                item.Name = name;
                item.Code = codeNum;
                item.IsDeleted = false;
                return new DictionaryTypeVM(item);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A class record needs a Code of two or four digits. For example, "12" and "1234" pass,
        /// while "123" is rejected.
        /// </summary>
        private DictionaryItemVM CreateClass(XmlNode xmlNode)
        {
            try
            {
                var name = xmlNode.SelectSingleNode("Name").InnerText;
                var codeNum = xmlNode.SelectSingleNode("Code").InnerText;
                if (name == null || (codeNum == null || (!num.IsMatch(codeNum) || (codeNum.Length != 2 && codeNum.Length != 4))))
                {
                    return null;
                }
                var item = new DOC_CLASS_CL_ITEM();
                item.Name = name;
                item.Code = codeNum;
                item.IsDeleted = false;
                return new DictionaryClassVM(item);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Compares the file's Type text, lowercased, against a word stem fixed for each dictionary
        /// number. Because this is a substring match, longer wording that contains the stem is also
        /// accepted. A null value or an unknown dictionary number returns false.
        /// </summary>
        private bool CheckTypeOfLoadingFile(string nameOfType)
        {
            if (nameOfType != null)
            {
                if (selectedDictionary == 1)
                {
                    if (nameOfType.ToLower().Contains("язык"))
                        return true;
                }
                if (selectedDictionary == 2)
                {
                    if (nameOfType.ToLower().Contains("вид"))
                        return true;
                }
                if (selectedDictionary == 3)
                {
                    if (nameOfType.ToLower().Contains("клас"))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Calls Delete on every record that GetAllRecords returns for the selected dictionary, one
        /// at a time.
        /// </summary>
        private void ClearDictionary()
        {
            var itemsToDelete = DictionaryItemVM.GetAllRecords(selectedDictionary);
            foreach (var item in itemsToDelete)
            {
                item.Delete();
            }
        }
        #endregion
    }
}
