/*
 * Document sort orders, with implicit values 0 to 4 that match their ItemN prefixes.
 */
namespace SolteTia.Enums
{
    public enum DocSortMode
    {
        Item0_Пользовательская,
        Item1_ПорядковыйНомер,
        Item2_Дата_РегНом_СвязДокумент,
        Item3_Дата_РегНом,
        Item4_РегНом_Дата
    }
}
