using System;
using System.ComponentModel;
using System.Reflection;

namespace EdExtensions
{
    /// <summary>
    /// Общие расширения
    /// </summary>
    public static class Exts_General
    {
        /// <summary>
        /// Описание значения перечисления из атрибута [Description]; без атрибута - имя значения
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            if (value == null)
                return string.Empty;

            string name = value.ToString();
            FieldInfo field = value.GetType().GetField(name);
            var attribute = field?.GetCustomAttribute<DescriptionAttribute>(false);
            return attribute?.Description ?? name;
        }

        /// <summary>
        /// Сообщение самого внутреннего исключения
        /// </summary>
        public static string GetRootMessage(this Exception exception)
        {
            if (exception == null)
                return string.Empty;

            var root = exception;
            while (root.InnerException != null)
                root = root.InnerException;
            return root.Message;
        }
    }
}
