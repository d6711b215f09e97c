/*
 * Wraps WPF MessageBox calls with fixed buttons and icons. Each call is modal and returns only
 * after the user closes the box.
 */
using EdExtensions;
using System;
using System.Windows;

namespace SolteTia.CommonUI
{
    /// <summary>
    /// Стандартные диалоговые окна приложения
    /// </summary>
    public static class DialogFactory
    {
        /// <summary>
        /// Only the message and an optional caption vary among the three show methods, while the OK
        /// button and the icon are fixed for each method.
        /// </summary>
        public static void ShowError(string message, string header = "Ошибка")
        {
            MessageBox.Show(message, header, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void ShowWarning(string message, string header = "Предупреждение")
        {
            MessageBox.Show(message, header, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public static void ShowInfo(string message, string header = "Информация")
        {
            MessageBox.Show(message, header, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Вопрос Да/Нет; true - пользователь ответил "Да"
        /// </summary>
        public static bool AskYesNo(string message, string header)
        {
            // Any result other than Yes gives false.
            return MessageBox.Show(message, header, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Сообщение о необработанном исключении: исходная причина и стек вызовов
        /// </summary>
        public static void ShowUnhandledException(Exception exception, string header = "Необработанное исключение")
        {
            // The stack trace is that of the exception passed in, not of its inner causes. For an
            // exception that was never thrown it is null and prints as empty.
            MessageBox.Show($"{exception.GetRootMessage()}\r\n\r\n{exception.StackTrace}", header, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
