/*
 * Deletes and restores the internal inventories attached to a case record (delo), and deletes
 * their generated DOCX reports, keeping the case's status, inventory link, signer fields and
 * counters in step. DeleteInventoryAsync uses one context and one transaction: it checks the
 * inventory, soft-deletes it or removes it with all its dependent rows, and pushes a new case
 * state through NomenclChanger before committing. RestoreInnventoryAsync undoes a soft delete by
 * copying the inventory's signer and counters back onto the case. DeleteDocx wraps its work in a
 * check-in on the target object, which a finally block deletes.
 */
using SolteTia.Constants;
using SolteTia.Database;
using SolteTia.TelleNor;
using SolteTia.Enums;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace SolteTia
{
    public static class InnInvHelper
    {
        /// <summary>
        /// Deletes the inventory with the given id, physically or logically, inside one
        /// transaction. If any step throws, including the state change call, the transaction is
        /// rolled back and the exception is rethrown to the caller.
        /// </summary>
        public static async Task DeleteInventoryAsync(int innInvId, DeletionKind delKind)
        {
            using (var db = new IPOContextA())
            using (var tr = db.Database.BeginTransaction())
            {
                try
                {
                    // The case is loaded together with the inventory because the check messages
                    // and both delete paths read and change DELO_LIST_ITEM.
                    var innerInventory = db.INNINV_XML_ITEMS.Include(x => x.DELO_LIST_ITEM).FirstOrDefault(x => x.Id == innInvId);
                    CheckDeloBeforeDelete(innerInventory);
                    // The case ISN is captured before deleting, because PhysicalDelete may remove
                    // the case entity itself.
                    var deloIsn = innerInventory.DELO_LIST_ITEM.ISN;

                    if (delKind == DeletionKind.PhysicalDelete)
                        PhysicalDelete(innerInventory, db);
                    else
                        LogicalDelete(innerInventory, db);

                    // The state change runs before Commit, so if it fails the deletion is rolled
                    // back too.
                    await NomenclChanger.ChangeDeloStateAsync(deloIsn, DeloState.AK25_21_fromAktIND);

                    tr.Commit();
                }
                catch (Exception ex)
                {
                    tr.Rollback();
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Makes a logically deleted inventory the case's actual inventory again. Throws if the
        /// case or the inventory is missing, or if the case already has an actual inventory
        /// (IDXmlInInv has a value).
        /// </summary>
        public static async Task RestoreInnventoryAsync(int deloId, int innInvId)
        {
            using (var context = new IPOContextA())
            {
                // LinkedInnInvXml is eagerly loaded and searched, so an inventory id that belongs
                // to another case is reported as not found.
                var delo = context.DELO_LIST_ITEMS.Include("LinkedInnInvXml").FirstOrDefault(x => x.Id == deloId);
                if (delo == null)
                {
                    throw new Exception("Дело не найдено в БД. Возможно его уже удалили. Обновите таблицу с внутренними описями.");
                }
                var innInv = delo.LinkedInnInvXml.FirstOrDefault(x => x.Id == innInvId);
                if (innInv == null) throw new Exception("Выбранная опись не найдена в БД. Возможно её уже удалили. Обновите таблицу с внутренними описями.");

                if (delo.IDXmlInInv.HasValue)
                {
                    throw new Exception("В деле уже есть актуальная внутренняя опись. Выполнение операции возможно только после ее удаления. Обратитесь к системному технологу ИПО.");
                }

                innInv.IsDeleted = false;
                innInv.CHANGE_DATE = DateTime.Now;
                innInv.CHANGE_WHO = AppVariables.CurrentUserId;

                // Points the case back at this inventory as its actual one.
                delo.ActualInnInv = innInv;

                delo.Status = DeloItemStatusKind.AIS_Ok;
                delo.StatusDate = DateTime.Now;
                delo.CHANGE_DATE = DateTime.Now;
                delo.CHANGE_WHO = AppVariables.CurrentUserId;

                // Signer, date range and counts are copied from the inventory. These are the same
                // fields that LogicalDelete and PhysicalDelete reset on the case.
                delo.CreatorFio = innInv.CreatorFio;
                delo.CreatorPos = innInv.CreatorPos;
                delo.SignDate = innInv.SignDate;

                delo.AmountED = innInv.CountDoc;
                delo.AmountFile = innInv.CountFile;
                delo.VolumeED = innInv.CountVolumeDoc;
                delo.BeginAkDocsTs = innInv.BeginAkDocsTs;
                delo.EndAkDocsTs = innInv.EndAkDocsTs;

                // Changes are saved before the state change call and without an explicit
                // transaction, so the restore stays saved even if that call throws.
                context.SaveChanges();

                await NomenclChanger.ChangeDeloStateAsync(delo.ISN, DeloState.AK15);
            }
        }

        /// <summary>
        /// Blocks deletion of a protected inventory or one already marked deleted. The messages
        /// read the case number and title, so DELO_LIST_ITEM must already be loaded.
        /// </summary>
        private static void CheckDeloBeforeDelete(INNINV_XML_ITEM innerInventory)
        {
            if (innerInventory.IsProtected)
                throw new Exception($"Внутренняя опись дела № {innerInventory.DELO_LIST_ITEM.NumberIndex} «{innerInventory.DELO_LIST_ITEM.Title}» имеет защиту от удаления. Удаление внутренней описи невозможно.");

            if (innerInventory.IsDeleted)
                throw new Exception($"В деле № {innerInventory.DELO_LIST_ITEM.NumberIndex} «{innerInventory.DELO_LIST_ITEM.Title}» отсутствует актуальная внутренняя опись.");
        }

        /// <summary>
        /// Soft delete: the inventory row stays but is flagged IsDeleted. The case loses its link
        /// through IDXmlInInv, gets status AIS_Error, and has its signer and date range set to null
        /// and its counters set to zero. The changes are then saved, and RestoreInnventoryAsync can
        /// undo them later.
        /// </summary>
        private static void LogicalDelete(INNINV_XML_ITEM innerInventory, IPOContext context)
        {
            innerInventory.DELO_LIST_ITEM.IDXmlInInv = null;
            innerInventory.DELO_LIST_ITEM.Status = DeloItemStatusKind.AIS_Error;
            innerInventory.DELO_LIST_ITEM.StatusDate = DateTime.Now;

            innerInventory.DELO_LIST_ITEM.CHANGE_DATE = DateTime.Now;
            innerInventory.DELO_LIST_ITEM.CHANGE_WHO = DatabaseLogic.CurrentUser.Id;

            innerInventory.DELO_LIST_ITEM.CreatorFio = null;
            innerInventory.DELO_LIST_ITEM.CreatorPos = null;
            innerInventory.DELO_LIST_ITEM.SignDate = null;
            innerInventory.DELO_LIST_ITEM.BeginAkDocsTs = null;
            innerInventory.DELO_LIST_ITEM.EndAkDocsTs = null;
            innerInventory.DELO_LIST_ITEM.AmountED = 0;
            innerInventory.DELO_LIST_ITEM.AmountFile = 0;
            innerInventory.DELO_LIST_ITEM.VolumeED = 0;
            innerInventory.IsDeleted = true;

            innerInventory.CHANGE_DATE = DateTime.Now;
            innerInventory.CHANGE_WHO = DatabaseLogic.CurrentUser.Id;

            context.SaveChanges();
        }

        /// <summary>
        /// Hard delete: first loads every dependent entity, then removes them from the leaves up.
        /// For each document XML item that means signatures, files, languages and generated file
        /// content, then the document XML items themselves. Next come the inventory's generated
        /// file and DOCX report data, and finally the inventory. The IPO_FILE entities themselves
        /// are not removed here.
        /// </summary>
        private static void PhysicalDelete(INNINV_XML_ITEM innerInventory, IPOContext context)
        {
            LoadAllDependencies(innerInventory, context);

            foreach (var docXml in innerInventory.DocXmls)
            {
                foreach (var docFile in docXml.DocFiles)
                {
                    context.DOC_FILES_EDSES.RemoveRange(docFile.Edses);
                }
                context.DOC_FILES.RemoveRange(docXml.DocFiles);
                context.DOC_LANGUAGES.RemoveRange(docXml.DocLang);
                context.IPO_FILES_EDSES.RemoveRange(docXml.GeneratedIpoFile.Edses);
                context.IPO_FILES_CONTENTS.Remove(docXml.GeneratedIpoFile.FileContent);
            }
            context.DOC_XML_ITEMS.RemoveRange(innerInventory.DocXmls);

            if (innerInventory.GeneratedIpoFile != null)
            {
                context.IPO_FILES_EDSES.RemoveRange(innerInventory.GeneratedIpoFile.Edses);
                context.IPO_FILES_CONTENTS.Remove(innerInventory.GeneratedIpoFile.FileContent);
            }
            if (innerInventory.DocxReport != null)
            {
                context.IPO_FILES_EDSES.RemoveRange(innerInventory.DocxReport.Edses);
                context.IPO_FILES_CONTENTS.Remove(innerInventory.DocxReport.FileContent);
            }


            context.INNINV_XML_ITEMS.Remove(innerInventory);

            // This first save runs before the case is read again and its remaining linked
            // inventories are counted.
            context.SaveChanges();

            // If the case has no linked inventories left, it is removed. Otherwise it is unlinked
            // from the inventory, marked AIS_Error, has its signer fields and counters reset, and
            // has InInvCount reduced by one, for example from 3 to 2.
            var delo = context.DELO_LIST_ITEMS.Where(x => x.Id == innerInventory.DELO_LIST_ITEMID).FirstOrDefault();
            if (delo != null && delo.LinkedInnInvXml.Count == 0)
            {
                context.DELO_LIST_ITEMS.Remove(delo);
            }
            else
            {
                delo.Status = DeloItemStatusKind.AIS_Error;
                delo.StatusDate = DateTime.Now;
                delo.IDXmlInInv = null;
                delo.CHANGE_DATE = DateTime.Now;
                delo.CHANGE_WHO = DatabaseLogic.CurrentUser.Id;
                delo.InInvCount -= 1;
                delo.CreatorFio = null;
                delo.CreatorPos = null;
                delo.SignDate = null;
                delo.BeginAkDocsTs = null;
                delo.EndAkDocsTs = null;
                delo.AmountED = 0;
                delo.AmountFile = 0;
                delo.VolumeED = 0;
            }
            context.SaveChanges();
        }

        /// <summary>
        /// Attaches the inventory and explicitly loads each navigation that PhysicalDelete removes,
        /// so its removal loops work on filled collections and references.
        /// </summary>
        private static void LoadAllDependencies(INNINV_XML_ITEM innerInventory, IPOContext context)
        {
            context.INNINV_XML_ITEMS.Attach(innerInventory);
            context.Entry(innerInventory).Reference(x => x.DocxReport).Load();
            context.Entry(innerInventory).Reference(x => x.GeneratedIpoFile).Load();
            context.Entry(innerInventory).Collection(x => x.DocXmls).Load();

            // The inventory's optional files are loaded only when they exist, while each
            // document's generated file is loaded in every case.
            if (innerInventory.GeneratedIpoFile != null)
            {
                context.Entry(innerInventory.GeneratedIpoFile).Reference(x => x.FileContent).Load();
                context.Entry(innerInventory.GeneratedIpoFile).Collection(x => x.Edses).Load();
            }

            if (innerInventory.DocxReport != null)
            {
                context.Entry(innerInventory.DocxReport).Reference(x => x.FileContent).Load();
                context.Entry(innerInventory.DocxReport).Collection(x => x.Edses).Load();
            }

            foreach (var docXml in innerInventory.DocXmls)
            {
                context.Entry(docXml).Collection(x => x.DocFiles).Load();
                context.Entry(docXml).Collection(x => x.DocLang).Load();
                context.Entry(docXml).Reference(x => x.GeneratedIpoFile).Load();

                foreach (var docFile in docXml.DocFiles)
                {
                    context.Entry(docFile).Collection(x => x.Edses).Load();
                }

                context.Entry(docXml.GeneratedIpoFile).Reference(x => x.FileContent).Load();
                context.Entry(docXml.GeneratedIpoFile).Collection(x => x.Edses).Load();
            }
        }

        /// <summary>
        /// Removes the DOCX content and its signatures for a PSO XML item (isPso true) or an
        /// inventory XML item, chosen by xmlId, while objectId is the object the check-in is taken
        /// on. Returns false with error filled from CheckIn.GetError when the check-in check fails.
        /// Returns false when no item matches, and true after saving.
        /// </summary>
        public static bool DeleteDocx(int objectId, int xmlId, bool isPso, out string error)
        {
            using (var context = new IPOContextA())
            {
                // error starts empty, so the success and not-found returns leave it as an empty
                // string.
                error = string.Empty;
                var checkInOk = isPso ? CheckIn.CheckCheckIn(CheckInTargetType.PSO, objectId, context)
                                      : CheckIn.CheckCheckIn(CheckInTargetType.IN_INV, objectId, context);
                if (!checkInOk)
                {
                    error = isPso ? CheckIn.GetError(CheckInTargetType.PSO, objectId, context)
                                  : CheckIn.GetError(CheckInTargetType.IN_INV, objectId, context);

                    return false;
                }
                try
                {
                    // Once the check-in is created, the finally block below deletes it on every
                    // exit from this try, including exceptions.
                    CheckIn.CreateCheckIn(isPso ? OperationType.PsoDocxDelete : OperationType.InInvDocxDelete, objectId, isPso ? CheckInTargetType.PSO : CheckInTargetType.IN_INV, context);

                    // Both branches are cast to object so one variable can hold either type. The
                    // Include paths, built from nameof, eagerly load the DOCX file's content and
                    // signatures that are removed below.
                    object item = !isPso ? context.INNINV_XML_ITEMS.Include(nameof(INNINV_XML_ITEM.DocxReport) + "." + nameof(IPO_FILE.FileContent))
                                                                   .Include(nameof(INNINV_XML_ITEM.DocxReport) + "." + nameof(IPO_FILE.Edses))
                                                                   .FirstOrDefault(x => x.Id == xmlId) as object
                                         : context.PSO_XML_ITEMS.Include(nameof(PSO_XML_ITEM.DocxFile) + "." + nameof(IPO_FILE.FileContent))
                                                                .Include(nameof(PSO_XML_ITEM.DocxFile) + "." + nameof(IPO_FILE.Edses))
                                                                .FirstOrDefault(x => x.Id == xmlId) as object;

                    // A null result matches neither pattern and falls through to return false.
                    if (item is PSO_XML_ITEM psoxXml)
                    {
                        context.IPO_FILES_EDSES.RemoveRange(psoxXml.DocxFile.Edses);
                        context.IPO_FILES_CONTENTS.Remove(psoxXml.DocxFile.FileContent);

                        context.SaveChanges();
                        return true;
                    }
                    if (item is INNINV_XML_ITEM inInvXml)
                    {
                        context.IPO_FILES_EDSES.RemoveRange(inInvXml.DocxReport.Edses);
                        context.IPO_FILES_CONTENTS.Remove(inInvXml.DocxReport.FileContent);

                        context.SaveChanges();
                        return true;
                    }

                    return false;
                }
                finally
                {
                    CheckIn.DeleteCheckIn(objectId, isPso ? CheckInTargetType.PSO : CheckInTargetType.IN_INV);
                }
            }
        }
    }
}
