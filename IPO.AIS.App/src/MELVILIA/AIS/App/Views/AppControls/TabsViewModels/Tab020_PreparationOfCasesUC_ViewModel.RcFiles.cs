/*
 * Helpers for working with the files attached to a dynamic rc object, which is read only through
 * its Files collection, and for saving those files to disk under names that do not clash. The
 * search methods match each file's Descript exactly or against a regex list. SaveFileBeforeDelete
 * unloads a file into a temporary GUID folder, then moves it into the target folder under a free
 * name chosen by GetSaveFilePath. StopOperations only clears the shared inWork flag.
 */
using EApi;
using SolteTia.Constants;
using SolteTia.Reports;
using MELVILIA.AIS.App.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml.Linq;

namespace MELVILIA.AIS.App.Views.AppControls.TabsViewModels
{
    public sealed partial class Tab020_PreparationOfCasesUC_ViewModel
	{
		/// <summary>
		/// Returns true at the first file whose Descript equals fileName by case-sensitive string
		/// equality. Because rc is dynamic, Files is resolved at runtime, and each item must cast
		/// to Files or the cast throws.
		/// </summary>
		private bool IsFileExistsInRc(dynamic rc, string fileName)
		{
			foreach (var item in rc.Files)
			{
				Files f = (Files)item;
				if (f.Descript == fileName)
					return true;
			}

			return false;
		}


		/// <summary>
		/// Keeps every exact match in rc order, duplicates included, and returns an empty list when
		/// there are none.
		/// </summary>
		private List<Files> SearchFilesInRc(dynamic rc, string fileName)
		{
			List<Files> filesList = new List<Files>();
			foreach (var item in rc.Files)
			{
				Files f = (Files)item;
				if (f.Descript == fileName)
				{
					filesList.Add(f);
				}
			}
			return filesList;
		}

		private List<Files> SearchFilesInRcByConditions(dynamic rc, List<Regex> regexes)
		{
			List<Files> res = new List<Files>();
			foreach (var item in rc.Files)
			{
				Files f = (Files)item;
				string desc = f.Descript;

				foreach (Regex r in regexes)
				{
					if (r.IsMatch(desc))
					{
						res.Add(f);
						// The break stops at the first matching pattern, so a file that matches
						// several patterns is added only once.
						break;
					}
				}

			}
			return res;
		}



		/// <summary>
		/// In both branches folderName is replaced by a full path, and the folder is not created
		/// here. For example, with "Case" and "Case_0" already present, the result is
		/// folderToSave\Case_1.
		/// </summary>
		private void GetSaveFolder(ref string folderName, string folderToSave)
		{
			string tempFolderPath = Path.Combine(folderToSave, folderName);

			bool isCurFolderNameExist = Directory.Exists(tempFolderPath);

			if (isCurFolderNameExist)
			{
				for (int i = 0; i < int.MaxValue; i++)
				{
					tempFolderPath = Path.Combine(folderToSave, folderName + $"_{i}");

					if (Directory.Exists(tempFolderPath))
						continue;
					else
					{
						folderName = tempFolderPath;
						break;
					}
				}
			}
			else
				folderName = tempFolderPath;
		}

		/// <summary>
		/// For example, if "act.rtf" and "act_0.rtf" both exist in the folder, fileName becomes
		/// folder\act_1.rtf.
		/// </summary>
		private static void GetSaveFilePath(ref string fileName, string folderName)
		{
			string tempFileName = Path.Combine(folderName, fileName);
			string extension = Path.GetExtension(fileName);
			string clearName = Path.GetFileNameWithoutExtension(fileName);

			if (File.Exists(tempFileName))
			{
				for (int i = 0; i < int.MaxValue; i++)
				{
					//нужно разделить имя файла и расширение, иначе получится **.rtf_1.rtf
					string newFileName = clearName + $"_{i}" + extension;
					tempFileName = Path.Combine(folderName, newFileName);
					if (File.Exists(tempFileName))
						continue;
					else
					{
						fileName = tempFileName;
						break;
					}
				}
			}
			else
				fileName = tempFileName;
		}

		/// <summary>
		/// Сохранить файл. В случае удачи путь формируется в savedFilePath
		/// </summary>
		/// <param name="file"></param>
		/// <param name="folderPath"></param>
		/// <param name="fileName">Расширение тоже должно быть</param>
		/// <param name="error"></param>
		/// <param name="savedFilePath"></param>
		/// <returns></returns>
		private static bool SaveFileBeforeDelete(Files file, string folderPath,
		string fileName, out string error, out string savedFilePath)
		{
			error = "";
			savedFilePath = "";

			// For a null file, the method returns false and error stays empty.
			if (file != null)
			{
				if (file.Contents is DBNull)
				{
					error = "недостаточно прав для выгрузки";
					return false;
				}//if

				// A fresh GUID subfolder keeps the unloaded file from colliding with anything
				// already in the temp area.
				string tempFolderPath = Path.Combine(AppFolders.Folder_TEMP, Guid.NewGuid().ToString());
				if (!Directory.Exists(tempFolderPath)) //эта проверка на всякий случай
					Directory.CreateDirectory(tempFolderPath);



				if (!Directory.Exists(folderPath))
					Directory.CreateDirectory(folderPath);



				string filePath = fileName;
				// After this call, filePath holds a full path in folderPath under a name that does
				// not yet exist.
				GetSaveFilePath(ref filePath, folderPath);

				//сначала внтуренности во временную папку
				string savedFilePath2 = "";
				bool saveResult = FileUnloader.UnloadSedFileOnDisk(file, tempFolderPath, out savedFilePath2);
				if (!saveResult)
				{
					error = "неудалось выгрузить файл";
				}
				else
				{
					// The temp folder is deleted only after a successful move.
					File.Move(savedFilePath2, filePath);
					Directory.Delete(tempFolderPath, true);
				}

				// Success is judged only by whether a file now exists at the chosen path.
				if (File.Exists(filePath))
				{
					savedFilePath = filePath;
					return true;
				}
				else
					return false;
			}
			else
				return false;
		}

		/// <summary>
		/// Используется для выявления PDF файлов полученных преобразованием в PDF
		/// </summary>
		/// <returns></returns>
		private static List<Regex> GetRegexList()
		{
			// Each pattern matches at the end of the description, ignoring case. For example,
			// "Claim.DOCX.pdf" matches, but "claim.pdf" does not.
			List<Regex> res = new List<Regex>();
			res.Add(new Regex(@"\.odt\.pdf$", RegexOptions.IgnoreCase));
			res.Add(new Regex(@"\.doc\.pdf$", RegexOptions.IgnoreCase));
			res.Add(new Regex(@"\.docx\.pdf$", RegexOptions.IgnoreCase));
			res.Add(new Regex(@"\.rtf\.pdf$", RegexOptions.IgnoreCase));
			res.Add(new Regex(@"\.txt\.pdf$", RegexOptions.IgnoreCase));
			res.Add(new Regex(@"\.pdf\.pdf$", RegexOptions.IgnoreCase));
			res.Add(new Regex(@"\.xls\.pdf$", RegexOptions.IgnoreCase));
			res.Add(new Regex(@"\.xlsx\.pdf$", RegexOptions.IgnoreCase));
			return res;
		}

		#region IStopTabOperations Members

		public void StopOperations()
		{
			inWork = false;
		}

		#endregion
	}
}
