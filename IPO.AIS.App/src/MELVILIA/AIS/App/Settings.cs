namespace MELVILIA.AIS.App
{
    /// <summary>
    /// Outcomes of the signature and registration check done before a document is sent; the numeric
    /// values are explicit, so changing them changes every stored or compared value.
    /// </summary>
    public enum CheckSignatureResultKind
    {
        /// <summary>
        /// Документ успешно зарегистрирован, подписан СЭП и актуален
        /// </summary>
        Null = 0,

        /// <summary>
        /// Документ не зарегистрирован и этот факт будет указан при формировании отправки.
        /// При этом в исх. номере указывается префикс "Проект"
        /// </summary>
        CheckIn = 1,

        /// <summary>
        /// Документ зарегистрирован, действие по отправке документа не возможно.
        /// Формируется справка о том, что был отправлен не актуальный документ.
        /// </summary>
        NotActual = 2,

        /// <summary>
        /// Документ имеет признак "ДСП"
        /// </summary>
        Protected = 3,

        /// <summary>
        /// Возможность пересдачи документаов СЭДа для повторной отправки.
        /// </summary>
        IsHaveDocx = 4,

        /// <summary>
        /// Для выделенного электронного документа нет ЭЦП.
        /// Передача не возможна.
        /// </summary>
        NoEdsDelo = 5,

        /// <summary>
        /// Для выделенного электронного документа имеется ЭЦП
        /// (АВТОР/Одобрил/СогоаслоСРуковд/Подписал),
        /// различия в составе ЭЦП для разных НП.
        /// </summary>
        HasEdsDelo = 6,

        /// <summary>
        /// Для выделенного ПСО ЭД имеется ЭЦП одного из видов:
        /// (ПОДПИСАЛ/С.РУКОВОДИТЕЛЕМ/ОДОБРИЛ/РЕЗОЛЮЦИЯ/ДОКУМЕНТ).
        /// </summary>
        HasApproveEdsPso = 7,

        /// <summary>
        /// Для выделенного ПСО ЭД имеется ЭЦП инициатора,
        /// которая не удовлетворяет условиям
        /// отправки других на основании комбинации НП.
        /// </summary>
        HasHCreatorEdsPso = 8,

        /// <summary>
        /// Для выделенного ПСО ЭД отсутствует ЭЦП.
        /// </summary>
        NoEdsPso = 9
    }

    /// <summary>
    /// Stored as a byte, so the type takes at most 256 values; the explicit numbers keep saved
    /// settings readable if members are reordered.
    /// </summary>
    internal enum SettingValueType : byte
    {
        /// <summary>
        /// The setting value is kept as text.
        /// </summary>
        StringValue = 0,
        /// <summary>
        /// The setting value is a flag.
        /// </summary>
        BoolValue = 1,
        /// <summary>
        /// The setting value is an integer.
        /// </summary>
        IntValue = 2
    }
}
