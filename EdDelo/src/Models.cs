using System;
using System.Collections.Generic;

namespace EdDelo
{
    /// <summary>
    /// Элемент справочника подразделений СЭД
    /// </summary>
    public sealed class Department_CL : IClassif
    {
        public int Isn { get; set; }
        /// <summary>Код (DUE)</summary>
        public string DCode { get; set; }
        public string Name { get; set; }
        /// <summary>Должностное лицо (не подразделение)</summary>
        public bool IsNode { get; set; }
        /// <summary>Вес для сортировки</summary>
        public int Ves { get; set; }
        public bool SelectedInList { get; set; }
        public string DisplayValue => Name;

        public override string ToString() => Name;
    }

    /// <summary>
    /// Картотека
    /// </summary>
    public sealed class CardModel
    {
        public int Isn { get; set; }
        public string DCode { get; set; }
        public string Name { get; set; }
        public IEnumerable<CardPermission> Permissions { get; set; } = new CardPermission[0];
    }

    /// <summary>
    /// Картотека регистрации с группами документов
    /// </summary>
    public sealed class CardFullModel
    {
        public CardModel Card { get; set; }
        /// <summary>Основная картотека пользователя</summary>
        public bool IsMain { get; set; }
        public Uri IsMainImage { get; set; }
        public List<EdDocGroupModel> DocGroups { get; set; } = new List<EdDocGroupModel>();
    }

    /// <summary>
    /// Группа документов
    /// </summary>
    public sealed class EdDocGroupModel
    {
        public int Isn { get; set; }
        public string Name { get; set; }
        /// <summary>Шаблон номера</summary>
        public string Pattern { get; set; } = string.Empty;
        /// <summary>1 - оригинал в электронном виде</summary>
        public int EDocument { get; set; }
        public int Weight { get; set; }
        public RcType RcKind { get; set; }
        public bool Hidden { get; set; }
        public Uri IconUri { get; set; }
        /// <summary>Адресаты группы по умолчанию</summary>
        public IEnumerable<Department_CL> GeneralWhosList { get; set; } = new Department_CL[0];
    }

    /// <summary>
    /// Результат диалога регистрации
    /// </summary>
    public sealed class RegDialogResult
    {
        public int SelectedCardIsn { get; set; }
        public string SelectedCardDue { get; set; }
        public string SelectedCardName { get; set; }
        public bool SetEdDoc { get; set; }
        public EdDocGroupModel DocGroup { get; set; }
        public Department_CL[] Whos { get; set; }
        public bool AllowForward { get; set; }
    }

    /// <summary>
    /// Параметры выбора из справочника
    /// </summary>
    public sealed class ClassifSelectorOptions
    {
        public SelectKind Select { get; set; }
        /// <summary>null - можно выбрать любой элемент</summary>
        public ItemTypeKind? ItemType { get; set; }
        public string Filter { get; set; }
    }

    /// <summary>
    /// Элемент справочника в диалоге выбора
    /// </summary>
    public interface IClassif
    {
        int Isn { get; }
        bool IsNode { get; }
        string DisplayValue { get; }
        bool SelectedInList { get; set; }
    }

    /// <summary>
    /// Источник элементов справочника для диалога выбора
    /// </summary>
    public interface IGrafClassifRepo
    {
        System.Threading.Tasks.Task<IClassif[]> GetAsync(ClassifSelectorOptions options);
        System.Threading.Tasks.Task<IClassif[]> GetAsync(string parentIsn, ClassifSelectorOptions options);
    }

    /// <summary>
    /// Подразделение для диалога выбора номенклатуры
    /// </summary>
    public sealed class DepartmentModelSS
    {
        public int ISN_NODE { get; set; }
        public int ISN_HIGH_NODE { get; set; }
        public string CLASSIF_NAME { get; set; }
        public bool DELETED { get; set; }
        public bool HasChild { get; set; }
        public List<NomenclModel> NomenclList { get; set; } = new List<NomenclModel>();

        public override string ToString() => CLASSIF_NAME;
    }

    /// <summary>
    /// Номенклатура дел
    /// </summary>
    public sealed class NomenclModel
    {
        public int YEAR_NUMBER { get; set; }
        public int? END_YEAR { get; set; }
        public string NOM_NUMBER { get; set; }
        public string CLASSIF_NAME { get; set; }
    }

    /// <summary>
    /// Основные реквизиты РК
    /// </summary>
    public sealed class DpFlatRc
    {
        public DpFlatRc(int rcIsn, int kind)
        {
            RcIsn = rcIsn;
            Kind = (RcType)kind;
        }

        public int RcIsn { get; }
        public RcType Kind { get; }
        public string CardRegDue { get; set; }
        public string RegNumber { get; set; }
        public DateTime RegDate { get; set; }
        public DateTime? PlanDate { get; set; }
        public DateTime? FactDate { get; set; }
        public string Contents { get; set; }
        public string Note { get; set; }
        public bool IsCollective { get; set; }
        public bool IsAnonim { get; set; }
    }

    /// <summary>
    /// Адресат (отправка) РК
    /// </summary>
    public sealed class AddrModel
    {
        public AddrModel(int isn, int rcIsn, object sendPerson, object isnDelivery, object sendDate, object isnContact, object note, object regN, object regDate)
        {
        }
    }

    /// <summary>
    /// ЭЦП файла, полученная с сервера СЭД
    /// </summary>
    public sealed class GrafEds
    {
        public GrafEds(string raw, string signBase64)
        {
        }
    }

    /// <summary>
    /// Параметры подключения из office.ini клиента СЭД
    /// </summary>
    public sealed class ParsedOfficeIni
    {
        public DatabaseKind DBMSType { get; set; }
        public LoginKind LoginType { get; set; }
    }

    /// <summary>
    /// Способ входа в СЭД (office.ini)
    /// </summary>
    public enum LoginKind
    {
        ViaUsernameAndPassword,
        ViaOsAccess
    }
}
