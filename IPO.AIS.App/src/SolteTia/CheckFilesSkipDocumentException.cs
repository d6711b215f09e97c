/*
 * Exception that carries a file's name, date and two integer identifiers, so a handler can tell
 * which file of which document led to the skip.
 */
using SolteTia.Database;
using System;

namespace SolteTia
{
    public class CheckFilesSkipDocumentException : Exception
    {
        public CheckFilesSkipDocumentException(string fileName, DateTime fileDate, int edsIsn, int fileIsn)
        {
            FileName = fileName;
            FileDate = fileDate;
            EdsIsn = edsIsn;
            FileIsn = fileIsn;
        }

        public string FileName { get; set; }


        public DateTime FileDate { get; set; }


        public int FileIsn { get; set; }

        public int EdsIsn { get; set; }

    }
}
