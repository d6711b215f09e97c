// STAND-IN: replaces Ookii.Dialogs.Wpf (not served here). The three dialogs the program uses hand on to
// the framework's own dialogs: the WinForms folder browser and the WPF open/save file dialogs.
namespace Ookii.Dialogs.Wpf
{
	public class VistaFolderBrowserDialog
	{
		public string SelectedPath { get; set; }

		public bool? ShowDialog()
		{
			using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = SelectedPath ?? string.Empty })
			{
				if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
					return false;
				SelectedPath = dialog.SelectedPath;
				return true;
			}
		}
	}

	public class VistaOpenFileDialog
	{
		public string Filter { get; set; }
		public bool Multiselect { get; set; }
		public string FileName { get; set; }

		public bool? ShowDialog()
		{
			var dialog = new Microsoft.Win32.OpenFileDialog { Filter = Filter, Multiselect = Multiselect, FileName = FileName ?? string.Empty };
			bool? result = dialog.ShowDialog();
			if (result == true)
				FileName = dialog.FileName;
			return result;
		}
	}

	public class VistaSaveFileDialog
	{
		public string Filter { get; set; }
		public string FileName { get; set; }
		public string DefaultExt { get; set; }
		public bool AddExtension { get; set; }

		public bool? ShowDialog()
		{
			var dialog = new Microsoft.Win32.SaveFileDialog { Filter = Filter, FileName = FileName ?? string.Empty, DefaultExt = DefaultExt, AddExtension = AddExtension };
			bool? result = dialog.ShowDialog();
			if (result == true)
				FileName = dialog.FileName;
			return result;
		}
	}
}
