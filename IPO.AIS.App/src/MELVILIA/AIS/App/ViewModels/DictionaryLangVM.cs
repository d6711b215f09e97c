/*
 * Backs one entry of the document language classifier (DOC_LANGUAGE_CL_ITEMS) in the dictionary
 * UI, mirroring the class classifier view model but also storing Code_Num. Delete takes a check-in
 * and then removes the row or only flags it IsDeleted, depending on whether any DOC_LANGUAGES
 * entry uses the same Code. Unlike the class version, Delete has no finally block: on success the
 * check-in is released inside PhysicalDelete or LogicalDelete through their own context, and on
 * failure by Delete's catch. Both delete helpers throw instead of returning false, so Delete turns
 * their failures into false.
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
    /// Класс, необходимый для работы справочника <see cref="SolteTia.Database.DOC_LANGUAGE_CL_ITEM" />
    /// </summary>
    public class DictionaryLangVM : DictionaryItemVM
    {
        public DictionaryLangVM(DOC_LANGUAGE_CL_ITEM languageItem)
        {
            ID          = languageItem.Id;
            Code        = languageItem.Code;
            // Language entries keep a separate numeric code, which Edit, AddToDataBase and
            // AddOrActualizeToDataBase all store.
            Code_Num    = languageItem.Code_Num;
            Name        = languageItem.Name;
            Note        = languageItem.Note;
            IsDeleted   = languageItem.IsDeleted;
            ExistInSED  = languageItem.ExistInSED;
            IsSelected  = false;

            // Code "en" gives the SED code "яз.en", computed once at construction.
            SedCodePrefix = "яз.";
            SEDCode = SedCodePrefix + Code;
        }

        /// <summary>
        /// Создать новую запись в справочнике Классификатора языков 
        /// </summary>
        public static void CreateNewDictionaryItem()
        {
            // The blank entity only seeds the view model that the dialog fills in; the row that
            // gets inserted is built afresh by AddToDataBase.
            DOC_LANGUAGE_CL_ITEM languageItem   = new DOC_LANGUAGE_CL_ITEM();
            DictionaryLangVM langVM             = new DictionaryLangVM(languageItem);
            DocDictionaryDetails detailsWnd     = new DocDictionaryDetails(true, true, langVM, isNeedCheckInBD: true);
            detailsWnd.ShowDialog();

            if (detailsWnd.DialogResult == true)
            {
                // The returned success flag is not checked here, so a failed insert does not
                // produce a message at this point.
                langVM.AddToDataBase(langVM.Code, langVM.Code_Num, langVM.Name, langVM.Note);
            }
        }

        /// <summary>
        /// Удалить запись из справочника LANGUAGE_CL(Классификатор языков) 
        /// </summary>
        public override bool Delete()
        {
            try
            {
                // When the check fails, no check-in is created and none is released.
                if (!CheckIn.CheckCheckIn(Enums.CheckInTargetType.LangDictionary, ID))
                {
                    SolteTia.CommonUI.DialogFactory.ShowWarning(CheckIn.GetError(Enums.CheckInTargetType.LangDictionary, ID), 
                        "Предупреждение");
                    return false;
                }

                // From here on, any exception goes to the catch, which releases this check-in and
                // returns false.
                CheckIn.CreateCheckIn(OperationType.Справочник_Языки_документов_удаление_записи, ID, Enums.CheckInTargetType.LangDictionary);

                using (IPOContext context = new IPOContext())
                {
                    // Usage is matched by Code rather than Id, so the decision depends on the view
                    // model's current Code value.
                    var lang = context.DOC_LANGUAGES.FirstOrDefault(x => x.Code == Code);

                    if (lang == null)
                        return PhysicalDelete();
                    else
                        return LogicalDelete();
                }
            }
            catch
            {
                // Covers exceptions from the lookup and from the delete helpers, which throw on
                // any failure of their own.
                CheckIn.DeleteCheckIn(ID, Enums.CheckInTargetType.LangDictionary);
                return false;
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
                    // A missing row still returns true, with IsDeleted left unchanged.
                    var item = context.DOC_LANGUAGE_CL_ITEMS.FirstOrDefault(x => x.Id == ID);

                    if (item != null)
                    {
                        item.IsDeleted = false;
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
                if (!CheckIn.CheckCheckIn(Enums.CheckInTargetType.LangDictionary, ID))
                {
                    SolteTia.CommonUI.DialogFactory.ShowWarning(CheckIn.GetError(Enums.CheckInTargetType.LangDictionary, ID), 
                        "Предупреждение");
                    return;
                }
                // The lock is held while the modal dialog is open and is released in finally on
                // every path after it is created.
                CheckIn.CreateCheckIn(OperationType.Справочник_Языки_документов_редактирование_записи, ID, Enums.CheckInTargetType.LangDictionary);

                // The form's values are saved only when the dialog is confirmed.
                DocDictionaryDetails wndAddEditItem = new DocDictionaryDetails(true, false, this, isNeedCheckInBD: true);
                wndAddEditItem.ShowDialog();
                if (wndAddEditItem.DialogResult != true)
                {
                    return;
                }

                using (IPOContext context = new IPOContext())
                {
                    var item = context.DOC_LANGUAGE_CL_ITEMS.FirstOrDefault(x => x.Id == ID);

                    if (item != null)
                    {
                        // Unlike the class dictionary, Code_Num is written back too; ExistInSED
                        // and IsDeleted are left unchanged.
                        item.Name = Name;
                        item.Code = Code;
                        item.Code_Num = Code_Num;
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
                CheckIn.DeleteCheckIn(ID, Enums.CheckInTargetType.LangDictionary);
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
                // Rows flagged IsDeleted count as well; when editing, only a match with a
                // different Id makes the code taken.
                var list = context.DOC_LANGUAGE_CL_ITEMS.Where(x => x.Code == code).ToList();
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
                // Same rule as the code check: adding fails on any match, and editing fails only
                // on a match with a different Id.
                var list = context.DOC_LANGUAGE_CL_ITEMS.Where(x => x.Name == name).ToList();
                if (isAddNew && list.Count > 0)
                    return false;
                else if(!isAddNew)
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
                    // Code_Num is stored here, unlike in the class dictionary; IsDeleted comes
                    // from the view model, and the new Id is not copied into ID.
                    DOC_LANGUAGE_CL_ITEM item = new DOC_LANGUAGE_CL_ITEM()
                    {
                        Code = code,
                        Code_Num = codeNum,
                        Name = name,
                        Note = note,
                        IsDeleted = IsDeleted
                    };

                    context.DOC_LANGUAGE_CL_ITEMS.Add(item);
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
                    // Existing rows are matched by Code; a match has Code_Num, Name and Note
                    // replaced and is undeleted, keeping its Id.
                    var item = context.DOC_LANGUAGE_CL_ITEMS.FirstOrDefault(x => x.Code == code);
                    if (item == null)
                        AddToDataBase(code, codeNum, name, note);
                    else
                    {
                        // The insert branch above does its own save in a separate context, and its
                        // result is not passed on.
                        item.Code_Num = codeNum;
                        item.Note = note;
                        item.Name = name;
                        item.IsDeleted = false;
                        context.SaveChanges();
                    }
                }
                // Returns true whenever no exception reaches the catch, whichever branch ran.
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
                    var item = context.DOC_LANGUAGE_CL_ITEMS.FirstOrDefault(x => x.Id == ID);

                    if (item != null)
                    {
                        context.DOC_LANGUAGE_CL_ITEMS.Remove(item);
                        // The check-in release receives this same context, so it is issued before
                        // the SaveChanges that removes the row; when no row is found, this call is
                        // skipped.
                        CheckIn.DeleteCheckIn(ID, Enums.CheckInTargetType.LangDictionary, context);
                        context.SaveChanges();
                    }
                }
                return true;
            }
            catch
            {
                // The original exception is replaced by a plain Exception, which Delete's catch
                // turns into false after releasing the check-in.
                throw new Exception();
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
                    var item = context.DOC_LANGUAGE_CL_ITEMS.FirstOrDefault(x => x.Id == ID);

                    if (item != null)
                    {
                        item.IsDeleted = true;
                        // As in PhysicalDelete, the release goes through this context ahead of
                        // SaveChanges, and IsDeleted on the view model is set only after the save
                        // succeeds.
                        CheckIn.DeleteCheckIn(ID, Enums.CheckInTargetType.LangDictionary, context);
                        context.SaveChanges();
                        IsDeleted = true;
                    }
                }
                return true;
            }
            catch
            {
                // A failure surfaces as an exception rather than as false; when called from
                // Delete, it becomes a false result there.
                throw new Exception();
            }
        }
    }
}
