using System.ComponentModel;

namespace EdDelo
{
    /// <summary>
    /// Вид РК (значения совпадают с KIND_DOC СЭД)
    /// </summary>
    public enum RcType
    {
        [Description("Неопределенный")]
        Неопределен = 0,
        [Description("Входящий")]
        Входящий = 1,
        [Description("Письмо гражданина")]
        Письмо = 2,
        [Description("Исходящий")]
        Исходящий = 3
    }

    /// <summary>
    /// Способ доступа к СЭД
    /// </summary>
    public enum DeloApiKind
    {
        /// <summary>API СЭД и SQL-запросы к ее базе данных (EapiProvider)</summary>
        Eapi,
        /// <summary>Сервер СЭД: GraphQL-запросы через CoreHost (GrafProvider)</summary>
        Server
    }

    /// <summary>
    /// Способ аутентификации в СЭД
    /// </summary>
    public enum AuthKindEnum
    {
        /// <summary>Логин и пароль СУБД</summary>
        Standard,
        /// <summary>Учетная запись Windows</summary>
        AD,
        /// <summary>Логин и пароль пользователя сервера СЭД</summary>
        UTP
    }

    /// <summary>
    /// СУБД базы данных СЭД
    /// </summary>
    public enum DatabaseKind
    {
        MSSQL,
        Oracle
    }

    /// <summary>
    /// Тип значения дополнительного реквизита
    /// </summary>
    public enum DataTypeKind
    {
        String,
        Number
    }

    /// <summary>
    /// Группы документов, показываемые в диалоге регистрации
    /// </summary>
    public enum GroupsToShow
    {
        Все,
        Вхд,
        Исх,
        Обр
    }

    /// <summary>
    /// Какие элементы справочника можно выбрать
    /// </summary>
    public enum ItemTypeKind
    {
        All,
        Leaf,
        Node
    }

    /// <summary>
    /// Выбор одного или нескольких элементов справочника
    /// </summary>
    public enum SelectKind
    {
        One,
        Many
    }

    /// <summary>
    /// Права картотеки
    /// </summary>
    public enum CardPermission
    {
        SovetRcUnits,
        Journal,
        ControlList,
        SelfAssignment,
        Reestr,
        Memorandum,
        Orders,
        Prepare,
        Completion,
        Responses,
        Accept,
        Resend,
        Remove,
        Copy_paste,
        Laboratory,
        MFC,
        CitizenQ,
        RegisterOwn,
        RecRoute,
        SignPad,
        Agreement,
        /// <summary>Номенклатура дел</summary>
        NomenclClassif,
        /// <summary>Подшивка дел</summary>
        PODD_R
    }

    /// <summary>
    /// Функции картотеки, соответствующие правам (FuncAssociation)
    /// </summary>
    public enum FuncList
    {
        SovetRcUnits,
        Journal,
        ControlList,
        SelfAssignment,
        Reestr,
        Memorandum,
        Orders,
        Prepare,
        Completion,
        Responses,
        Accept,
        Resend,
        Remove,
        Copy_paste,
        Laboratory,
        MFC,
        CitizenQ,
        RegisterOwn,
        RecRoute,
        SignPad,
        Agreement
    }
}
