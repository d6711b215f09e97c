namespace EdStorage
{
    /// <summary>
    /// Базовый класс хранимых настроек библиотек (T - класс настроек)
    /// </summary>
    public abstract class BaseEdStorage<T> where T : BaseEdStorage<T>
    {
    }
}
