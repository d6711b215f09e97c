using System;

namespace EdDelo.Api
{
    /// <summary>
    /// Программа, которая работает с СЭД через библиотеку
    /// </summary>
    public enum AppTag
    {
        SolteTia
    }

    /// <summary>
    /// Создание провайдера СЭД по способу доступа
    /// </summary>
    public static class DeloProviderMgr
    {
        /// <summary>Последний созданный провайдер</summary>
        public static IDeloProvider Current { get; private set; }

        public static IDeloProvider GetProvider(DeloApiKind apiKind, AppTag appTag)
        {
            switch (apiKind)
            {
                case DeloApiKind.Server:
                    return Current = new GrafProvider();
                case DeloApiKind.Eapi:
                    return Current = new EapiProvider();
                default:
                    throw new ArgumentOutOfRangeException(nameof(apiKind));
            }
        }
    }
}
