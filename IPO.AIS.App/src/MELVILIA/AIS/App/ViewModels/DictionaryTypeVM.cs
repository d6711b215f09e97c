/*
 * View-model for one document-type entry in the dictionary, linking the UI to DOC_TYPE_CL_ITEMS
 * rows through short-lived IPOContext instances. Delete and Edit hold a CheckIn lock on the record
 * for their whole run and release it in finally. Delete picks physical or logical removal
 * depending on whether any DOC_XML_ITEMS row refers to the type. The Check*InDB methods test
 * uniqueness of code and name before saving, and the Add methods insert a new row or update an
 * existing one found by code.
 */
namespace MELVILIA.AIS.App.ViewModels
{
    using System.Collections.Generic;
    using System.Data.Entity;
    using System.Linq;
    using SolteTia.CommonUI;
    using SolteTia.Enums;
    using SolteTia.Database;
    using MELVILIA.AIS.App.Views.AppWindows;

    /// <summary>
    /// Модель представления для типов документов в справочнике.
    /// </summary>
    public class DictionaryTypeVM : DictionaryItemVM
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DictionaryTypeVM"/> class.
        /// </summary>
        /// <param name="typeItem">Тип документа.</param>
        public DictionaryTypeVM(DOC_TYPE_CL_ITEM typeItem)
        {
            // Copies the entity's fields into the view-model. Later edits in the dialog change
            // only these copies until Edit or AddToDataBase writes them back.
            this.ID = typeItem.Id;
            this.Code = typeItem.Code;
            // Document types do not use a numeric code part, so it always starts empty.
            this.Code_Num = string.Empty;
            this.Name = typeItem.Name;
            this.Note = typeItem.Note;
            this.IsDeleted = typeItem.IsDeleted;
            this.ExistInSED = typeItem.ExistInSED;
            this.IsSelected = false;

            this.SedCodePrefix = "вд.";
            // For example, Code "12" gives SEDCode "вд.12". The value is computed once here and
            // does not follow later changes to Code.
            this.SEDCode = this.SedCodePrefix + this.Code;
        }

        /// <summary>
        /// The create new dictionary item.
        /// </summary>
        public static void CreateNewDictionaryItem()
        {
            // A blank entity is wrapped so that the details dialog can fill the view-model's
            // fields.
            var newDictionaryItem = new DOC_TYPE_CL_ITEM();
            var docDetailsVM = new DictionaryTypeVM(newDictionaryItem);
            var addNewDocDictionary = new DocDictionaryDetails(false, true, docDetailsVM, true);
            addNewDocDictionary.ShowDialog();
            // Nothing is written unless the dialog is confirmed. The values saved are the ones the
            // dialog left on the view-model.
            if (addNewDocDictionary.DialogResult == true)
            {
                docDetailsVM.AddToDataBase(
                    docDetailsVM.Code,
                    docDetailsVM.Code_Num,
                    docDetailsVM.Name,
                    docDetailsVM.Note);
            }
        }

        /// <inheritdoc/>
        public override bool Delete()
        {
            // Any exception makes Delete return false. The finally block releases the lock on
            // every path.
            try
            {
                // If another operation already holds the lock on this record, the user is warned
                // and nothing is deleted.
                if (!CheckIn.CheckCheckIn(CheckInTargetType.DocKindDictionary, this.ID))
                {
                    DialogFactory.ShowWarning(CheckIn.GetError(CheckInTargetType.DocKindDictionary, this.ID));
                    return false;
                }

                CheckIn.CreateCheckIn(OperationType.Справочник_Виды_документов_удаление_записи, this.ID, CheckInTargetType.DocKindDictionary);

                using (var context = new IPOContext())
                {
                    // A type still referenced by a DOC_XML_ITEMS row is only flagged as deleted,
                    // so those rows keep a valid reference. An unused type is removed outright.
                    var docType = context.DOC_XML_ITEMS.FirstOrDefault(x => x.ObjectType.Id == this.ID);

                    if (docType == null)
                    {
                        return this.PhysicalDelete();
                    }
                    else
                    {
                        return this.LogicalDelete();
                    }
                }
            }
            catch
            {
                return false;
            }
            finally
            {
                CheckIn.DeleteCheckIn(this.ID, CheckInTargetType.DocKindDictionary);
            }
        }

        /// <inheritdoc/>
        public override bool Restore()
        {
            // Returns true even when no row with this ID exists. In that case the view-model's
            // IsDeleted is left unchanged.
            try
            {
                using (var context = new IPOContext())
                {
                    var docType = context.DOC_TYPE_CL_ITEMS.FirstOrDefault(x => x.Id == this.ID);
                    if (docType != null)
                    {
                        docType.IsDeleted = false;
                        context.SaveChanges();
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

        /// <inheritdoc/>
        public override void Edit()
        {
            // Exceptions are rethrown to the caller, and the finally block still releases the
            // lock.
            try
            {
                if (!CheckIn.CheckCheckIn(CheckInTargetType.DocKindDictionary, this.ID))
                {
                    DialogFactory.ShowWarning(CheckIn.GetError(CheckInTargetType.DocKindDictionary, this.ID));
                    return;
                }

                CheckIn.CreateCheckIn(OperationType.Справочник_Виды_документов_редактирование_записи, this.ID, CheckInTargetType.DocKindDictionary);

                var dictionaryDetails = new DocDictionaryDetails(false, false, this, true);
                // The VM's current Name, Code and Note are saved only when the dialog is confirmed.
                dictionaryDetails.ShowDialog();
                if (dictionaryDetails.DialogResult != true)
                {
                    return;
                }

                using (var context = new IPOContext())
                {
                    var docType = context.DOC_TYPE_CL_ITEMS.FirstOrDefault(x => x.Id == this.ID);
                    if (docType == null)
                    {
                        // If the row has disappeared since the dialog opened, the edits are
                        // dropped without notice.
                        return;
                    }

                    // Only Name, Code and Note are written back. IsDeleted and the other fields
                    // keep their database values.
                    docType.Name = this.Name;
                    docType.Code = this.Code;
                    docType.Note = this.Note;
                    context.SaveChanges();
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                CheckIn.DeleteCheckIn(this.ID, CheckInTargetType.DocKindDictionary);
            }
        }

        /// <inheritdoc/>
        public override bool CheckCodeInDB(string code, bool isAddNew)
        {
            // Returns true when code may be used. When adding, any row with the same code fails.
            // When editing, only a row with a different Id fails. For example, when editing ID 5,
            // a match on ID 5 alone passes, but a match on ID 7 fails.
            using (var context = new IPOContext())
            {
                List<DOC_TYPE_CL_ITEM> docTypeItems = context.DOC_TYPE_CL_ITEMS.Where(x => x.Code == code).ToList();

                // если он создает новый и уже что-то такое есть
                if (isAddNew && docTypeItems.Count > 0)
                {
                    return false;
                }

                // если редактирует существующий, то проверяем,
                // не совпадает ли индекс с каким-либо другим
                if (!isAddNew)
                {
                    foreach (var documentType in docTypeItems)
                    {
                        if (documentType.Id != this.ID)
                        {
                            return false;
                        }
                    }
                }

                return true;
            }
        }

        /// <inheritdoc/>
        public override bool CheckNameInDB(string name, bool isAddNew)
        {
            // Same rule as CheckCodeInDB, applied to Name: a name held only by this record passes
            // when editing.
            using (var context = new IPOContext())
            {
                List<DOC_TYPE_CL_ITEM> docTypeItems = context.DOC_TYPE_CL_ITEMS.Where(x => x.Name == name).ToList();

                // если он создает новый и уже что-то такое есть
                if (isAddNew && docTypeItems.Count > 0)
                {
                    return false;
                }

                // если редактирует существующий, то проверяем,
                // не совпадает ли индекс с каким-либо другим
                if (!isAddNew)
                {
                    foreach (var documentType in docTypeItems)
                    {
                        if (documentType.Id != this.ID)
                        {
                            return false;
                        }
                    }
                }

                return true;
            }
        }

        /// <inheritdoc/>
        public override bool AddToDataBase(string code, string codeNum, string name, string note)
        {
            // The new row takes IsDeleted from the view-model. Any exception returns false instead
            // of propagating.
            try
            {
                using (var context = new IPOContext())
                {
                    var type = new DOC_TYPE_CL_ITEM();

                    type.Code = code;
                    type.Name = name;
                    type.Note = note;
                    type.IsDeleted = this.IsDeleted;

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

        /// <inheritdoc/>
        public override bool AddOrActualizeToDataBase(string code, string codeNum, string name, string note)
        {
            try
            {
                using (var context = new IPOContext())
                {
                    // The code is the match key. A row with that code has its name and note
                    // overwritten and is un-deleted, and a missing row is inserted through
                    // AddToDataBase in a separate context.
                    var docType = context.DOC_TYPE_CL_ITEMS.FirstOrDefault(x => x.Code == code);
                    if (docType == null)
                    {
                        this.AddToDataBase(code, codeNum, name, note);
                    }
                    else
                    {
                        docType.Note = note;
                        docType.Name = name;
                        docType.IsDeleted = false;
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
        /// Физически (удаление записи из базы данных) удаляет объект
        /// </summary>
        public bool PhysicalDelete()
        {
            // Returns true even when no row with this ID exists. Only a database error gives
            // false.
            try
            {
                using (var context = new IPOContext())
                {
                    var docTypeItem = context.DOC_TYPE_CL_ITEMS.FirstOrDefault(x => x.Id == this.ID);
                    if (docTypeItem != null)
                    {
                        context.DOC_TYPE_CL_ITEMS.Remove(docTypeItem);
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
        /// Логически (скрытие записи из интерфейса) удаляет объект
        /// </summary>
        public bool LogicalDelete()
        {
            // The view-model's IsDeleted is set only after the database save succeeds, and only if
            // the row was found.
            try
            {
                using (var context = new IPOContext())
                {
                    var docTypeItem = context.DOC_TYPE_CL_ITEMS.FirstOrDefault(x => x.Id == this.ID);
                    if (docTypeItem != null)
                    {
                        docTypeItem.IsDeleted = true;
                        context.SaveChanges();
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
        /// Метод позволяет получить из контекста базе данных объект "тип документа".
        /// </summary>
        /// <param name="context">Контекст базы данных.</param>
        /// <returns>Объект "тип документа".</returns>
        public DOC_TYPE_CL_ITEM GetDocType(IPOContext context)
        {
            // Uses the caller's context, so the returned entity is tracked there and changes to it
            // are saved by that context. Returns null if no row has this ID.
            return context.DOC_TYPE_CL_ITEMS
                .Where(x => x.Id == this.ID)
                .FirstOrDefault();
        }
    }
}
