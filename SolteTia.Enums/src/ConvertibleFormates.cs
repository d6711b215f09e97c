/*
 * Bit flags for convertible file formats, meant to be combined with |; for example, docx | pdf
 * gives 0x0011.
 */
using System;

namespace SolteTia.Enums
{
    [Flags]
    public enum ConvertibleFormates
    {
        None = 0x0000,
        docx = 0x0001,
        odt =  0x0002,
        rtf =  0x0004,
        txt =  0x0008,
        pdf =  0x0010,
        xls =  0x0020
    }
}
