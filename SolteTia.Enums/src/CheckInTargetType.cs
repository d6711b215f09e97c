/*
 * Lists what a check-in can target, with explicit values 0 to 6 and a Russian Description caption
 * on each. The last three captions name dictionaries of languages, document classes and document
 * kinds.
 */
using SolteTia.Enums;
using System.ComponentModel;

namespace SolteTia.Enums
{
    public enum CheckInTargetType
    {
        [Description("Дело")]
        ISNDelo = 0,

        [Description("Псо")]
        PsoId = 1,

        [Description("Псо xml")]
        PsxId = 2,

        [Description("Вн. опись")]
        IDXmlInInv = 3,

        [Description("Словарь языков")]
        LangDictionary = 4,

        [Description("Словарь классов документа")]
        DocClassDictionary = 5,

        [Description("Словарь видов документа")]
        DocKindDictionary = 6
    }
}
