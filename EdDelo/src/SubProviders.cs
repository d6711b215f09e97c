namespace EdDelo
{
    /// <summary>
    /// Часть провайдера, выполняющая запросы через него
    /// </summary>
    public abstract class _BaseSubProvider
    {
        /// <summary>Провайдер, через который выполняются запросы</summary>
        protected internal BaseProvider Owner { get; internal set; }
    }
}
