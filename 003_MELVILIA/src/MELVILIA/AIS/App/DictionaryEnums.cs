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
    /// Режим сортировки списка документов (значения DocSortMode): NoSort - порядок пользователя
    /// </summary>
    public static class ListSortMode
    {
        public const int NoSort = (int)SolteTia.Enums.DocSortMode.Item0_Пользовательская;
        public const int SortedByEosOrder = (int)SolteTia.Enums.DocSortMode.Item2_Дата_РегНом_СвязДокумент;
    }
}
