// STAND-IN: replaces WPFFolderBrowser (not served here). The folder dialog hands on to the framework's
// WinForms folder browser; FileName is the chosen folder.
namespace WPFFolderBrowser
{
	public class WPFFolderBrowserDialog
	{
		public string InitialDirectory { get; set; }
		public string FileName { get; set; }

		public bool? ShowDialog()
		{
			using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = InitialDirectory ?? string.Empty })
			{
				if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
					return false;
				FileName = dialog.SelectedPath;
				return true;
			}
		}
	}
}
