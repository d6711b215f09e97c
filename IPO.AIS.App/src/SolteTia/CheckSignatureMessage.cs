using System;

namespace SolteTia
{
    /// <summary>
    /// One row of signature-check output; the parameterless constructor lets all properties be set
    /// afterwards.
    /// </summary>
    public class CheckSignatureMessage
    {
        public CheckSignatureMessage()
        {
        }

        public CheckSignatureMessage(bool? isSuccess, string number, string fileName, string edsType, DateTime? signDate, string edsOwner, string checkResult)
        {
            // IsSuccess is nullable, so null marks a row with no outcome yet, as distinct from a
            // failure.
            IsSuccess = isSuccess;
            Number = number;
            FileName = fileName;
            EdsType = edsType;
            // SignDate is nullable for signatures whose signing time could not be read.
            SignDate = signDate;
            EdsOwner = edsOwner;
            CheckResult = checkResult;
        }

        /// <summary>
        /// Состояние отправки сообщения (True - успех)
        /// </summary>
        public bool? IsSuccess { get; set; }

        /// <summary>
        /// Номер сообщения
        /// </summary>
        public string Number { get; set; }

        /// <summary>
        /// Наименование файла
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Тип ЭЦП
        /// </summary>
        public string EdsType { get; set; }

        /// <summary>
        /// Дата подписи
        /// </summary>
        public DateTime? SignDate { get; set; }

        /// <summary>
        /// Владелец ЭЦП (ИНН)
        /// </summary>
        public string EdsOwner { get; set; }

        /// <summary>
        /// Результат проверки подписи
        /// </summary>
        public string CheckResult { get; set; }
    }
}
