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
}
