namespace MELVILIA.AIS.App
{
    /// <summary>
    /// Справочник документов: номер совпадает с номером справочника на вкладке "Справочники"
    /// </summary>
    public enum DictTypeEnum
    {
        Language = 1,
        DocType = 2,
        DocClass = 3
    }

    /// <summary>
    /// Справочники организаций (после справочников документов в списке вкладки "Справочники")
    /// </summary>
    public enum DictionaryTypeIndex
    {
        OrganizationType = 4,
        Organization = 5
    }

    /// <summary>
    /// Колонки списка справочника
    /// </summary>
    public enum DictListViewInEquals
    {
        DictParentCode = 3
    }
}
