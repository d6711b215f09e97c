namespace SolteTia.Enums
{
    /// <summary>
    /// Состояние подразделения в дереве: есть ли дочерние подразделения и удалено ли оно
    /// </summary>
    public enum DepTreeStatusKind
    {
        ContainChilds,
        NoChild,
        ContainChilds_Deleted,
        NoChilds_Deleted
    }
}
