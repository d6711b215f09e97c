namespace SolteTia.TelleNor
{
    /// <summary>
    /// Состояние дела номенклатуры в СЭД: закрытое дело передано на архивное хранение
    /// </summary>
    public enum DeloState
    {
        Открыто,
        Закрыто
    }
}
