/*
 * Shows the last block of a log file chosen by logger type, one line per list item. LoadReport
 * scans the file backwards byte by byte for a blank line, reads everything after it as UTF-8,
 * splits it into lines, and drops empty lines. If no blank line is found, the whole file is shown.
 * A message is shown instead when the file does not exist.
 */
using SolteTia.Constants;
using SolteTia.Enums;
using System;
using System.IO;
using System.Text;
using System.Windows;

namespace SolteTia
{
	/// <summary>
	/// Логика взаимодействия для ReportWindow.xaml
	/// </summary>
	public partial class ReportWindow : Window
    {
        private string logFilePath;
        public ReportWindow(LoggerType loggerType)
		{
			InitializeComponent();
            // Plain concatenation with AppFolders.Folder_LOGS, so the relative path must fit that
            // folder string.
            logFilePath = loggerType.GetLoggerPath();
            LoadReport();
		}   
        private void LoadReport()
        {
            string fullPathToLogFile = AppFolders.Folder_LOGS + logFilePath;
            if (File.Exists(fullPathToLogFile))
            {

                int symbCarNewLine = 10;
                int symbEnter = 13;
                bool bScan = true;
                FileStream fs = File.OpenRead(fullPathToLogFile);

                // Scanning starts at the end of the file and moves back one byte per step.
                fs.Position = fs.Length;
                while (bScan && fs.Position > 0)
                {
                    fs.Position -= 1;
                    int readb = fs.ReadByte();
                    fs.Position -= 1;
                    // On LF, the byte two positions earlier is checked. For the bytes a CR LF CR
                    // LF b, the LF at index 4 finds LF at index 2, and the position becomes 5, so
                    // only "b" is read.
                    if (readb == symbCarNewLine && fs.Position >= 3)
                    {
                        fs.Position -= 2;
                        readb = fs.ReadByte();
                        fs.Position -= 2;
                        if (readb == symbCarNewLine || readb == symbEnter)
                        {
                            fs.Position += 4;
                            bScan = false;
                        }
                    }
                }

                // The position is either just after the blank line or 0 when none was found.
                byte[] bytes = new byte[fs.Length - fs.Position];
                fs.Read(bytes, 0, bytes.Length);
                fs.Dispose();
                string textLogs = Encoding.UTF8.GetString(bytes);
                string[] logLines = textLogs.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string line in logLines)
                {
                    ReportList.Items.Add(line);
                }
            }
            else
            {
                ReportList.Items.Add("Не существует файл лога для отображения");
            }
        }
    }

}
