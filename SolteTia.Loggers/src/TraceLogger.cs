namespace SolteTia.Loggers
{
    /// <summary>
    /// Shared trace logger; other loggers also write into it directly through Instance.
    /// </summary>
    public sealed class TraceLogger : LoggerBase<TraceLogger>
    {

        /// <summary>
        /// Запись заголовка о создании новой сверки описей
        /// </summary>
        /// <param name="userLogin">Логин пользователя</param>
        /// <param name="userFio">ФИО пользователя</param>
        /// <param name="sysVersion">Версия системы</param>
        /// <param name="deloListCount">Количество дел для сверки</param>
        public void WriteHeaderForInnInvCreate(string userLogin, string userFio, string sysVersion, int deloListCount)
        {
            // Same header as the inventory logger, but written to the trace log under this
            // method's name.
            WriteHeaderForNewRecord();
            Write($"Версия ИПО_АИС: {sysVersion}, пользователь: {userLogin} / {userFio}");
            Write($"Параметры формирования вн. описи: выделено дел {deloListCount}");
        }

        /// <summary>
        /// Запись заголовка о начале действий пользователя с записями внутренних описей (удаление, восстановление)
        /// </summary>
        /// <param name="userLogin">Логин пользователя</param>
        /// <param name="userFio">ФИО пользователя</param>
        /// <param name="sysVersion">Версия системы</param>
        public void WriteHeaderForInnInvDeleteRestore(string userLogin, string userFio, string sysVersion)
        {
            WriteHeaderForNewRecord();
            Write($"Версия ИПО_АИС: {sysVersion}, пользователь: {userLogin} / {userFio}");
            Write($"++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++");
        }
    }
}
