namespace MELVILIA.AIS.App;
using System;
using SolteTia.Enums;

/// <summary>
/// Unlike the document-level variant, only the kind is set on construction; other fields are filled
/// later.
/// </summary>
internal sealed class CheckFilesSkipFileException : Exception
{
    public CheckFilesSkipFileException(CheckFilesExceptionType filesExceptionType)
    {
        this.ExceptionType = filesExceptionType;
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
    /// ISN ЭП файла
    /// </summary>
    public int EdsIsn { get; set; }

    /// <summary>
    /// Вид исключения при проверке документов на ЭП
    /// </summary>
    public CheckFilesExceptionType ExceptionType { get; set; }
}
