/*
 * Enumerates the kinds of file-check failure, each tagged with a Description text. For three
 * members that text differs from the member name, e.g. FileNotFound carries "FileNotFoundError".
 */
using System.ComponentModel;

namespace SolteTia.Enums
{
    public enum CheckFilesExceptionType
    {
        [Description("EdsError")]
        EdsError = 0,

        [Description("FileSizeError")]
        FileSizeError = 1,

        [Description("FileNotFoundError")]
        FileNotFound = 2,

        [Description("FileNotPdfA1A2Error")]
        FileNotPdfA1A2 = 3,

        [Description("MultiEdsError")]
        MultiEds = 4,

        [Description("XmlError")]
        XmlError = 5,

        [Description("NameError")]
        NameError = 6
    }
}
