namespace EdExtensions
{
    /// <summary>
    /// Признак журнала библиотек (реализуется LoggerBase); члены через интерфейс не вызываются
    /// </summary>
    public interface IEdLogger
    {
    }
}
