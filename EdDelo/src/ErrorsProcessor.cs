/*
 * Checks parsed server responses, given as dictionaries of fields, and turns reported failures
 * into exceptions that carry the server's text. ProcessRequestErrors looks at the error list of a
 * GraphQL reply, and ProcessObjErrors looks at the result object of a change.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EdDelo
{
    /// <summary>
    /// Проверка ответов сервера СЭД на ошибки
    /// </summary>
    public static class ErrorsProcessor
    {
        /// <summary>
        /// Ошибки запроса GraphQL (список "errors" ответа) - исключение с первым сообщением
        /// </summary>
        public static void ProcessRequestErrors(dynamic response)
        {
            // Anything that is not a field dictionary, or has no "errors" sequence, counts as
            // success and returns silently.
            if (!(response is IDictionary<string, object> fields) || !fields.TryGetValue("errors", out object value) || !(value is IEnumerable<object> errors))
                return;
            var list = errors.ToList();
            if (list.Count == 0)
                return;
            // Entries that are not dictionaries, or that lack a non-empty message, are skipped, so
            // only the first usable message is thrown.
            string message = list.OfType<IDictionary<string, object>>()
                .Select(x => x.TryGetValue("message", out object text) ? text as string : null)
                .FirstOrDefault(x => !string.IsNullOrEmpty(x));
            throw new Exception(message ?? "Ошибка выполнения запроса к серверу СЭД.");
        }

        /// <summary>
        /// Результат изменения объекта (success, message, systemMessage) - исключение, если success не true
        /// </summary>
        public static void ProcessObjErrors(dynamic result)
        {
            if (!(result is IDictionary<string, object> fields))
                throw new Exception("Сервер СЭД не вернул результат операции.");
            // Only a boolean true passes. A missing field, null or the string "true" all lead to
            // the exception.
            if (fields.TryGetValue("success", out object success) && success is bool ok && ok)
                return;
            string message = fields.TryGetValue("message", out object text) ? text as string : null;
            string systemMessage = fields.TryGetValue("systemMessage", out object systemText) ? systemText as string : null;
            throw new Exception(string.IsNullOrEmpty(message) ? systemMessage ?? "Операция не выполнена сервером СЭД." : message);
        }
    }
}
