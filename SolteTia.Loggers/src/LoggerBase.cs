using EdExtensions;
using NLog;
using System;
using System.Runtime.CompilerServices;

namespace SolteTia.Loggers
{
    /// <summary>
    /// Base for single-instance loggers: each subclass T gets its own static Instance and an NLog
    /// logger named after T.
    /// </summary>
    public abstract class LoggerBase<T> : IEdLogger where T : new()
    {
        private static T _instance;
        private static readonly object _locker = new object();

        /// <summary>
        /// Экземпляр класса
        /// </summary>
        public static T Instance
        {
            get
            {
                // Double-checked lock: the outer check avoids locking after creation, the inner
                // one stops two threads creating separate instances.
                if (_instance == null)
                {
                    lock (_locker)
                        if (_instance == null)
                        {
                            _instance = new T();
                        }
                }
                return _instance;
            }
        }

        private readonly Logger _loggerInstance;

        /// <summary>
        /// Экземпляр логгера (NLog)
        /// </summary>
        protected Logger LoggerInstance => _loggerInstance;

        /// <summary>
        /// Internal, so only classes in this assembly can derive; T still needs a public
        /// parameterless constructor for new T().
        /// </summary>
        internal LoggerBase()
        {
            _loggerInstance = NLog.LogManager.GetLogger(typeof(T).Name);
        }

        /// <summary>
        /// Метод, инициализирующий работу логгера
        /// </summary>
        public void Init()
        {
            Write("-------------------------------------------------------------------------------");
            Write("Инициализация...");
        }

        /// <summary>
        /// Метод записи заголовка сообщения
        /// </summary>
        /// <param name="callerMemberName">Имя вызывающего метода (автоматически заполняется атрибутом CallerMemberName)</param>
        public void WriteHeaderForNewRecord([CallerMemberName] string callerMemberName = "")
        {
            Write("\r\n");
            // Caller name followed by 100 dashes, so a header from a method named Init is 104
            // characters wide.
            Write(callerMemberName + "".PadRight(100, '-'));
        }

        /// <summary>
        /// Метод записи сообщения об ошибке со стеком вызовов
        /// </summary>
        /// <param name="ex">Сведения об ошибке</param>
        /// <param name="callerMemberName">Имя вызывающего метода (автоматически заполняется атрибутом CallerMemberName)</param>
        public void WriteWishStackTrace(Exception ex, [CallerMemberName] string callerMemberName = "")
        {
            // Rejected up front because the message below would otherwise fail on null while
            // reading the root message.
            if (ex == null)
                throw new ArgumentNullException();

            Write($"\r\n{callerMemberName}:\r\n{ex.GetRootMessage()}\r\n{ex.StackTrace}");
        }

        /// <summary>
        /// Метод записи сообщения
        /// </summary>
        /// <param name="message">Сообщение</param>
        /// <param name="callerMemberName">Имя вызывающего метода (автоматически заполняется атрибутом CallerMemberName)</param>
        public void Write(string message, [CallerMemberName] string callerMemberName = "")
        {
            // Every entry is written at Trace level, so TraceLogger's (the first rule of
            // NLog.config) disappear whenever trace output is switched off through SetEnableTraceLog.
            LoggerInstance.Trace($"{callerMemberName}: {message}");
        }

        /// <summary>
        /// Метод записи сообщения об ошибке
        /// </summary>
        /// <param name="exception">Сведения об ошибке</param>
        /// <param name="callerMemberName">Имя вызывающего метода (автоматически заполняется атрибутом CallerMemberName)</param>
        public void Write(Exception exception, [CallerMemberName] string callerMemberName = "")
        {
            // Only the root message is written, without the stack trace; use WriteWishStackTrace
            // when the trace is needed.
            LoggerInstance.Trace($"{callerMemberName}: {exception.GetRootMessage()}");
        }

        /// <summary>
        /// Метод записи сообщения об ошибке
        /// </summary>
        /// <param name="message">Сообщение</param>
        /// <param name="exception">Сведения об ошибке</param>
        /// <param name="callerMemberName">Имя вызывающего метода (автоматически заполняется атрибутом CallerMemberName)</param>
        public void Write(string message, Exception exception, [CallerMemberName] string callerMemberName = "")
        {
            LoggerInstance.Trace($"{callerMemberName}: {exception.GetRootMessage()} ({message})");
        }
    }
}
