/*
 * Deletes and restores the inner inventory of a case (delo) and removes docx reports of
 * inventories and PSOs, all through IPOContext. DeleteInventory opens a context and a transaction
 * and validates the inventory with CheckDeloBeforeDelete. It then either marks the inventory
 * deleted or, for a physical delete, loads its whole object graph with LoadAllDependencies and
 * removes it child-first. Both deletion paths clear the inventory data copied onto the case and
 * set the status for a case with no actual inventory, and RestoreInnventory copies that data back.
 * After a successful delete or restore, the case state is also changed through NomenclChanger:
 * opened on delete, closed on restore.
 */
using System.Linq;
using System.Threading.Tasks;
using SolteTia.Constants;
using EdExtensions;
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.TelleNor;
using System;
using System.Data.Entity;

namespace MELVILIA.AIS.App
{
    /// <summary>
    /// Static helpers in which every public method creates and disposes its own IPOContext, so
    /// callers pass ids rather than entities.
    /// </summary>
    public static class InnInvHelper
    {
        /// <summary>
        /// Удаление описи
        /// </summary>
        public static bool DeleteInventory(int innInvId, DeletionKind deleteKind, out string error)
        {
            error = null;

            // The transaction spans both SaveChanges calls of a physical delete, so the removal of
            // the inventory and the update or removal of its case are committed or rolled back
            // together.
            using (var context = new IPOContext())
            using (var trans = context.Database.BeginTransaction())
                try
                {
                    // Include loads the case together with the inventory because the check below
                    // and both delete paths read and modify DELO_LIST_ITEM.
                    var innerInv = context.INNINV_XML_ITEMS.Include(x => x.DELO_LIST_ITEM)
                                                           .FirstOrDefault(x => x.Id == innInvId);
                    if (!CheckDeloBeforeDelete(innerInv, out error))
                        return false;

                    // The case ISN is read before deleting because a physical delete may remove
                    // the case entity altogether when no inventory remains linked to it.
                    var deloIsn = innerInv.DELO_LIST_ITEM.ISN;
                    var result = false;
                    if (deleteKind == DeletionKind.Физически)
                        result = PhysicalDelete(innerInv, context, out error);
                    else
                        result = LogicalDelete(innerInv, context, out error);

                    if (result)
                    {
                        // The case state is switched to Открыто before Commit, so if this call
                        // throws, the catch below rolls back the deletion instead of committing it
                        // without the state change.
                        Task.Run(() => NomenclChanger.ChangeDeloStateAsync(deloIsn, DeloState.Открыто)).GetAwaiter().GetResult();
                        trans.Commit();
                    }
                    else
                        trans.Rollback();

                    return result;
                }
                catch (Exception ex)
                {
                    // Exceptions rethrown by LogicalDelete or PhysicalDelete end up here, so the
                    // error text they set is overwritten with ex.GetRootMessage() and the caller
                    // gets false instead of an exception.
                    trans.Rollback();
                    error = ex.GetRootMessage();
                    return false;
                }
        }

        /// <summary>
        /// Восстановление удаленной описи
        /// </summary>
        public static bool RestoreInnventory(int deloId, int innInvId, out string error)
        {
            // Restore uses no explicit transaction: one SaveChanges persists the inventory and the
            // case together, and then the case state is set to Закрыто.
            using (var context = new IPOContext())
            {
                error = string.Empty;
                var delo = context.DELO_LIST_ITEMS.Include(x => x.LinkedInnInvXml)
                                                  .FirstOrDefault(x => x.Id == deloId);
                // Each of the three checks returns false with its own message and changes nothing.
                if (delo == null)
                {
                    error = "Дело не найдено в БД. Возможно его уже удалили. Обновите таблицу с внутренними описями.";
                    return false;
                }
                var innInv = delo.LinkedInnInvXml.FirstOrDefault(x => x.Id == innInvId);
                if (innInv == null)
                {
                    error = "Выбранная опись не найдена в БД. Возможно её уже удалили. Обновите таблицу с внутренними описями.";
                    return false;
                }
                // IDXmlInInv is set while the case has an actual inventory, and both delete paths
                // reset it to null; restoring over an existing one is refused, so this method
                // never gives a case a second actual inventory.
                if (delo.IDXmlInInv != null)
                {
                    error = "В деле уже есть актуальная внутренняя опись. Выполнение операции возможно только после ее удаления. Обратитесь к системному технологу ИПО.";
                    return false;
                }
                innInv.IsDeleted = false;
                innInv.CHANGE_DATE = DateTime.Now;
                innInv.CHANGE_WHO = AppVariables.CurrentUserId;

                // The inventory becomes the case's actual one again, and the assignments below
                // undo what LogicalDelete cleared by copying the creator, sign date, counts and
                // document time range from the inventory record back onto the case.
                delo.ActualInnInv = innInv;

                // Восстановление состояния дела, если отменили удаление описи
                delo.Status = DeloItemStatusKind.СформXmlДляВнОписи;
                delo.StatusDate = DateTime.Now;
                delo.CHANGE_DATE = DateTime.Now;
                delo.CHANGE_WHO = AppVariables.CurrentUserId;

                delo.CreatorFio = innInv.CreatorFio;
                delo.CreatorPos = innInv.CreatorPos;
                delo.SignDate = innInv.SignDate;
                delo.AmountED = innInv.CountDoc;
                delo.AmountFile = innInv.CountFile;
                delo.VolumeED = innInv.CountVolumeDoc;
                delo.BeginAkDocsTs = innInv.BeginAkDocsTs;
                delo.EndAkDocsTs = innInv.EndAkDocsTs;

                context.SaveChanges();
                // Runs only after SaveChanges succeeds, and an exception from either call
                // propagates to the caller because this method has no catch.
                Task.Run(() => NomenclChanger.ChangeDeloStateAsync(delo.ISN, DeloState.Закрыто)).GetAwaiter().GetResult();
                return true;
            }
        }

        /// <summary>
        /// Expects the case navigation to be loaded, as DeleteInventory does with Include, because
        /// both error messages read its NumberIndex and Title. Protection is checked first, so an
        /// inventory that is both protected and already deleted reports the protection message.
        /// </summary>
        private static bool CheckDeloBeforeDelete(INNINV_XML_ITEM innerInventory, out string error)
        {
            error = string.Empty;

            if (innerInventory.IsProtected)
            {
                error = "Внутренняя опись дела № "
                    + innerInventory.DELO_LIST_ITEM.NumberIndex
                    + " «" + innerInventory.DELO_LIST_ITEM.Title
                    + "» имеет защиту от удаления. Удаление внутренней описи невозможно.";
                return false;
            }
            if (innerInventory.IsDeleted)
            {
                error = "В деле № "
                    + innerInventory.DELO_LIST_ITEM.NumberIndex
                    + " «" + innerInventory.DELO_LIST_ITEM.Title
                    + "» отсутствует актуальная внутренняя опись.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Логическое удаление внутренней описи
        /// </summary>
        private static bool LogicalDelete(INNINV_XML_ITEM innerInventory, IPOContext context, out string error)
        {
            // Soft delete: the inventory row stays with IsDeleted = true so RestoreInnventory can
            // bring it back, while the case loses its link (IDXmlInInv) and the copied inventory
            // data, with counts set to 0 and the rest set to null.
            try
            {
                error = string.Empty;
                innerInventory.DELO_LIST_ITEM.IDXmlInInv = null;
                innerInventory.DELO_LIST_ITEM.Status = DeloItemStatusKind.ВДелеОтсутАктуальВнОпись;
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
                return true;
            }
            catch (Exception ex)
            {
                // The message is recorded and the exception rethrown, so the catch in
                // DeleteInventory rolls back the transaction.
                error = ex.Message;
                throw ex;
            }
        }

        /// <summary>
        /// Физическое удаление внутренней описи
        /// </summary>
        private static bool PhysicalDelete(INNINV_XML_ITEM innerInventory, IPOContext context, out string error)
        {
            // Hard delete that removes everything under the inventory, children before parents:
            // signatures (Edses) before files, files and languages before their doc XML, and doc
            // XMLs before the inventory itself.
            try
            {
                error = string.Empty;
                // Every navigation walked below must be loaded first, and LoadAllDependencies
                // fills them explicitly.
                LoadAllDependencies(innerInventory, context);

                foreach (var xmlItem in innerInventory.DocXmls)
                {
                    foreach (var file in xmlItem.DocFiles)
                    {
                        context.DOC_FILES_EDSES.RemoveRange(file.Edses);
                    }
                    context.DOC_FILES.RemoveRange(xmlItem.DocFiles);
                    context.DOC_LANGUAGES.RemoveRange(xmlItem.DocLang);

                    context.IPO_FILES_EDSES.RemoveRange(xmlItem.GeneratedIpoFile.Edses);
                    context.IPO_FILES_CONTENTS.Remove(xmlItem.GeneratedIpoFile.FileContent);
                }
                context.DOC_XML_ITEMS.RemoveRange(innerInventory.DocXmls);

                // The inventory's own generated file and docx report are optional, hence the null
                // checks.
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
                // The inventory removal is saved before the case is looked up and its remaining
                // linked inventories are counted.
                context.SaveChanges();

                // Если не осталось внутренних описей с этим Idxml, то удаляем и само дело
                var delo = context.DELO_LIST_ITEMS.Where(x => x.Id == innerInventory.DELO_LIST_ITEMID)
                                                  .FirstOrDefault();
                // A case with no linked inventories left is removed. Otherwise it is reset the
                // same way as in LogicalDelete and InInvCount drops by one, for example from 3 to
                // 2.
                if (delo != null && delo.LinkedInnInvXml.Count == 0)
                {
                    context.DELO_LIST_ITEMS.Remove(delo);
                }
                else
                {
                    delo.Status = DeloItemStatusKind.ВДелеОтсутАктуальВнОпись;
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
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                throw ex;
            }
        }

        /// <summary>
        /// Explicitly loads the object graph that PhysicalDelete removes. This covers the
        /// inventory's docx report and generated file with their content and signatures. For each
        /// doc XML it also loads its files (each with signatures), its languages, and its generated
        /// file with content and signatures.
        /// </summary>
        private static void LoadAllDependencies(INNINV_XML_ITEM innerInventory, IPOContext context)
        {
            // Attach makes the inventory tracked by this context so that Entry(...).Load can fill
            // its navigations.
            context.INNINV_XML_ITEMS.Attach(innerInventory);

            context.Entry(innerInventory).Reference(x => x.DocxReport).Load();
            context.Entry(innerInventory).Reference(x => x.GeneratedIpoFile).Load();
            context.Entry(innerInventory).Collection(x => x.DocXmls).Load();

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

            foreach (var xmlItem in innerInventory.DocXmls)
            {
                context.Entry(xmlItem).Collection(x => x.DocFiles).Load();
                context.Entry(xmlItem).Collection(x => x.DocLang).Load();
                context.Entry(xmlItem).Reference(x => x.GeneratedIpoFile).Load();

                foreach (var file in xmlItem.DocFiles)
                {
                    context.Entry(file).Collection(x => x.Edses).Load();
                }

                // Unlike the inventory-level files above, this is not null-checked: each doc XML
                // is expected to have a generated file, and PhysicalDelete relies on the same.
                context.Entry(xmlItem.GeneratedIpoFile).Reference(x => x.FileContent).Load();
                context.Entry(xmlItem.GeneratedIpoFile).Collection(x => x.Edses).Load();
            }
        }

        /// <summary>
        /// objectId is the check-in target (a PSO id when isPso is true, otherwise a case ISN),
        /// while xmlId selects the PSO or inventory XML record whose docx signatures and content
        /// are removed.
        /// </summary>
        public static bool DeleteDocx(int objectId, int xmlId, bool isPso, out string error)
        {
            using (var context = new IPOContext())
            {
                error = string.Empty;
                // If CheckCheckIn returns false, GetError supplies the message and the method
                // returns before creating a check-in or touching any data.
                var checkIn = isPso ? CheckIn.CheckCheckIn(CheckInTargetType.PsoId, objectId, context)
                                    : CheckIn.CheckCheckIn(CheckInTargetType.ISNDelo, objectId, context);
                if (!checkIn)
                {
                    error = isPso ? CheckIn.GetError(CheckInTargetType.PsoId, objectId, context)
                                  : CheckIn.GetError(CheckInTargetType.ISNDelo, objectId, context);
                    return false;
                }
                try
                {
                    // The check-in is created inside try so that the finally block deletes it on
                    // every exit, including exceptions and the default case.
                    CheckIn.CreateCheckIn(isPso ? OperationType.Формирование_ПСО_в_формате_docx : OperationType.Формирование_внутренней_описи_в_формате_docx,
                                          objectId, isPso ? CheckInTargetType.PsoId : CheckInTargetType.ISNDelo, context);

                    // Typed as object so that one switch below can handle either entity; a record
                    // that is not found yields null, which matches no type pattern and falls to
                    // default, returning false.
                    object itemObjectToChange = !isPso
                        ? context.INNINV_XML_ITEMS.Include(x => x.DocxReport.FileContent)
                                                  .Include(x => x.DocxReport.Edses)
                                                  .FirstOrDefault(x => x.Id == xmlId)
                        : (object)context.PSO_XML_ITEMS.Include(x => x.DocxFile.FileContent)
                                                       .Include(x => x.DocxFile.Edses)
                                                       .FirstOrDefault(x => x.Id == xmlId);
                    switch (itemObjectToChange)
                    {
                        case PSO_XML_ITEM pso:
                            context.IPO_FILES_EDSES.RemoveRange(pso.DocxFile.Edses);
                            context.IPO_FILES_CONTENTS.Remove(pso.DocxFile.FileContent);

                            context.SaveChanges();
                            return true;

                        case INNINV_XML_ITEM inv:
                            context.IPO_FILES_EDSES.RemoveRange(inv.DocxReport.Edses);
                            context.IPO_FILES_CONTENTS.Remove(inv.DocxReport.FileContent);

                            context.SaveChanges();
                            return true;
                        default:
                            return false;
                    }
                }
                finally
                {
                    CheckIn.DeleteCheckIn(objectId, isPso ? CheckInTargetType.PsoId : CheckInTargetType.ISNDelo);
                }
            }
        }
    }
}
