/*
 * Displays the last entry of a log file chosen by logger type. It seeks backwards from the end of
 * the file to a blank-line boundary, decodes the bytes after it as UTF-8 and adds each non-empty
 * line to the list.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using EdExtensions;
using SolteTia.Enums;
using SolteTia.Constants;

namespace MELVILIA.AIS.App.Views.AppWindows
{
    /// <summary>
    /// Логика взаимодействия для ReportWindow.xaml
    /// </summary>
    public partial class ReportWindow : Window
    {
        public ReportWindow(LoggerType loggerType)
        {
            InitializeComponent();

            // The file name comes from the logger type's description and must be set before
            // LoadReport reads it.
            logFilePath = loggerType.GetDescription();
            LoadReport();
        }

        private readonly string logFilePath;

        private void LoadReport()
        {
            // The name is appended to the folder string by plain concatenation, not Path.Combine.
            string path = AppFolders.Folder_LOGS + logFilePath;

            if (File.Exists(path))
            {
                const byte N = 10;          //кодконец строки UNIX
                const byte R = 13;          //кодконец строки  WIN, MAC 
                var lastLineIsNotReaded = true;

                using (FileStream fs = File.OpenRead(path))
                {
                fs.Position = fs.Length;

                while (lastLineIsNotReaded && fs.Position > 0)
                {
                    fs.Position--;
                    var _byte = fs.ReadByte();
                    fs.Position--;
                    // Example: with "...\r\n\r\nabc" the final LF sits at index k and the byte at
                    // k-2 is CR, so the position ends at k+1 and only "abc" is read; with no such
                    // boundary the scan reaches 0 and the whole file is read.
                    if (_byte == N && fs.Position >= 3)
                    {
                        fs.Position -= 2;
                        _byte = fs.ReadByte();
                        fs.Position -= 2;
                        if (_byte == N || _byte == R)
                        {
                            fs.Position += 4; //пропускам 2 байта "конец строки" и 1 байт "начала строки" и байт "начало значимой информации"
                            lastLineIsNotReaded = false;
                        }
                    }
                }

                byte[] buffer = new byte[fs.Length - fs.Position];

                fs.Read(buffer, 0, buffer.Length);
                string text = Encoding.UTF8.GetString(buffer);

                // Empty entries are dropped, so blank lines do not appear in the list.
                var splittedText = text.Split(
                        new[] { "\r\n", "\r", "\n" },
                        StringSplitOptions.RemoveEmptyEntries
                    );

                foreach (var line in splittedText)
                {
                    ReportList.Items.Add(line);
                }
                }
            }
            else
            {
                ReportList.Items.Add("Не существует файл лога для отображения");
            }
        }
    }
}
