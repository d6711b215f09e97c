using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolteTia.Database
{
    /// <summary>
    /// Таблица служит для формирования комманд (RcapsSedRegRequest) 
    /// на регистрацию электронных образов пакетов с документами 
    /// и получения ответов (RcapsSedRegResponse) по следующим сценариям:
    /// 1) Передача ПСО страна -> архив
    /// 2) Передача дел/описей из архива в страну
    /// 3) Передача новых "документов" в страну
    /// 
    /// Таблица интересует, продажа 65,
    /// </summary>
    [Table("SEDINAIS")]
    public sealed class SEDINAIS_ITEM : BaseEntity
    {
        /// <summary>
        /// Backed properties use SetPropertyCustom so the base entity sees every change.
        /// </summary>
        private string _sedIdFromIpo;
        /// <summary>
        /// 65.1: Уникальный идентификатор ЭО (стран -> архив)
        /// </summary>
        public string SedIdFromIpo
        {
            get => _sedIdFromIpo;
            set => SetPropertyCustom(ref _sedIdFromIpo, value);
        }

        /// <summary>
        /// Filled when the registration request goes out. It stays null until then, which shows
        /// that nothing has been sent for this row yet.
        /// </summary>
        private DateTime? _regRequestTs;
        /// <summary>
        /// Дата-время запроса 
        /// на регистрацию множества 
        /// электронных образов документов 
        /// в единице хранения (МЭД).
        /// </summary>
        public DateTime? RegRequestTs
        {
            get => _regRequestTs;
            set => SetPropertyCustom(ref _regRequestTs, value);
        }

        /// <summary>
        /// Nullable so a row can exist before a request id has been given to it.
        /// </summary>
        private Guid? _regRequestId;
        /// <summary>
        /// Внешний идентификатор запроса 
        /// на регистрацию множества 
        /// электронных образов документов 
        /// (МЭД).
        /// </summary>
        public Guid? RegRequestId
        {
            get => _regRequestId;
            set => SetPropertyCustom(ref _regRequestId, value);
        }

        /// <summary>
        /// Stays null until a response arrives. A row with a request time but no response time is
        /// still waiting for an answer.
        /// </summary>
        private DateTime? _regResponseTs;
        /// <summary>
        /// Дата-время ответа 
        /// на регистрацию множества 
        /// электронных образов документов 
        /// в единице хранения (МЭД) 
        /// </summary>
        public DateTime? RegResponseTs
        {
            get => _regResponseTs;
            set => SetPropertyCustom(ref _regResponseTs, value);
        }

        /// <summary>
        /// Stays null until a response arrives, so it cannot be used to match rows that are still
        /// waiting.
        /// </summary>
        private Guid? _regResponseId;
        /// <summary>
        /// Внешний идентификатор ответа 
        /// на регистрацию множества 
        /// электронных образов документов 
        /// </summary>
        public Guid? RegResponseId
        {
            get => _regResponseId;
            set => SetPropertyCustom(ref _regResponseId, value);
        }

        /// <summary>
        /// Fills the opposite direction to SedIdFromIpo. A single row may carry only one of the two
        /// ids.
        /// </summary>
        private string _sedIdFromAis;
        /// <summary>
        /// Уникальный идентификатор ЭО (архив -> страна)
        /// </summary>
        public string SedIdFromAis
        {
            get => _sedIdFromAis;
            set => SetPropertyCustom(ref _sedIdFromAis, value);
        }

        /// <summary>
        /// Stored as a string, not a number, so the value "0" can be kept as written.
        /// </summary>
        private string _fundNumber;
        /// <summary>
        /// Номер фонда (по умолчанию равен "0").
        /// "0" - в случае ПСО, 
        /// числовому значению - в будущем 
        /// </summary>
        public string FundNumber
        {
            get => _fundNumber;
            set => SetPropertyCustom(ref _fundNumber, value);
        }

    }
}
