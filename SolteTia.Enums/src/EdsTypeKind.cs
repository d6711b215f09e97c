using System.Xml.Serialization;

namespace SolteTia.Enums
{
    /// <summary>
    /// Byte-backed; only 0 and 1 have captions in EdsTypeKindExtensions.
    /// </summary>
    public enum EdsTypeKind : byte
    {
        [System.ComponentModel.Description("ЭЦП составителя ПСО")]
        CreatorEds = 0,
        [System.ComponentModel.Description("ЭЦП утверждающего ПСО")]
        ApproverEds = 1,
        /// <summary>Подпись, проверенная средствами Авест (результат проверки без роли подписанта)</summary>
        [System.ComponentModel.Description("ЭЦП Авест")]
        Avest = 2
    };
}
