namespace SolteTia.TelleNor
{
    /// <summary>
    /// Сведения о подключении к СЭД ДЕЛО и о версии ее клиента
    /// </summary>
    public static class EosDeloVariables
    {
        /// <summary>Сервер БД СЭД</summary>
        public static string DeloSrv { get; set; }
        /// <summary>Владелец (база данных) СЭД</summary>
        public static string DeloDbs { get; set; }
        /// <summary>Полная версия клиента СЭД</summary>
        public static string DeloClientFullVersion { get; set; }
        /// <summary>Основная версия клиента СЭД</summary>
        public static int DeloClientMainVersion { get; set; }
    }
}
