/*
 * Builds .docx reports and wraps their bytes as IPO_FILE records: one is an inner inventory for a
 * case (delo) and the other an inventory for a PSO XML item. Both methods fill a report table row
 * by row and let DocxReportGenerator write the document into the system temp folder. They then
 * read the returned file back into an IPO_FILE_CONTENT attached to a new IPO_FILE of type DOCX.
 * CanCreateDocx tests whether a list item is eligible: it accepts only PSO_LIST_ITEM or
 * DELO_LIST_ITEM and records a check-in for PSOs. It refuses when the actual XML or inner
 * inventory is missing or already has a docx.
 */
using System;
using System.IO;
using System.Linq;
using EdExtensions;
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.Extensions;
using SolteTia.Loggers;
using SolteTia.Reports;

namespace SolteTia
{
    public static class ObjectsCreator
    {
        #region STATIC
        /// <summary>
        /// Builds the inner-inventory docx for a case from the document rows of lastActualInnInv.
        /// The result is not added to any context, and any failure is rethrown as a new Exception
        /// whose message includes e.GetRootMessage().
        /// </summary>
        public static IPO_FILE CreateDocxForDelo(DELO_LIST_ITEM SelectedDelo, INNINV_XML_ITEM lastActualInnInv)
        {

            try
            {
                // Row numbers start at 1 and follow the order of DocXmls.
                int j = 1;
                var inner = new InnerInventoryV1ReportTable();
                foreach (var item in lastActualInnInv.DocXmls)
                {
                    inner.AddRow(j,
                        item.CreateTs,
                        item.Title,
                        item.FileCount,
                        item.VolumeFileDocument,
                        item.HashED,
                        item.NoteED);
                    ++j;
                }
                // Only the years of the open and close dates appear in the name. For example,
                // index 12-3, opened in 2018, closed in 2020, with inner inventory 4, gives
                // [12-3], [2018-2020] and [4] in the brackets.
                string conText = string.Format("Вн_опись [{0}] за [{1:yyyy}-{2:yyyy}] [{3}].docx",
                    SelectedDelo.NumberIndex,
                    SelectedDelo.OpenTs,
                    SelectedDelo.ClosedTs,
                    lastActualInnInv.IndexInDelo
                );

                // The generator writes into the system temp folder. The returned path is read back
                // below, so the file must still exist at that point.
                var EDocInv_Gen = new DocxReportGenerator(Path.GetTempPath());

                string inn_inv_path = EDocInv_Gen.CreateFor_InnerInventory(conText,
                    SelectedDelo.NumberIndex,
                    SelectedDelo.AmountED,
                    SelectedDelo.AmountFile,
                    (decimal)SelectedDelo.VolumeED,
                    SelectedDelo.CreatorPos,
                    SelectedDelo.CreatorFio,
                    DateTime.Now,
                    inner
                );
                IPO_FILE_CONTENT fileContent = new IPO_FILE_CONTENT();
                fileContent.Content = File.ReadAllBytes(inn_inv_path);

                IPO_FILE modelFile = new IPO_FILE();
                modelFile.FileContent = fileContent;
                // The size is taken from the file on disk, matching the bytes just read.
                modelFile.FileSize = new FileInfo(inn_inv_path).Length;
                modelFile.FullFileName = conText;
                modelFile.FileType = IpoFileTypeKind.DOCX;
                return modelFile;
            }
            catch (Exception e)
            {
                throw new Exception("Возникла ошибка при формировании .docx файла внутренней описи: " + e.GetRootMessage() + " Файл .docx не сформирован.");
            }
        }
        /// <summary>
        /// Unlike the case variant, this method has no try/catch. It reads the organisation name
        /// from the first LICENCE_ITEMS row, which is null when the table is empty.
        /// </summary>
        public static IPO_FILE CreateDocxForPSO(IPOContext db, PSO_XML_ITEM psox)
        {
                string orgName = db.LICENCE_ITEMS.FirstOrDefault()?.OrgName;

                var EDocInv_Gen = new DocxReportGenerator(
                    Path.GetTempPath()
                    );
                var rows = new EDocInventoryV1ReportTable();
                // Loads, without change tracking, every DELO_XML_ITEMS row whose PsoXml has the
                // same Id as psox.
                var docXmls = db.DELO_XML_ITEMS.AsNoTracking().Where(x => x.PsoXml.Id == psox.Id).ToList();
                foreach (var item in docXmls)
                {
                    // The date range text joins the two short dates with a hyphen, and a null
                    // StorageTime is passed as 0.
                    var beginEndDates = item.BeginAkDocsTs.ToShortDateString() + '-' + item.EndAkDocsTs.ToShortDateString();
                    var storeTime = item.StorageTime != null ? item.StorageTime.Value : 0;
                    // Permanent-storage inventories use the seven-value row without a storage
                    // period; every other kind also passes storeTime.
                    if (psox.StoreAttribute == StoreAttributeKind.Permanent)
                        rows.AddRow7(item.IndexInInventory,
                            item.NumberIndex,
                            item.Title,
                            beginEndDates,
                            item.AmountED,
                            item.VolumeED, item.Note);
                    else
                        rows.AddRow(item.IndexInInventory,
                            item.NumberIndex,
                            item.Title,
                            beginEndDates,
                            item.AmountED,
                            item.VolumeED,
                            storeTime, item.Note);
                }
                // The last argument tells the generator whether the inventory is permanent,
                // matching the row layout chosen above; NumberKeeping is passed three times.
                var contentFile = EDocInv_Gen.CreateFor_EDocOpis(
                    orgName,
                    psox.DepName,
                    psox.UtverdilPos,
                    psox.UtverdilFIO,
                    psox.UtverdilEdsDat,
                    psox.NumberIndex,
                    psox.Title,
                    psox.Year, psox.NumberKeeping, psox.BeginDeloNumber, psox.EndDeloNumber,
                    psox.SostavilPos,
                    psox.SostavilFIO,
                    psox.SostavilEdsDat,
                    psox.EK_Department,
                    psox.EK_Date,
                    psox.EK_Number,
                    psox.NumberKeeping,
                    psox.Send_Post,
                    psox.Send_FIO,
                    psox.Send_Date,
                    psox.NumberKeeping,
                    psox.Accept_Post,
                    psox.Accept_FIO,
                    psox.Accept_Date,
                    psox.EPK,
                    rows,
                    psox.StoreAttribute == StoreAttributeKind.Permanent);

                IPO_FILE_CONTENT fileContent = new IPO_FILE_CONTENT();
                // Both entities are added to db before their values are set. Nothing is saved
                // here; persisting them is left to whoever saves db.
                db.IPO_FILES_CONTENTS.Add(fileContent);
                fileContent.Content = File.ReadAllBytes(contentFile);
                IPO_FILE modelFile = new IPO_FILE();
                db.IPO_FILES.Add(modelFile);

                modelFile.FileContent = fileContent;
                modelFile.FileSize = new FileInfo(contentFile).Length;
                modelFile.FullFileName = $"ПСО [{psox.NumberIndex}] за [{psox.Year}] [{psox.NumberXmlInPSO}].docx";
                modelFile.FileType = IpoFileTypeKind.DOCX;
        
                return modelFile;
        }
        /// <summary>
        /// Returns true only when the item may get a docx, and on false the error explains why. For
        /// an argument of another type or for null, the error stays empty.
        /// </summary>
        public static bool CanCreateDocx(object checkableObject, out string error)
        {
            error = string.Empty;
            if (!((checkableObject is PSO_LIST_ITEM) || (checkableObject is DELO_LIST_ITEM)))
                return false;
            if (checkableObject == null)
            {
                error = "Обьект на найден в БД. Возможно он уже удален.";
                return false;
            }

            // PSOs are keyed by Id and cases by ISN; the check-in target and the operation type
            // follow the same split.
            var ID = checkableObject is PSO_LIST_ITEM ? (checkableObject as PSO_LIST_ITEM).Id : (checkableObject as DELO_LIST_ITEM).ISN;
            var targetType = checkableObject is PSO_LIST_ITEM ? CheckInTargetType.PSO : CheckInTargetType.Delo;
            var operation = checkableObject is PSO_LIST_ITEM ? OperationType.OD_PSO_CreateDocx : OperationType.OD_FormInnInvDocx;
            // Only PSOs go through the check-in. If CheckCheckIn allows it, a check-in is created
            // at once, before the XML checks below, so it exists even if one of those checks then
            // returns false. Otherwise its error text is returned.
            if (checkableObject is PSO_LIST_ITEM)
                if (CheckIn.CheckCheckIn(targetType, ID))
                {
                    CheckIn.CreateCheckIn(operation, ID, targetType);
                }
                else
                {
                    error = CheckIn.GetError(targetType, ID);
                    return false;
                }
            // A PSO needs an ActualXml and a case needs an ActualInnInv; without one, the matching
            // message is set.
            if ((checkableObject is PSO_LIST_ITEM ? (checkableObject as PSO_LIST_ITEM).ActualXml  as object : (checkableObject as DELO_LIST_ITEM).ActualInnInv) == null)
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
            // An existing DocxFile on the PSO XML, or DocxReport on the inner inventory, means the
            // docx was already made, so the check fails.
            if ((checkableObject is PSO_LIST_ITEM ? (checkableObject as PSO_LIST_ITEM).ActualXml.DocxFile  as object : (checkableObject as DELO_LIST_ITEM).ActualInnInv.DocxReport) != null)
            {
                error = "Для данной описи уже сформирован файл в формате .docx.";
                return false;
            }
            return true;
        }
        #endregion STATIC
    }
}
