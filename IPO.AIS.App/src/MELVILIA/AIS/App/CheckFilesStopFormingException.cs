/*
 * Carries the details of one file check that failed while an inventory was being formed, and turns
 * them into a Russian message for the user. The constructor takes only the failure kind. The
 * document number and date, file name and date, and signature ISN are set afterwards through
 * properties, and GetErrorText reads them.
 */
using System;
using SolteTia.Enums;

namespace MELVILIA.AIS.App
{
    internal sealed class CheckFilesStopFormingException : Exception
    {
        public CheckFilesStopFormingException(CheckFilesExceptionType exceptionType)
        {
            ExceptionType = exceptionType;
        }

        public string GetErrorText()
        {
            // Any ExceptionType other than EdsError, FileNotPdfA1A2 and NameError falls through to
            // the zero-size file message. Dates are printed with ToShortDateString, so their
            // format follows the current culture.
            if (ExceptionType == CheckFilesExceptionType.EdsError)
                return $"В документе № {DocNum} от {DocDate.ToShortDateString()} в файле - " +
                    $"{FileName} от {FileDate.ToShortDateString()} обнаружена ЭЦП с многострочным атрибутом " +
                    $"ISN ЭЦП - {EdsIsn}. Дальнейшее формирование описи невозможно.";
            else if(ExceptionType == CheckFilesExceptionType.FileNotPdfA1A2)
                return $"В документе № {DocNum} от {DocDate.ToShortDateString()} в файле - " +
                    $"{FileName} от {FileDate.ToShortDateString()} произошла ошибка при проверке файла " +
                    $"на соответствиее формату PDF/A1/A2. Дальнейшее формирование описи невозможно.";
            else if (ExceptionType == CheckFilesExceptionType.NameError)
                return $"В документе № {DocNum} от {DocDate.ToShortDateString()} в файле - " +
                    $"{FileName} от {FileDate.ToShortDateString()} произошла ошибка: имя файла содержит недопустимые символы(\\ / < > \" | : ? * )." +
                    $" Дальнейшее формирование описи невозможно.";
            else
                return $"В документе № {DocNum} от {DocDate.ToShortDateString()} файл - " +
                    $"{FileName} от {FileDate.ToShortDateString()} имеет нулевой размер. " +
                    $"Удалите пустой файл из РК. Дальнейшее формирование описи невозможно.";
        }

        public string DocNum { get; set; }
        public string FileName { get; set; }
        public DateTime FileDate { get; set; }
        /// <summary>
        /// Used only in the EdsError message.
        /// </summary>
        public int EdsIsn { get; set; }
        public DateTime DocDate { get; set; }
        public CheckFilesExceptionType ExceptionType { get; set; }
    }
}
