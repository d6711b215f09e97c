/*
 * Backs one entry of the document class classifier (DOC_CLASS_CL_ITEMS) in the dictionary UI. It
 * copies an entity's fields into view-model properties and writes them back through a new
 * IPOContext for each operation. New entries come from CreateNewDictionaryItem, which lets the
 * DocDictionaryDetails dialog fill a blank view model and then inserts it. Edit and Delete first
 * test and then create a check-in on the record, and release it in their finally blocks. Delete
 * removes the row when no DOC_XML_ITEMS entry refers to the class and otherwise only flags it
 * IsDeleted, which Restore clears.
 */
using MELVILIA.AIS.App.Views.AppWindows;
using SolteTia.Database;
using SolteTia.Enums;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Enums = SolteTia.Enums;

namespace MELVILIA.AIS.App.ViewModels
{
    /// <summary>
    /// Класс, необходимый для работы справочника <see cref="SolteTia.Database.DOC_CLASS_CL_ITEM" />
    /// </summary>
    public class DictionaryClassVM : DictionaryItemVM
    {
        /// <summary>
        /// Copies the entity's stored values into the view model; a freshly constructed
        /// DOC_CLASS_CL_ITEM yields the blank model used for creation.
        /// </summary>
        public DictionaryClassVM(DOC_CLASS_CL_ITEM classItem)
        {
            ID          = classItem.Id;
            Code        = classItem.Code;
            // Class entries carry no numeric code: Code_Num stays empty here, and AddToDataBase
            // ignores the codeNum it is given.
            Code_Num    = "";
            Name        = classItem.Name;
            Note        = classItem.Note;
            IsDeleted   = classItem.IsDeleted;
            ExistInSED  = classItem.ExistInSED;
            IsSelected  = false;

            // The SED code is the prefix joined to Code, so Code "12" gives "кд.12"; SEDCode is
            // computed once and is not recomputed when Code changes later.
            SedCodePrefix = "кд.";
            SEDCode = SedCodePrefix + Code;
        }

        /// <summary>
        /// Создать новую запись в справочнике Классификатора документов 
        /// </summary>
        public static void CreateNewDictionaryItem()
        {
            // The empty entity only seeds the view model; it is never attached to a context, and
            // the insert builds a separate entity from the dialog's values.
            DOC_CLASS_CL_ITEM classItem     = new DOC_CLASS_CL_ITEM();
            DictionaryClassVM classVM       = new DictionaryClassVM(classItem);
            // The dialog edits classVM directly, so after it closes the view model already holds
            // the user's Code, Name and Note.
            DocDictionaryDetails classWnd   = new DocDictionaryDetails(false, true, classVM, true);
            classWnd.ShowDialog();

            if (classWnd.DialogResult == true)
            {
                // A failed insert is reported to the user.
                if (!classVM.AddToDataBase(classVM.Code, classVM.Code_Num, classVM.Name, classVM.Note))
                    SolteTia.CommonUI.DialogFactory.ShowWarning("Не удалось сохранить запись.", "Предупреждение");
            }
        }

        /// <summary>
        /// Удаление записи из справочника DOC_CLASS_CL_ITEM(Классификатор документов) 
        /// </summary>
        public override bool Delete()
        {
            try
            {
                // When the record cannot be checked in, the warning text comes from
                // CheckIn.GetError and nothing is changed; the finally block below still runs on
                // this early return.
                if (!CheckIn.CheckCheckIn(Enums.CheckInTargetType.DocClassDictionary, ID))
                {
                    SolteTia.CommonUI.DialogFactory.ShowWarning(CheckIn.GetError(Enums.CheckInTargetType.DocClassDictionary, ID),
                        "Предупреждение");
                    return false;
                }

                // The check-in is taken before the reference lookup so the record stays locked
                // while it is being deleted.
                CheckIn.CreateCheckIn(OperationType.Справочник_Классы_документов_удаление_записи, ID, Enums.CheckInTargetType.DocClassDictionary);

                using (IPOContext context = new IPOContext())
                {
                    // A class that any DOC_XML_ITEMS entry points to is only flagged as deleted,
                    // so those references stay valid; an unreferenced class is removed from the
                    // table.
                    var finalClass  = context.DOC_XML_ITEMS.FirstOrDefault(x => x.ClassDoc.Id == ID);

                    if (finalClass == null)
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
                // Runs on every exit from the try, including a failed check-in test and an
                // exception that was turned into false.
                CheckIn.DeleteCheckIn( ID, Enums.CheckInTargetType.DocClassDictionary);
            }
        }

        /// <summary>
        /// Восстановить запись 
        /// </summary>
        public override bool Restore()
        {
            try
            {
                using (IPOContext context = new IPOContext())
                {
                    // A missing row is not an error: the method still returns true and leaves
                    // IsDeleted unchanged.
                    var item = context.DOC_CLASS_CL_ITEMS.FirstOrDefault(x => x.Id == ID);

                    if (item != null)
                    {
                        item.IsDeleted  = false;
                        context.SaveChanges();
                        IsDeleted = false;
                    }
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// установить блокировку редактирования и открыть форму записи на редактирование 
        /// </summary>
        public override void Edit()
        {
            try
            {
                if (!CheckIn.CheckCheckIn(Enums.CheckInTargetType.DocClassDictionary, ID))
                {
                    SolteTia.CommonUI.DialogFactory.ShowWarning(CheckIn.GetError(Enums.CheckInTargetType.DocClassDictionary, ID), 
                        "Предупреждение");
                    return;
                }
                // The check-in is held while the modal dialog is open and is released by the
                // finally block whether the dialog was confirmed, cancelled or failed.
                CheckIn.CreateCheckIn(OperationType.Справочник_Классы_документов_редактирование_записи, ID, Enums.CheckInTargetType.DocClassDictionary);

                DocDictionaryDetails wndAddEditItem = new DocDictionaryDetails(false, false, this, true);
                wndAddEditItem.ShowDialog();
                if (wndAddEditItem.DialogResult != true)
                {
                    return;
                }

                // The form's Name, Code and Note are saved only when the dialog was confirmed.
                using (IPOContext context = new IPOContext())
                {
                    var item = context.DOC_CLASS_CL_ITEMS.FirstOrDefault(x => x.Id == ID);

                    if (item != null)
                    {
                        // The row is located by ID and overwritten with the view model's current
                        // values; ExistInSED and IsDeleted are not written back.
                        item.Name = Name;
                        item.Code = Code;
                        item.Note = Note;

                        context.SaveChanges();
                    }
                }
            }
            catch(Exception ex)
            {
                throw ex;
            }
            finally
            {
                CheckIn.DeleteCheckIn(ID, Enums.CheckInTargetType.DocClassDictionary);
            }
        }

        /// <summary>
        /// провести проверку числового кода на уникальность
        /// </summary>
        /// <param name="code"></param>
        /// <param name="isAddNew"></param>
        /// <returns></returns>
        public override bool CheckCodeInDB(string code, bool isAddNew)
        {
            using (IPOContext context = new IPOContext())
            {
                // The uniqueness test covers rows flagged IsDeleted as well, so a logically
                // deleted class still blocks its code.
                var list = context.DOC_CLASS_CL_ITEMS.Where(x => x.Code == code).ToList();
                // When adding, any row with this code makes the code taken. When editing record 5,
                // a match only on Id 5 keeps it free, but a match on Id 7 returns false.
                if (isAddNew && list.Count > 0)
                    return false;
                else if (!isAddNew)
                    foreach (var item in list)
                        if (item.Id != ID)
                            return false;
                return true;
            }
        }

        /// <summary>
        /// провести проверку наименования на уникальность 
        /// </summary>
        /// <param name="name"></param>
        /// <param name="isAddNew"></param>
        /// <returns></returns>
        public override bool CheckNameInDB(string name, bool isAddNew)
        {
            using (IPOContext context = new IPOContext())
            {
                // The name test follows the same rules as CheckCodeInDB, including rows flagged as
                // deleted.
                var list = context.DOC_CLASS_CL_ITEMS.Where(x => x.Name == name).ToList();
                if (isAddNew && list.Count > 0)
                    return false;
                else if (!isAddNew)
                    foreach (var item in list)
                        if (item.Id != ID)
                            return false;
                return true;
            }
        }

        /// <summary>
        /// Добавить запись 
        /// </summary>
        public override bool AddToDataBase(string code, string codeNum, string name, string note)
        {
            try
            {
                using (IPOContext context = new IPOContext())
                {
                    // IsDeleted comes from the view model's own state rather than from a
                    // parameter, and the generated Id is not copied back into ID.
                    DOC_CLASS_CL_ITEM item = new DOC_CLASS_CL_ITEM()
                    {
                        Code = code,
                        Name = name,
                        Note = note,
                        IsDeleted = IsDeleted
                    };

                    context.DOC_CLASS_CL_ITEMS.Add(item);
                    // Any failure while saving, such as a constraint violation, is caught below
                    // and reported as false.
                    context.SaveChanges();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Добавить или актулизировать запись 
        /// </summary>
        public override bool AddOrActualizeToDataBase(string code, string codeNum, string name, string note)
        {
            try
            {
                using (IPOContext context = new IPOContext())
                {
                    // An existing row is matched by Code alone, so an entry with that code has its
                    // name and note replaced and is undeleted instead of being duplicated; its Id
                    // is kept.
                    var item = context.DOC_CLASS_CL_ITEMS.FirstOrDefault(x => x.Code == code);
                    if (item == null)
                        return AddToDataBase(code, codeNum, name, note);
                    else
                    {
                        // When no row matches, the insert runs in its own context inside
                        // AddToDataBase, and its result becomes this method's result.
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
        /// фактическое удаление записи из справочника 
        /// </summary>
        /// <returns></returns>
        public bool PhysicalDelete()
        {
            try
            {
                using (IPOContext context = new IPOContext())
                {
                    // A row that is already gone counts as success, so Delete reports true.
                    var item = context.DOC_CLASS_CL_ITEMS.FirstOrDefault(x => x.Id == ID);

                    if (item != null)
                    {
                        context.DOC_CLASS_CL_ITEMS.Remove(item);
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
        /// логическое удаление записи из справочника 
        /// </summary>
        public bool LogicalDelete()
        {
            try
            {
                using (IPOContext context = new IPOContext())
                {
                    // Only the flag is set; the row stays, so references from documents keep
                    // pointing at it and Restore can bring it back.
                    var item = context.DOC_CLASS_CL_ITEMS.FirstOrDefault(x => x.Id == ID);

                    if (item != null)
                    {
                        item.IsDeleted = true;
                        context.SaveChanges();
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
        /// Получить эксемпляр класса из переданного контекста
        /// </summary>
        /// <param name="context">контекст БД</param>
        /// <returns></returns>
        public DOC_CLASS_CL_ITEM GetDocClass(IPOContext context)
        {
            // The lookup runs in the caller's context, so the returned entity is tracked there and
            // can be changed and saved with the caller's other work; it is null when no row has
            // this ID.
            return context.DOC_CLASS_CL_ITEMS.FirstOrDefault(x => x.Id == ID);
        }
    }
}
