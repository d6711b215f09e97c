/*
 * Exception for a document holding files with the same names and hashes; the constructor joins the
 * pairs into one string that GetErrorText puts into its message.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SolteTia
{
    public class FilesDuplicateException : Exception
    {
        public string FilesAndHashes;

        public FilesDuplicateException(string docNumber, string docDate, Dictionary<string, string> filesAndHashesDictionary)
        {
            DocNumber = docNumber;
            DocDate = docDate;

            var sb = new StringBuilder();
            foreach (var kvp in filesAndHashesDictionary)
            {
               
                sb.Append(" имя - " + kvp.Key + ", хеш - " + kvp.Value + ";");
               
            }

            // The dictionary needs at least one entry: Substring drops the trailing semicolon, so
            // {"a.pdf": "h1"} gives " имя - a.pdf, хеш - h1", but with no entries the length
            // passed is -1 and Substring throws.
            FilesAndHashes = sb.ToString().Substring(0, sb.Length - 1);
        }

        public string DocNumber { get; set; }
        public string DocDate { get; set; }

        public string GetErrorText()
        {
            return $"В документе № {DocNumber} от {DocDate} присутствуют файлы с одинаковыми именами и хеш-значениями:{FilesAndHashes}. Дальнейшее формирование описи невозможно.";
        }
    }
}
