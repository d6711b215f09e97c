/*
 * Builds .docx reports and wraps them as IPO_FILE objects: an inner inventory for a delo, and a
 * PSO inventory from the delo XML items stored in the database. Reports are generated in the
 * system temp folder and then read back into memory as file content. CreateDocxForPSO adds its new
 * content and file entities to the given context without saving, whereas CreateDocxForDelo touches
 * no context. CanCreateDocx checks an item before either; for PSO items it also records a
 * check-in.
 */
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.Reports;
using System;
using System.IO;
using System.Linq;

namespace MELVILIA.AIS.App
{
    public static class ObjectsCreator
	{
		#region Static Methods

		/// <summary>
		/// Rows are numbered from 1 in the order of DocXmls. Any failure is rethrown as a plain
		/// Exception that keeps only the original message.
		/// </summary>
		public static IPO_FILE CreateDocxForDelo(DELO_LIST_ITEM SelectedDelo, INNINV_XML_ITEM lastActualInnInv)
		{
			try
			{
				// Строки отчета
				int indexInInv = 1;
				var rows = new InnerInventoryV1ReportTable();
				foreach (var doc in lastActualInnInv.DocXmls)
				{
					rows.AddRow(indexInInv, doc.CreateTs, doc.Title, doc.FileCount, doc.VolumeFileDocument, doc.HashED, doc.NoteED);
					indexInInv++;
				}

				// Формируем файл
				string fileName = string.Format("Вн_опись [{0}] за [{1:yyyy}-{2:yyyy}] [{3}].docx",
												SelectedDelo.NumberIndex, SelectedDelo.OpenTs, SelectedDelo.ClosedTs,
												lastActualInnInv.IndexInDelo);
				// As an example, NumberIndex "12", OpenTs in 2019, ClosedTs in 2021 and
				// IndexInDelo 3 give the name "Вн_опись [12] за [2019-2021] [3].docx".
				string outFolder = Path.GetTempPath();
				var dg = new DocxReportGenerator(outFolder);
				string path = dg.CreateFor_InnerInventory(
					fileName,
					SelectedDelo.NumberIndex,
					SelectedDelo.AmountED,
					SelectedDelo.AmountFile,
					(decimal) SelectedDelo.VolumeED,
					SelectedDelo.CreatorPos,
					SelectedDelo.CreatorFio,
					DateTime.Now,
					rows);

				// The whole generated file is loaded into memory, and FileSize is taken from the
				// same path.
				var content = new IPO_FILE_CONTENT
				{
					Content = File.ReadAllBytes(path)
				};
				var ifile = new IPO_FILE
				{
					FileContent = content,
					FileSize = new FileInfo(path).Length,
					FullFileName = fileName,
					FileType = IpoFileTypeKind.InnInvDocx
				};
				return ifile;
			}
			catch (Exception ex)
			{
				throw new Exception("Возникла ошибка при формировании .docx файла внутренней описи: " + ex.Message + " Файл .docx не сформирован.");
			}
		}

        public static IPO_FILE CreateDocxForPSO(IPOContext db, PSO_XML_ITEM psox)
		{
			// This is null when there are no licence items.
			var orgName = db.LICENCE_ITEMS.FirstOrDefault()?.OrgName;

			var sre = new DocxReportGenerator(Path.GetTempPath());
			var rows = new EDocInventoryV1ReportTable();
			// Loads without change tracking only the delo items linked to this PSO XML item,
			// compared by Id.
			var listDelos = db.DELO_XML_ITEMS.AsNoTracking().Where(x => x.PsoXml.Id == psox.Id).ToList();
			foreach (var delo in listDelos)
			{
				var dates = $"{delo.BeginAkDocsTs.ToShortDateString()}-{delo.EndAkDocsTs.ToShortDateString()}";
				// A missing StorageTime is passed as 0.
				int storageTime = delo.StorageTime ?? 0;
				// For permanent storage, AddRow7 omits the storage time column. The final argument
				// of CreateFor_EDocOpis tells the generator about the same permanent layout.
				if (psox.StoreAttribute == StoreAttributeKind.PERMANENT)rows.AddRow7(delo.IndexInInventory, delo.NumberIndex, delo.Title, dates,
					delo.AmountED, delo.VolumeED, delo.Note);
				else rows.AddRow(delo.IndexInInventory, delo.NumberIndex, delo.Title, dates,
					delo.AmountED, delo.VolumeED, storageTime, delo.Note);
			}
			string path = sre.CreateFor_EDocOpis(
				orgName, psox.DepName,
				psox.UtverdilPos, psox.UtverdilFIO, psox.UtverdilEdsDat,
				psox.NumberIndex, psox.Title, psox.Year, psox.NumberKeeping,
				psox.BeginDeloNumber, psox.EndDeloNumber,
				psox.SostavilPos, psox.SostavilFIO, psox.SostavilEdsDat,
				psox.EK_Department, psox.EK_Date, psox.EK_Number,
				psox.NumberKeeping,
				psox.Send_Post, psox.Send_FIO, psox.Send_Date,
				psox.NumberKeeping,
				psox.Accept_Post, psox.Accept_FIO, psox.Accept_Date,
				psox.EPK, rows, psox.StoreAttribute == StoreAttributeKind.PERMANENT);

			var content = new IPO_FILE_CONTENT();
			// The entities are added to the context before their fields are filled in. Persisting
			// them is left to the caller.
			db.IPO_FILES_CONTENTS.Add(content);
			content.Content = File.ReadAllBytes(path);
			var ifile = new IPO_FILE();
			db.IPO_FILES.Add(ifile);
			ifile.FileContent = content;
			ifile.FileSize = new FileInfo(path).Length;
			// For example, NumberIndex "5", Year 2020 and NumberXmlInPSO 2 give "ПСО [5] за [2020]
			// [2].docx".
			ifile.FullFileName = $"ПСО [{psox.NumberIndex}] за [{psox.Year}] [{psox.NumberXmlInPSO}].docx";
			ifile.FileType = IpoFileTypeKind.PsoDocx;
			return ifile;
		}

		/// <summary>
		/// Returns false with a message when the object is null, holds no actual XML or inner
		/// inventory, or already has a report. For a type other than PSO_LIST_ITEM or
		/// DELO_LIST_ITEM it returns false with an empty error.
		/// </summary>
		public static bool CanCreateDocx(object checkableObject, out string error)
		{
			error = string.Empty;
			if (checkableObject == null)
			{
				error = "Обьект на найден в БД. Возможно он уже удален.";
				return false;
			}

			if(!(checkableObject is PSO_LIST_ITEM) && !(checkableObject is DELO_LIST_ITEM)) return false;

			//Проверка записи на возможность обработки
			var objId = checkableObject is PSO_LIST_ITEM ?
				((PSO_LIST_ITEM)checkableObject).Id :
				((DELO_LIST_ITEM)checkableObject).ISN;
			var checkType = checkableObject is PSO_LIST_ITEM ? CheckInTargetType.PsoId : CheckInTargetType.ISNDelo;
			var operType = checkableObject is PSO_LIST_ITEM ? OperationType.Формирование_ПСО_в_формате_docx : OperationType.Формирование_внутренней_описи_в_формате_docx;
			// The check-in applies only to PSO items, and it is created here, before the later
			// checks. It therefore stays in place even if those checks return false.
			if (checkableObject is PSO_LIST_ITEM)
				if (CheckIn.CheckCheckIn(checkType, objId))
				{
					CheckIn.CreateCheckIn(operType, objId, checkType);
				}
				else
				{
					error = CheckIn.GetError(checkType, objId);
					return false;
				}
			#region Проверка: на наличие актуального ХМЛ
			// The PSO case uses ActualXml and the delo case uses ActualInnInv. The cast to object
			// lets the two branches of the conditional share one type.
			if ((checkableObject is PSO_LIST_ITEM ? ((PSO_LIST_ITEM)checkableObject).ActualXml : (object)((DELO_LIST_ITEM)checkableObject).ActualInnInv) == null)
			{
				if (checkableObject is PSO_LIST_ITEM)
				{
					error = "Проверка: В ПСО отсутствует или не сформирован актуальный XML-документ.";
				}
				if (checkableObject is DELO_LIST_ITEM)
				{
					error = "Проверка: внутренняя опись логически удалена.Дальнейшее выполнение операции невозможно.";
				}
				return false;
			}
			#endregion
			#region Проверка: на наличие актуальной доки
			// This line is reached only when the earlier check found an actual XML or inner
			// inventory, so reading its report property cannot hit a null parent.
			var hasActualReport = checkableObject is PSO_LIST_ITEM ? ((PSO_LIST_ITEM)checkableObject).ActualXml.DocxFile : (object)((DELO_LIST_ITEM)checkableObject).ActualInnInv.DocxReport;
			if (hasActualReport != null)
			{
				error = "Для данной описи уже сформирован файл в формате .docx.";
				return false;
			}
			#endregion
			return true;
		}
		#endregion Static Methods
	}
}
