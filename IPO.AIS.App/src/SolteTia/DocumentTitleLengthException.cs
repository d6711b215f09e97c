/*
 * Exception holding a list of documents as text; its message reports documents whose contents
 * exceed 1500 characters.
 */
using System;

namespace SolteTia
{
    public class DocumentTitleLengthException : Exception
    {
        public string DocsList { get; } = string.Empty;

        public DocumentTitleLengthException(string docsList)
        {
            DocsList = docsList;
        }

        public string GetErrorText()
        {
            return $"В деле есть документы, у которых содержание составляет более 1500 символов";
        }
    }
}
