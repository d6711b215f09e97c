/*
 * Exception for a document whose files repeat the same names and hashes: the constructor flattens
 * the name-hash pairs into FilesAndHashes, and GetErrorText builds the message from the number,
 * date and that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MELVILIA.AIS.App.CustomExceptions
{
    public class FilesDuplicateException : Exception
    {
        public string DocNumber { get; set; }
        public string DocDate { get; set; }
        public string FilesAndHashes;

        public FilesDuplicateException(string docNumber, string docDate, Dictionary<string, string> filesAndHashesDictionary)
        {
            DocNumber = docNumber;
            DocDate = docDate;
            StringBuilder sb = new StringBuilder();
            foreach (var item in filesAndHashesDictionary)
            {
                sb.Append(" имя - " + item.Key + ", хеш - " + item.Value + ";");

            }
            // Drops the trailing ';' so GetErrorText can end with '.'; one entry gives " имя - a,
            // хеш - h". An empty dictionary makes the length -1, and Substring throws
            // ArgumentOutOfRangeException.
            FilesAndHashes = sb.ToString().Substring(0, sb.Length-1);
        }

        public string GetErrorText()
        {
            return "В документе № " + DocNumber + " от " + DocDate + " присутствуют файлы с одинаковыми именами и хеш-значениями:" + FilesAndHashes + ". Дальнейшее формирование описи невозможно.";
        }
    }
}
