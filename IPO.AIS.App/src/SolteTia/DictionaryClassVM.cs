/*
 * Keeps one class-classifier record (DOC_CLASS_CL_ITEM) in step with the database through the
 * shared DictionaryItemVM members, opening a new MELVILIAContextA for each operation. Create and
 * edit both run through the DocDictionaryDetails dialog, and its results are read back from this
 * view model once the dialog closes. Delete and edit first take a check-in lock on the record's ID
 * and release it in a finally block. Delete removes the row outright unless a DOC_XML_ITEMS row
 * refers to the class; in that case it only sets IsDeleted. Most database methods turn exceptions
 * into a false result, while Edit lets them propagate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SolteTia.CommonUI;
using SolteTia.Database;
using SolteTia.Database.Models;
using SolteTia.Enums;
using SolteTia.Loggers.Loggers;
using SolteTia.Services;
using SolteTia.Settings;

namespace SolteTia
{
    public class DictionaryClassVM : DictionaryItemVM
    {
        /// <summary>
        /// Copies the entity's fields into the shared view-model properties. Code_Num is always
        /// empty for this type, and SEDCode joins the prefix and Code, so Code "05" gives "кд.05".
        /// </summary>
        public DictionaryClassVM(DOC_CLASS_CL_ITEM classItem)
        {
            this.ID = classItem.Id;
            this.Code = classItem.Code;
            this.Code_Num = "";
            this.Name = classItem.Name;
            this.Note = classItem.Note;
            this.IsDeleted = classItem.IsDeleted;
            this.ExistInSED = classItem.ExistInSED;
            this.IsSelected = false;
            SedCodePrefix = "кд.";
            SEDCode = $"{SedCodePrefix}{Code}";
        }

        /// <summary>
        /// Builds a view model around an empty entity so the dialog starts with blank fields. The
        /// values it saves are read from dictionaryItem after ShowDialog returns, so the dialog
        /// must write its edits into that object.
        /// </summary>
        public static void CreateNewDictionaryItem()
        {
            var doc_class_cl_item = new DOC_CLASS_CL_ITEM();
            var dictionaryItem = new DictionaryClassVM(doc_class_cl_item);

            var detailsWindow = new DocDictionaryDetails(false, true, dictionaryItem, true);

            detailsWindow.ShowDialog();

            if (detailsWindow.DialogResult == true)
            {
                // Only an OK result saves; a failed insert is reported to the user.
                if (!dictionaryItem.AddToDataBase(dictionaryItem.Code, dictionaryItem.Code_Num, dictionaryItem.Name, dictionaryItem.Note))
                    DialogFactory.ShowWarning("Не удалось сохранить запись.", "Предупреждение");
            }

        }

        /// <summary>
        /// Returns false if another check-in holds the record, if the delete fails, or if any
        /// exception occurs. Otherwise it returns the result of PhysicalDelete or LogicalDelete.
        /// </summary>
        public override bool Delete()
        {
            try
            {
                if (!SolteTia.Database.CheckIn.CheckCheckIn(Enums.CheckInTargetType.DOC_CLASS_CL_ITEM, ID))
                {
                    DialogFactory.ShowWarning(SolteTia.Database.CheckIn.GetError(Enums.CheckInTargetType.DOC_CLASS_CL_ITEM, ID), "Предупреждение");
                    return false;
                }

                // The lock is taken before any database work, so parallel edits or deletes are
                // blocked while the dependency check and delete run.
                SolteTia.Database.CheckIn.CreateCheckIn(OperationType.DeleteClassifierRecord, ID, Enums.CheckInTargetType.DOC_CLASS_CL_ITEM);

                using (var dbcontext = new MELVILIAContextA())
                {
                    // A single DOC_XML_ITEMS row linked to this class is enough to switch to a
                    // soft delete, so rows that are still referenced are kept.
                    var xmlEntity = dbcontext.DOC_XML_ITEMS.Where(x => x.ClassDoc.Id == ID).FirstOrDefault();
                    if (xmlEntity == null)
                        return PhysicalDelete();
                    else
                        return LogicalDelete();
                }
            }
            catch
            {
                return false;
            }
            finally
            {
                // Runs on every exit from the try block, including the early return and caught
                // exceptions, so the check-in is released whatever the outcome.
                SolteTia.Database.CheckIn.DeleteCheckIn(ID, Enums.CheckInTargetType.DOC_CLASS_CL_ITEM);
            }
        }

        /// <summary>
        /// Clears IsDeleted in the database and on this object. It still returns true when no row
        /// has this ID, and returns false only on an exception.
        /// </summary>
        public override bool Restore()
        {
            try
            {
                using (var dbcontext = new MELVILIAContextA())
                {
                    var doc_class_cl_item = dbcontext.DOC_CLASS_CL_ITEMS.Where(x => x.Id == ID).FirstOrDefault();
                    if (doc_class_cl_item != null)
                    {
                        doc_class_cl_item.IsDeleted = false;
                        dbcontext.SaveChanges();
                        this.IsDeleted = false;
                    }
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        public override void Edit()
        {
            try
            {
                if (!SolteTia.Database.CheckIn.CheckCheckIn(Enums.CheckInTargetType.DOC_CLASS_CL_ITEM, ID))
                {
                    DialogFactory.ShowWarning(SolteTia.Database.CheckIn.GetError(Enums.CheckInTargetType.DOC_CLASS_CL_ITEM, ID), "Предупреждение");
                    return;
                }

                // The check-in is held for the whole time the dialog is open, and the finally
                // block releases it even when the user cancels.
                SolteTia.Database.CheckIn.CreateCheckIn(OperationType.EditClassifierRecord, ID, Enums.CheckInTargetType.DOC_CLASS_CL_ITEM);

                // The fields below are written back only when the dialog was accepted.
                var detailsWindow = new DocDictionaryDetails(false, false, this, true);

                detailsWindow.ShowDialog();
                if (detailsWindow.DialogResult != true)
                    return;

                using (var dbcontext = new MELVILIAContextA())
                {
                    // Only Name, Code and Note are written back. Code_Num and IsDeleted in the
                    // database stay as they were.
                    var doc_class_cl_item = dbcontext.DOC_CLASS_CL_ITEMS.Where(x => x.Id == ID).FirstOrDefault();
                    if (doc_class_cl_item != null)
                    {
                        doc_class_cl_item.Name = this.Name;
                        doc_class_cl_item.Code = this.Code;
                        doc_class_cl_item.Note = this.Note;
                        dbcontext.SaveChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                SolteTia.Database.CheckIn.DeleteCheckIn(ID, Enums.CheckInTargetType.DOC_CLASS_CL_ITEM);
            }
        }

        /// <summary>
        /// Returns true when the code may be used. For a new record, any existing row with that
        /// code gives false. For an edit, only rows with a different ID count, so if the single
        /// match has Id 7 and this.ID is 7, the result is true. Deleted rows are not excluded.
        /// </summary>
        public override bool CheckCodeInDB(string code, bool isAddNew)
        {
            using (var dbcontext = new MELVILIAContextA())
            {
                var classItems = dbcontext.DOC_CLASS_CL_ITEMS.Where(x => x.Code == code).ToList();
                if (isAddNew && classItems.Count > 0)
                    return false;
                else if (!isAddNew)
                {
                    foreach (var item in classItems)
                        if (item.Id != this.ID)
                            return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Follows the same rules as CheckCodeInDB, but compares Name exactly as stored.
        /// </summary>
        public override bool CheckNameInDB(string name, bool isAddNew)
        {
            using (var dbcontext = new MELVILIAContextA())
            {
                var classItems = dbcontext.DOC_CLASS_CL_ITEMS.Where(x => x.Name == name).ToList();
                if (isAddNew && classItems.Count > 0)
                    return false;
                else if (!isAddNew)
                {
                    foreach (var item in classItems)
                        if (item.Id != this.ID)
                            return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Inserts a new row in its own context. codeNum is not used for this type, and IsDeleted
        /// is taken from the view model. The ID this object holds is not updated after the insert.
        /// </summary>
        public override bool AddToDataBase(string code, string codeNum, string name, string note)
        {
            try
            {
                using (var dbcontext = new MELVILIAContextA())
                {
                    var doc_class = new DOC_CLASS_CL_ITEM();
                    doc_class.Code = code;
                    doc_class.Name = name;
                    doc_class.Note = note;
                    doc_class.IsDeleted = IsDeleted;
                    dbcontext.DOC_CLASS_CL_ITEMS.Add(doc_class);
                    dbcontext.SaveChanges();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Upserts by Code. The first row with a matching code gets the new Name and Note and is
        /// undeleted. With no match, it falls back to AddToDataBase, which opens its own separate
        /// context.
        /// </summary>
        public override bool AddOrActualizeToDataBase(string code, string codeNum, string name, string note)
        {
            try
            {
                using (var dbcontext = new MELVILIAContextA())
                {
                    var doc_class = dbcontext.DOC_CLASS_CL_ITEMS.FirstOrDefault(x => x.Code == code);
                    if (doc_class == null)
                    {
                        return AddToDataBase(code, codeNum, name, note);
                    }
                    else
                    {
                        doc_class.Note = note;
                        doc_class.Name = name;
                        doc_class.IsDeleted = false;
                        dbcontext.SaveChanges();
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the row for this ID. It returns true when the row is already gone, and false
        /// only on an exception.
        /// </summary>
        public bool PhysicalDelete()
        {
            try
            {
                using (var dbcontext = new MELVILIAContextA())
                {
                    var doc_class_cl_item = dbcontext.DOC_CLASS_CL_ITEMS.Where(x => x.Id == ID).FirstOrDefault();
                    if (doc_class_cl_item != null)
                    {
                        dbcontext.DOC_CLASS_CL_ITEMS.Remove(doc_class_cl_item);
                        dbcontext.SaveChanges();
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sets IsDeleted on the row and then on this object, but only after SaveChanges succeeds.
        /// A missing row still gives true.
        /// </summary>
        public bool LogicalDelete()
        {
            try
            {
                using (var dbcontext = new MELVILIAContextA())
                {
                    var doc_class_cl_item = dbcontext.DOC_CLASS_CL_ITEMS.Where(x => x.Id == ID).FirstOrDefault();
                    if (doc_class_cl_item != null)
                    {
                        doc_class_cl_item.IsDeleted = true;
                        dbcontext.SaveChanges();
                        this.IsDeleted = true;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the context the caller passes in, so the returned entity stays tracked there and
        /// its changes are saved with that caller's SaveChanges. It returns null if no row has this
        /// ID.
        /// </summary>
        public DOC_CLASS_CL_ITEM GetDocClass(MELVILIAContext context)
        {
            return context.DOC_CLASS_CL_ITEMS.Where(x => x.Id == ID).FirstOrDefault();
        }
    }
}
