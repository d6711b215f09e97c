/*
 * Exception carrying a list of documents whose content is too long; GetErrorText returns fixed
 * text without that list.
 */
using System;

namespace MELVILIA.AIS.App;

public class DocumentTitleLengthException : Exception
{
    public string DocsList { get; } = string.Empty;

    public DocumentTitleLengthException(string docsList)
    {
        this.DocsList = docsList;
    }

    public string GetErrorText()
    {
        return "В деле есть документы, у которых содержание составляет более 1500 символов";
    }
}
