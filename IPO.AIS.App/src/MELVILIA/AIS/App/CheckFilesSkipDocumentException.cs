using System;

namespace MELVILIA.AIS.App;

/// <summary>
/// Carries the identity of a document skipped during signature checking.
/// </summary>
public class CheckFilesSkipDocumentException : Exception
{
    /// <summary>
    /// Unlike the file-level variant, all identifiers are fixed when the exception is thrown.
    /// </summary>
    public CheckFilesSkipDocumentException(string fileName, DateTime fileDate, int edsIsn, int fileIsn)
    {
        this.FileName = fileName;
        this.FileDate = fileDate;
        this.EdsIsn = edsIsn;
        this.FileIsn = fileIsn;
    }

    /// <summary>
    /// Имя документа
    /// </summary>
    public string FileName { get; set; }

    /// <summary>
    /// Дата документа
    /// </summary>
    public DateTime FileDate { get; set; }

    /// <summary>
    /// ISN документа
    /// </summary>
    public int FileIsn { get; set; }

    /// <summary>
    /// ISN ЭП файла
    /// </summary>
    public int EdsIsn { get; set; }
}
