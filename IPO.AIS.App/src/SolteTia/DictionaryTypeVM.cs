/*
 * Wraps one document-type row from DOC_TYPE_CL_ITEMS as a dictionary list item and carries out its
 * create, edit, delete and restore operations. Each database operation opens its own short-lived
 * MELVILIAContextA, reloads the row by ID, saves, and then mirrors the change into this view
 * model's properties. Edit and Delete first test the check-in for this type and register one for
 * the operation, releasing it in a finally block. Creation and editing go through the
 * DocDictionaryDetails dialog, which works on the view model itself. The code and name checks
 * compare against stored rows and skip this item's own ID when editing.
 */
using SolteTia.CommonUI;
using SolteTia.Database;
using SolteTia.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolteTia
{
    public class DictionaryTypeVM : DictionaryItemVM
    {
        /// <param name="typeItem">Сущность справочника (тип документа)</param>
        public DictionaryTypeVM(DOC_TYPE_CL_ITEM typeItem)
        {
            ID = typeItem.Id;
            Code = typeItem.Code;
            // The entity supplies no value for Code_Num, so it starts empty; AddToDataBase does
            // not write it either.
            Code_Num = "";
            Name = typeItem.Name;
            Note = typeItem.Note;
            IsDeleted = typeItem.IsDeleted;
            ExistInSED = typeItem.ExistInSED;
            IsSelected = false;
            SedCodePrefix = "вд.";
            // SEDCode is built from the prefix and the code at construction, so Code "12" gives
            // "вд.12".
            SEDCode = SedCodePrefix + Code;
        }

        /// <summary>
        /// Builds a view model around a blank entity so the dialog has an object to fill. The row
        /// is inserted only when the dialog closes with DialogResult true, using the values the
        /// dialog left on newType.
        /// </summary>
        public static void CreateNewDictionaryItem()
        {
            var type = new DOC_TYPE_CL_ITEM();
            var newType = new DictionaryTypeVM(type);
            var dialog = new DocDictionaryDetails(false, true, newType, true);
            dialog.ShowDialog();
            if (dialog.DialogResult == true)
                newType.AddToDataBase(newType.Code, newType.Code_Num, newType.Name, newType.Note);
        }

        public override bool Delete()
        {
            try
            {
                // If the check-in for this type is not free, the reason is shown and nothing is
                // deleted; otherwise a deletion check-in is registered before any database work.
                if (!CheckIn.CheckCheckIn(CheckInTargetType.DocType, ID))
                {
                    DialogFactory.ShowWarning(CheckIn.GetError(CheckInTargetType.DocType, ID), "Предупреждение");
                    return false;
                }
                else
                {
                    CheckIn.CreateCheckIn(OperationType.DocType_Deleted, ID, CheckInTargetType.DocType);
                }
                using (var context = new MELVILIAContextA())
                {
                    // A type that any DOC_XML_ITEMS row still points to through ObjectType is only
                    // flagged as deleted, so those references keep a target; an unreferenced type
                    // is removed outright.
                    var docXml = context.DOC_XML_ITEMS.Where(x => x.ObjectType.Id == ID).FirstOrDefault();

                    if (docXml == null)
                    {
                        return PhysicalDelete();
                    }
                    else
                    {
                        return LogicalDelete();
                    }
                }
            }
            catch
            {
                // Any exception, including one from the check-in calls, makes the deletion report
                // false instead of propagating.
                return false;
            }
            finally
            {
                // Runs on every exit path, so the check-in is released after success, failure or
                // exception.
                CheckIn.DeleteCheckIn(ID, CheckInTargetType.DocType);
            }
        }

        /// <summary>
        /// Clears the deleted flag in the database first and then on this object. When no row has
        /// this ID, nothing changes and the method still returns true; an exception returns false.
        /// </summary>
        public override bool Restore()
        {
            try
            {
                using (var context = new MELVILIAContextA())
                {
                    var docType = context.DOC_TYPE_CL_ITEMS.Where(x => x.Id == ID).FirstOrDefault();
                    if (docType != null)
                    {
                        docType.IsDeleted = false;

                        context.SaveChanges();

                        IsDeleted = false;
                    }
                }

                return true;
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
                if (!CheckIn.CheckCheckIn(CheckInTargetType.DocType, ID))
                {
                    DialogFactory.ShowWarning(CheckIn.GetError(CheckInTargetType.DocType, ID), "Предупреждение");
                    return;
                }
                else
                {
                    CheckIn.CreateCheckIn(OperationType.DocType_Edited, ID, CheckInTargetType.DocType);
                }

                // The dialog edits this object directly; what it holds on close is saved only when
                // the dialog was accepted.
                var dialog = new DocDictionaryDetails(false, false, this, true);
                dialog.ShowDialog();
                if (dialog.DialogResult != true)
                    return;

                // The row is reloaded in a fresh context, and only Name, Code and Note are copied
                // back; the deleted flag and any other stored fields stay as they were.
                using (var context = new MELVILIAContextA())
                {
                    var type = context.DOC_TYPE_CL_ITEMS.Where(x => x.Id == ID).FirstOrDefault();
                    if (type != null)
                    {
                        type.Name = Name;
                        type.Code = Code;
                        type.Note = Note;

                        context.SaveChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike Delete, failures here are passed on to the caller, and the finally block
                // still releases the check-in first.
                throw ex;
            }
            finally
            {
                CheckIn.DeleteCheckIn(ID, CheckInTargetType.DocType);
            }
        }

        /// <summary>
        /// Проверка уникальности кода Типа документа(?) при создании и его редактировании
        /// </summary>
        /// <param name="code">новое значение кода Типа документа(?)</param>
        /// <param name="isAddNew">Признак создания нового документа(?)</param>
        /// <returns>уникален ли код</returns>
        public override bool CheckCodeInDB(string code, bool isAddNew)
        {
            List<DOC_TYPE_CL_ITEM> type;
            using (var context = new MELVILIAContextA())
            {
                // All rows with exactly this code are loaded. When adding, any match means the
                // code is taken. When editing, only a match with another ID counts, so keeping
                // this item's own code passes. Example: editing ID 5 with code "A", where rows 5
                // and 8 both hold "A", returns false at row 8.
                type = context.DOC_TYPE_CL_ITEMS.Where(x => x.Code == code).ToList();

                if (isAddNew)
                {
                    if (type.Count > 0)
                        return false;
                }
                else
                {
                    foreach (var item in type)
                        if (item.Id != ID)
                            return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Проверка уникальности названия Типа документа(?) при создании и его редактировании
        /// </summary>
        /// <param name="name">новое название Типа документа(?)</param>
        /// <param name="isAddNew">Признак создания нового документа(?)</param>
        /// <returns>уникально ли название</returns>
        public override bool CheckNameInDB(string name, bool isAddNew)
        {
            List<DOC_TYPE_CL_ITEM> type;
            using (var context = new MELVILIAContextA())
            {
                // Same rule as the code check, applied to Name. For example, ID 3 renamed to a
                // name held only by row 3 finds no other ID and returns true.
                type = context.DOC_TYPE_CL_ITEMS.Where(x => x.Name == name).ToList();

                if (isAddNew)
                {
                    if (type.Count > 0)
                        return false;
                }
                else
                {
                    foreach (var item in type)
                        if (item.Id != ID)
                            return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Inserts a new row from the arguments and this object's IsDeleted flag. The new row's Id
        /// is not copied back into this object's ID, and any exception yields false.
        /// </summary>
        public override bool AddToDataBase(string code, string codeNum, string name, string note)
        {
            try
            {
                using (var context = new MELVILIAContextA())
                {
                    var type = new DOC_TYPE_CL_ITEM();
                    type.Code = code;
                    type.Name = name;
                    type.Note = note;
                    type.IsDeleted = IsDeleted;
                    context.DOC_TYPE_CL_ITEMS.Add(type);
                    context.SaveChanges();
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        public override bool AddOrActualizeToDataBase(string code, string codeNum, string name, string note)
        {
            try
            {
                using (var context = new MELVILIAContextA())
                {
                    // Looks up by code only. An existing row, even a deleted one, has its name and
                    // note overwritten and is undeleted. A missing code falls through to
                    // AddToDataBase, which opens its own context.
                    var item = context.DOC_TYPE_CL_ITEMS.Where(x => x.Code == code).FirstOrDefault();
                    if (item == null)
                    {
                        AddToDataBase(code, codeNum, name, note);                       
                    }
                    else
                    {
                        item.Note = note;
                        item.Name = name;
                        item.IsDeleted = false;
                        context.SaveChanges();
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
        /// Removes the row with this ID; if it no longer exists, the call still returns true.
        /// Delete calls this only when no DOC_XML_ITEMS row refers to the type.
        /// </summary>
        public bool PhysicalDelete()
        {
            try
            {
                using (var context = new MELVILIAContextA())
                {
                    var docType = context.DOC_TYPE_CL_ITEMS.Where(x => x.Id == ID).FirstOrDefault();
                    if (docType != null)
                    {
                        context.DOC_TYPE_CL_ITEMS.Remove(docType);
                        context.SaveChanges();
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool LogicalDelete()
        {
            try
            {
                using (var context = new MELVILIAContextA())
                {
                    var docType = context.DOC_TYPE_CL_ITEMS.Where(x => x.Id == ID).FirstOrDefault();
                    if (docType != null)
                    {
                        docType.IsDeleted = true;

                        context.SaveChanges();

                        // The local flag is set only after SaveChanges returns, so an exception
                        // leaves this object showing the undeleted state.
                        IsDeleted = true;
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
        /// Looks the row up in a context owned by the caller, so the returned entity is tracked
        /// there and any changes must be saved through that context. Returns null when no row has
        /// this ID.
        /// </summary>
        public DOC_TYPE_CL_ITEM GetDocType(MELVILIAContext context)
        {
            return context.DOC_TYPE_CL_ITEMS.Where(x => x.Id == ID).FirstOrDefault();
        }
    }
}
