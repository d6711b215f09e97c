/*
 * Code-behind for an about panel whose handlers open external targets with Process.Start. The
 * e-mail text block is turned into an escaped mailto URI, the web-site text block's text is passed
 * as it is, and the five document links each call OpenDoc with a two-digit prefix. OpenDoc
 * searches a Docs folder under the application's base directory and starts a file only when
 * exactly one file matches that prefix; in every other case it shows a warning dialog.
 */
using SolteTia.CommonUI;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MELVILIA.AIS.App.Views.AppControls.TabsControls
{
    /// <summary>
    /// Interaction logic for Tab000_AboutApplicationUC.xaml
    /// </summary>
    public partial class Tab000_AboutApplicationUC : UserControl
    {
        #region Constructors

        public Tab000_AboutApplicationUC()
        {
            InitializeComponent();
        }

        #endregion

        #region Private Methods

        private void OpenDoc(string docPrefix)
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Docs");
            if (Directory.Exists(dir))
            {
                // The pattern accepts any extension, so "01" matches 01.pdf or 01.docx. No match
                // and two or more matches (01.pdf and 01.doc together, say) both fall through to
                // the warning.
                var fileList = Directory.GetFiles(dir, docPrefix + ".*");
                if (fileList.Length == 1)
                {
                    Process.Start(fileList[0]);
                    return;
                }
            }
            DialogFactory.ShowWarning("Файл не найден.", "Предупреждение");
        }

        #endregion

        #region Event Handlers

        private void emailTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            string uriString = "mailto:" + emailTextBlock.Text;
            // Escaping turns characters such as spaces in the address into a form allowed in a URI
            // before the string is handed to Process.Start.
            uriString = Uri.EscapeUriString(uriString);
            Process.Start(uriString);
        }

        private void webSiteTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The displayed text is itself the target, so editing the text in the XAML changes
            // what the click opens.
            Process.Start(webSiteTextBlock.Text);
        }

        private void doc00Link_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The link handlers differ only in the prefix, so a new link also needs a file with
            // its own prefix in the Docs folder.
            OpenDoc("00");
        }

        private void doc01Link_MouseUp(object sender, MouseButtonEventArgs e)
        {
            OpenDoc("01");
        }

        private void doc02Link_MouseUp(object sender, MouseButtonEventArgs e)
        {
            OpenDoc("02");
        }

        private void doc03Link_MouseUp(object sender, MouseButtonEventArgs e)
        {
            OpenDoc("03");
        }

        private void doc04Link_MouseUp(object sender, MouseButtonEventArgs e)
        {
            OpenDoc("04");
        }

        #endregion
    }
}
