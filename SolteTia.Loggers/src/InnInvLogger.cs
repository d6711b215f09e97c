namespace SolteTia.Loggers
{
    public sealed class InnInvLogger : LoggerBase<InnInvLogger>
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
            // Header and parameter lines all go through this logger's Write, so they share one log
            // and carry this method's name as caller.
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
            // Unlike the other header method, these two lines go to the trace log rather than this
            // logger's own log.
            TraceLogger.Instance.Write($"Версия ИПО_АИС: {sysVersion}, пользователь: {userLogin} / {userFio}");
            TraceLogger.Instance.Write($"++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++");
        }
    }
}
