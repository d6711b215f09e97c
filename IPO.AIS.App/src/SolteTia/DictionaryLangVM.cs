/*
 * Keeps one document-language classifier record (DOC_LANGUAGE_CL_ITEM), including its numeric
 * Code_Num, in step with the database through the shared DictionaryItemVM members, using a new
 * MELVILIAContextA for each operation. Create and edit read their values back from this view model
 * after the DocDictionaryDetails dialog closes. Delete and edit take a check-in lock on the ID
 * first. Edit releases the lock in a finally block. Delete releases it inside PhysicalDelete or
 * LogicalDelete in the same SaveChanges as the row change, or in its catch block if those methods
 * throw. Whether the delete is physical or soft depends on a DOC_LANGUAGES row with the same Code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolteTia.CommonUI;
using SolteTia.Database;
using SolteTia.Database.Models;
using SolteTia.Enums;
using SolteTia.Loggers.Loggers;
using SolteTia.Services;
using System.Windows;
using SolteTia.Settings;

namespace SolteTia
{
    public class DictionaryLangVM : DictionaryItemVM
    {
        /// <summary>
        /// Unlike the class variant, this one copies Code_Num from the entity. SEDCode uses its own
        /// prefix, so Code "en" gives "яз.en".
        /// </summary>
        public DictionaryLangVM(DOC_LANGUAGE_CL_ITEM languageItem)
        {
            this.ID = languageItem.Id;
            this.Code = languageItem.Code;
            this.Code_Num = languageItem.Code_Num;
            this.Name = languageItem.Name;
            this.Note = languageItem.Note;
            this.IsDeleted = languageItem.IsDeleted;
            this.ExistInSED = languageItem.ExistInSED;
            this.IsSelected = false;
            SedCodePrefix = "яз.";
            SEDCode = $"{SedCodePrefix}{Code}";
        }

        /// <summary>
        /// Starts from an empty entity, so the dialog opens blank. The first dialog argument is
        /// true here, while the class variant passes false. The result of AddToDataBase is not
        /// checked or shown to the user.
        /// </summary>
        public static void CreateNewDictionaryItem()
        {
            var doc_class_cl_item = new DOC_LANGUAGE_CL_ITEM();
            var dictionaryItem = new DictionaryLangVM(doc_class_cl_item);

            var detailsWindow = new DocDictionaryDetails(true, true, dictionaryItem, true);

            detailsWindow.ShowDialog();

            if (detailsWindow.DialogResult == true)
            {
                dictionaryItem.AddToDataBase(dictionaryItem.Code, dictionaryItem.Code_Num, dictionaryItem.Name, dictionaryItem.Note);
            }
        }

        /// <summary>
        /// The lock is taken here, but on success it is released inside PhysicalDelete or
        /// LogicalDelete. If either one throws, the catch block releases it and returns false.
        /// </summary>
        public override bool Delete()
        {
            try
            {
                if (!SolteTia.Database.CheckIn.CheckCheckIn(Enums.CheckInTargetType.DOC_LANGUAGE, ID))
                {
                    DialogFactory.ShowWarning(SolteTia.Database.CheckIn.GetError(Enums.CheckInTargetType.DOC_LANGUAGE, ID), "Предупреждение");
                    return false;
                }

                SolteTia.Database.CheckIn.CreateCheckIn(OperationType.DeleteDocLanguageRecord, ID, Enums.CheckInTargetType.DOC_LANGUAGE);

                using (var dbcontext = new MELVILIAContextA())
                {
                    // The lookup goes by Code, not ID. Any DOC_LANGUAGES row with this language's
                    // code forces a soft delete, so a language still in use keeps its row.
                    var doc_class = dbcontext.DOC_LANGUAGES.Where(x => x.Code == Code).FirstOrDefault();
                    if (doc_class == null)
                        return PhysicalDelete();
                    else
                        return LogicalDelete();
                }
            }
            catch
            {
                SolteTia.Database.CheckIn.DeleteCheckIn(ID, Enums.CheckInTargetType.DOC_LANGUAGE);
                return false;
            }
        }

        /// <summary>
        /// Clears IsDeleted in the database and on this object. It returns true even when no row
        /// has this ID, and false only on an exception.
        /// </summary>
        public override bool Restore()
        {
            try
            {
                using (var dbcontext = new MELVILIAContextA())
                {
                    var doc_language_cl_item = dbcontext.DOC_LANGUAGE_CL_ITEMS.Where(x => x.Id == ID).FirstOrDefault();
                    if (doc_language_cl_item != null)
                    {
                        doc_language_cl_item.IsDeleted = false;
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
                if (!SolteTia.Database.CheckIn.CheckCheckIn(Enums.CheckInTargetType.DOC_LANGUAGE, ID))
                {
                    DialogFactory.ShowWarning(SolteTia.Database.CheckIn.GetError(Enums.CheckInTargetType.DOC_LANGUAGE, ID), "Предупреждение");
                    return;
                }

                SolteTia.Database.CheckIn.CreateCheckIn(OperationType.EditDocLanguageRecord, ID, Enums.CheckInTargetType.DOC_LANGUAGE);

                // Edits happen directly on this object's properties, and the database is updated
                // only when DialogResult is true.
                var detailsWindow = new DocDictionaryDetails(true, false, this, true);

                detailsWindow.ShowDialog();
                if (detailsWindow.DialogResult != true)
                    return;

                using (var dbcontext = new MELVILIAContextA())
                {
                    var doc_language_cl_item = dbcontext.DOC_LANGUAGE_CL_ITEMS.Where(x => x.Id == ID).FirstOrDefault();
                    if (doc_language_cl_item != null)
                    {
                        doc_language_cl_item.Name = this.Name;
                        doc_language_cl_item.Code = this.Code;
                        // Unlike the class variant, Code_Num is written back too, so all four
                        // editable fields are saved.
                        doc_language_cl_item.Code_Num = this.Code_Num;
                        doc_language_cl_item.Note = this.Note;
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
                // Releases the lock on every path: when the user cancels, when the save succeeds,
                // and when the rethrown exception propagates.
                SolteTia.Database.CheckIn.DeleteCheckIn(ID, Enums.CheckInTargetType.DOC_LANGUAGE);
            }
        }

        /// <summary>
        /// Returns true when the code is free. A new record fails on any match. An edit ignores the
        /// row whose Id equals this.ID, so a row that matches only itself passes.
        /// </summary>
        public override bool CheckCodeInDB(string code, bool isAddNew)
        {
            using (var dbcontext = new MELVILIAContextA())
            {
                var languageItems = dbcontext.DOC_LANGUAGE_CL_ITEMS.Where(x => x.Code == code).ToList();
                if (isAddNew && languageItems.Count > 0)
                    return false;
                else if (!isAddNew)
                {
                    foreach (var item in languageItems)
                        if (item.Id != this.ID)
                            return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Follows the same rules as CheckCodeInDB, but checks for an exact Name match.
        /// </summary>
        public override bool CheckNameInDB(string name, bool isAddNew)
        {
            using (var dbcontext = new MELVILIAContextA())
            {
                var languageItems = dbcontext.DOC_LANGUAGE_CL_ITEMS.Where(x => x.Name == name).ToList();
                if (isAddNew && languageItems.Count > 0)
                    return false;
                else if (!isAddNew)
                {
                    foreach (var item in languageItems)
                        if (item.Id != this.ID)
                            return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Inserts a new row in its own context with Code_Num and the view model's current
        /// IsDeleted. This object's ID is left unchanged.
        /// </summary>
        public override bool AddToDataBase(string code, string codeNum, string name, string note)
        {
            try
            {
                using (var dbcontext = new MELVILIAContextA())
                {
                    var doc_language = new DOC_LANGUAGE_CL_ITEM();
                    doc_language.Code = code;
                    doc_language.Code_Num = codeNum;
                    doc_language.Name = name;
                    doc_language.Note = note;
                    doc_language.IsDeleted = IsDeleted;
                    dbcontext.DOC_LANGUAGE_CL_ITEMS.Add(doc_language);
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
        /// Upserts by Code. A matching row gets the new Code_Num, Note and Name and is undeleted.
        /// With no match, the insert runs in a separate context, and the method still returns true
        /// once the lookup itself succeeds.
        /// </summary>
        public override bool AddOrActualizeToDataBase(string code, string codeNum, string name, string note)
        {
            try
            {
                using (var dbcontext = new MELVILIAContextA())
                {
                    var doc_lang = dbcontext.DOC_LANGUAGE_CL_ITEMS.FirstOrDefault(x => x.Code == code);
                    if (doc_lang == null)
                    {
                        AddToDataBase(code, codeNum, name, note);
                    }
                    else
                    {
                        doc_lang.Code_Num = codeNum;
                        doc_lang.Note = note;
                        doc_lang.Name = name;
                        doc_lang.IsDeleted = false;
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

        public bool PhysicalDelete()
        {
            try
            {
                using (var dbcontext = new MELVILIAContextA())
                {
                    var doc_language_cl_item = dbcontext.DOC_LANGUAGE_CL_ITEMS.Where(x => x.Id == ID).FirstOrDefault();
                    if (doc_language_cl_item != null)
                    {
                        dbcontext.DOC_LANGUAGE_CL_ITEMS.Remove(doc_language_cl_item);
                        // The check-in removal is queued on this same context, so it is committed
                        // by the same SaveChanges as the row delete.
                        Database.CheckIn.DeleteCheckIn(ID, Enums.CheckInTargetType.DOC_LANGUAGE, dbcontext);
                        dbcontext.SaveChanges();
                    }
                }
                return true;
            }
            catch
            {
                // Throws a new exception with no message in place of the original failure. Delete
                // catches it, releases the check-in and returns false.
                throw new Exception();
            }
        }

        public bool LogicalDelete()
        {
            try
            {
                using (var dbcontext = new MELVILIAContextA())
                {
                    var doc_language_cl_item = dbcontext.DOC_LANGUAGE_CL_ITEMS.Where(x => x.Id == ID).FirstOrDefault();
                    if (doc_language_cl_item != null)
                    {
                        doc_language_cl_item.IsDeleted = true;
                        // Queued in the same context as the IsDeleted change, so the lock release
                        // and the soft delete are saved together. This object's IsDeleted is set
                        // only after that save succeeds.
                        Database.CheckIn.DeleteCheckIn(ID, Enums.CheckInTargetType.DOC_LANGUAGE, dbcontext);
                        dbcontext.SaveChanges();
                        this.IsDeleted = true;
                    }
                }
                return true;
            }
            catch
            {
                throw new Exception();
            }
        }
    }
}
