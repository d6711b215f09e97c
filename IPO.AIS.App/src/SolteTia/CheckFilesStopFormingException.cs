/*
 * Defines an exception that stops the forming of an inventory when a document file fails a check.
 * The caller creates it with a CheckFilesExceptionType and then fills the document and file
 * properties. GetErrorText picks a Russian message by that type and inserts those properties into
 * it. The constructor does not set the base Exception message, so the readable text is only
 * available through GetErrorText.
 */
using System;
using SolteTia.Enums;

namespace SolteTia
{
    internal sealed class CheckFilesStopFormingException : System.Exception
    {
        public CheckFilesStopFormingException(CheckFilesExceptionType exceptionType)
        {
            ExceptionType = exceptionType;
        }

        /// <summary>
        /// Each known type has its own text, and any other value gets the zero-size-file text. Only
        /// the Eds text uses EdsIsn. A date property that was never set is formatted as
        /// DateTime.MinValue's short date.
        /// </summary>
        public String GetErrorText()
        {
            if (this.ExceptionType == CheckFilesExceptionType.Eds)
                return string.Format(
                        "В документе № {0} от {1} в файле - {2} от {3} обнаружена ЭЦП с многострочным атрибутом ISN ЭЦП - {4}. Дальнейшее формирование описи невозможно.",
                        DocNum, DocDate.ToShortDateString(), FileName, FileDate.ToShortDateString(), EdsIsn);
            else if (this.ExceptionType == CheckFilesExceptionType.WrongFileFormat)
                return "В документе № " + DocNum + " от " + DocDate.ToShortDateString() + " в файле - " + FileName + " от " + FileDate.ToShortDateString() +
                            " произошла ошибка при проверке файла на соответствиее формату PDF/A1/A2. Дальнейшее формирование описи невозможно.";
            else if (this.ExceptionType == CheckFilesExceptionType.WrongFileName)
                return "В документе № " + DocNum + " от " + DocDate.ToShortDateString() + " в файле - " + FileName + " от " + FileDate.ToShortDateString() +
                        $@" произошла ошибка: имя файла содержит недопустимые символы(\ / < > "" " + "| : ? * ). Дальнейшее формирование описи невозможно.";
            else
                return "В документе № " + DocNum + " от " + DocDate.ToShortDateString() + " файл - " + FileName + " от " + FileDate.ToShortDateString() + " имеет нулевой размер. Удалите пустой файл из РК. Дальнейшее формирование описи невозможно.";
        }

        private String _DocNum;
        public String DocNum
        {
            get { return _DocNum; }
            set { _DocNum = value; }
        }

        private String _FileName;
        public String FileName
        {
            get { return _FileName; }
            set { _FileName = value; }
        }

        private DateTime _FileDate;
        public DateTime FileDate
        {
            get { return _FileDate; }
            set { _FileDate = value; }
        }

        /// <summary>
        /// Used only by the Eds message, to identify the multi-line signature.
        /// </summary>
        private Int32 _EdsIsn;
        public Int32 EdsIsn
        {
            get { return _EdsIsn; }
            set { _EdsIsn = value; }
        }

        private DateTime _DocDate;
        public DateTime DocDate
        {
            get { return _DocDate; }
            set { _DocDate = value; }
        }

        /// <summary>
        /// Chooses which message GetErrorText builds.
        /// </summary>
        private CheckFilesExceptionType _ExceptionType;
        public CheckFilesExceptionType ExceptionType
        {
            get { return _ExceptionType; }
            set { _ExceptionType = value; }
        }
    }
}
