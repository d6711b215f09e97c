/*
 * Compares two-part versions and builds the text shown for an item after a signature check.
 * TargetVersionIs orders VersionModel values by Maj, then by Min. CheckSignatureResultMessage
 * checks whether the object is a PSO_LIST_ITEM or a DELO_LIST_ITEM to find a file name and a
 * check-in target. It then maps a CheckSignatureResultKind either to a CheckSignatureMessage row
 * through GetMessage or to a single string through GetErrorString. CheckinInfo is a plain value
 * triple of operation, target kind and id.
 */
using System;
using SolteTia.Database;
using SolteTia.Enums;

namespace MELVILIA.AIS.App
{
    public static class VersionComparer
    {
        /// <summary>
        /// Tells where trg stands against cur: Maj decides when the two differ, Min otherwise, and
        /// VersionModel keeps no further parts. For example, 2.0 against 1.9 gives Выше, 1.3
        /// against 1.5 gives Ниже, and 1.5 against 1.5 gives Равна.
        /// </summary>
        public static VersionCompareResult TargetVersionIs(VersionModel trg, VersionModel cur)
        {
            if (trg.Maj == cur.Maj)
            {
                if (trg.Min == cur.Min)
                {
                    return VersionCompareResult.Равна;
                }
                if (trg.Min < cur.Min) return VersionCompareResult.Ниже;
                if (trg.Min > cur.Min) return VersionCompareResult.Выше;
            }
            else
            {
                if (trg.Maj < cur.Maj) return VersionCompareResult.Ниже;
                if (trg.Maj > cur.Maj) return VersionCompareResult.Выше;
            }
            return VersionCompareResult.Выше;
        }
    }

    /// <summary>
    /// Mutable struct with public fields; copies are independent, so changing a copied CheckinInfo
    /// leaves the original as it was.
    /// </summary>
    public struct CheckinInfo
    {
        public OperationType Operation;
        public CheckInTargetType TargetType;
        public int TargetId;

        public CheckinInfo(OperationType operation, CheckInTargetType targetType, int targetId)
        {
            Operation = operation;
            TargetType = targetType;
            TargetId = targetId;
        }
    }

    /// <summary>
    /// One row of a signature-check report; the parameterless constructor leaves every property
    /// null, and GetMessage returns such a row for any kind it does not handle.
    /// </summary>
    public class CheckSignatureMessage
    {
        public CheckSignatureMessage()
        {
        }

        public CheckSignatureMessage(bool? isSuccess, string number, string fileName, string edsType, DateTime? signDate, string edsOwner, string checkResult)
        {
            this.IsSuccess = isSuccess;
            this.Number = number;
            this.FileName = fileName;
            this.EdsType = edsType;
            this.SignDate = signDate;
            this.EdsOwner = edsOwner;
            this.CheckResult = checkResult;
        }

        /// <summary>
        /// GetMessage sets false only for IsHaveDocx and leaves null for every other kind it
        /// handles.
        /// </summary>
        public bool? IsSuccess { get; set; }

        public string Number { get; set; }

        public string FileName { get; set; }

        public string EdsType { get; set; }

        public DateTime? SignDate { get; set; }
        
        public string EdsOwner { get; set; }
        
        public string CheckResult { get; set; }
    }

    public class CheckSignatureResultMessage
    {
        public string Message;
        public CheckSignatureResultKind Result;

        /// <summary>
        /// First derives fullName, the check-in type and the id from the object; an object of any
        /// other type keeps "-", PsoId and 0. The index is passed through as Number. Null and
        /// NotActual build the same row, as do NoEdsDelo and NoEdsPso; HasApproveEdsPso and
        /// HasHCreatorEdsPso both give "-" as CheckResult.
        /// </summary>
        public static CheckSignatureMessage GetMessage(object checkableObject, CheckSignatureResultKind result, string index, bool isDocx = false)
        {
            string fullName = "-";
            CheckInTargetType type = CheckInTargetType.PsoId;
            int id = 0;

            if (checkableObject is PSO_LIST_ITEM)
            {
                // fullName stays "-" when the item has no ActualXml, so such an item still gets a
                // row.
                if (((PSO_LIST_ITEM)checkableObject).ActualXml != null)
                    fullName = ((PSO_LIST_ITEM)checkableObject).ActualXml.IpoFile.FullFileName;
                type = CheckInTargetType.PsoId;
                id = ((PSO_LIST_ITEM)checkableObject).Id;
            }

            if (checkableObject is DELO_LIST_ITEM)
            {
                // For a DELO item the name comes from ActualInnInv's GeneratedIpoFile, but only
                // once IDXmlInInv is set.
                if (((DELO_LIST_ITEM)checkableObject).IDXmlInInv != null)
                    fullName = ((DELO_LIST_ITEM)checkableObject).ActualInnInv.GeneratedIpoFile.FullFileName;
                type = CheckInTargetType.ISNDelo;
                id = ((DELO_LIST_ITEM)checkableObject).ISN;
            }


            // type and id feed only the CheckIn case; the other cases use fullName or fixed text.
            switch (result)
            {
                case CheckSignatureResultKind.Null:
                    // The PSO_LIST_ITEM test picks the FileName text, and any other object gets
                    // the second text.
                    return new CheckSignatureMessage(null, index, (checkableObject is PSO_LIST_ITEM) ? "Нет актуального XML-документа" : "Нет актуальной внутренней описи", "-", null, "-", "Операция неприменима.");

                case CheckSignatureResultKind.CheckIn:
                    return new CheckSignatureMessage(null, index, "-", "-", null, "-", "Операция не выполнялась. " + CheckIn.GetError(type, id));

                case CheckSignatureResultKind.NotActual:
                    return new CheckSignatureMessage(null, index, (checkableObject is PSO_LIST_ITEM) ? "Нет актуального XML-документа" : "Нет актуальной внутренней описи", "-", null, "-", "Операция неприменима.");

                // The Protected text depends on both the object kind and isDocx; for an object of
                // neither list type it stays empty.
                case CheckSignatureResultKind.Protected:
                    string isDeletedMessage = "";
                    if (checkableObject is PSO_LIST_ITEM)
                    {
                        isDeletedMessage = "Операция неприменима: " + ((isDocx) ? "docx документ" : "Актуальный XML-документ") + " для ПСО и его ЭЦП имеют признак защиты от удаления";
                    }

                    if (checkableObject is DELO_LIST_ITEM)
                    {
                        isDeletedMessage = "Операция неприменима: " + ((isDocx) ? "docx документ" : "Актуальный XML-документ") + " для ВО и его ЭЦП имеют признак защиты от удаления";
                    }

                    return new CheckSignatureMessage(null, index, fullName, "-", null, "-", isDeletedMessage);

                case CheckSignatureResultKind.IsHaveDocx:
                    return new CheckSignatureMessage(false, index, "-", "-", null, "-", "Операция неприменима: уже имеет docx.");

                case CheckSignatureResultKind.NoEdsDelo:
                    return new CheckSignatureMessage(null, index, fullName, "Нет ЭЦП", null, "-", "Операция неприменима.У файла нет ЭЦП.");

                case CheckSignatureResultKind.HasEdsDelo:
                    return new CheckSignatureMessage(null, index, fullName, "-", null, "-", "Операция неприменима.");

                case CheckSignatureResultKind.HasApproveEdsPso:
                    return new CheckSignatureMessage(null, index, fullName, "-", null, "-", "-");

                case CheckSignatureResultKind.HasHCreatorEdsPso:
                    return new CheckSignatureMessage(null, index, fullName, "-", null, "-", "-");

                case CheckSignatureResultKind.NoEdsPso:
                    return new CheckSignatureMessage(null, index, fullName, "Нет ЭЦП", null, "-", "Операция неприменима.У файла нет ЭЦП.");
            }

            return new CheckSignatureMessage();
        }

        /// <summary>
        /// Inspects the object the same way as GetMessage but returns only the message text. Unlike
        /// GetMessage, it gives separate texts for IsHaveDocx, HasEdsDelo, HasApproveEdsPso and
        /// HasHCreatorEdsPso, and an unhandled kind gives an empty string.
        /// </summary>
        public static string GetErrorString(object checkableObject, CheckSignatureResultKind result, string index, bool isDocx)
        {
            string fullName = "-";
            CheckInTargetType type = CheckInTargetType.PsoId;
            int id = 0;

            if (checkableObject is PSO_LIST_ITEM)
            {
                if (((PSO_LIST_ITEM)checkableObject).ActualXml != null)
                    fullName = ((PSO_LIST_ITEM)checkableObject).ActualXml.IpoFile.FullFileName;
                type = CheckInTargetType.PsoId;
                id = ((PSO_LIST_ITEM)checkableObject).Id;
            }

            if (checkableObject is DELO_LIST_ITEM)
            {
                if (((DELO_LIST_ITEM)checkableObject).IDXmlInInv != null)
                    fullName = ((DELO_LIST_ITEM)checkableObject).ActualInnInv.GeneratedIpoFile.FullFileName;
                type = CheckInTargetType.ISNDelo;
                id = ((DELO_LIST_ITEM)checkableObject).ISN;
            }

            switch (result)
            {
                case CheckSignatureResultKind.Null:
                    // Null and NotActual share this text; the first wording goes to a
                    // PSO_LIST_ITEM and the second to any other object, not only a DELO_LIST_ITEM.
                    return "Операция неприменима: " + ((checkableObject is PSO_LIST_ITEM) ? "В ПСО нет актуального XML-документа" : "У дела нет актуальной внутренней описи") + ".";

                case CheckSignatureResultKind.CheckIn:
                    return "Операция не выполнялась. " + CheckIn.GetError(type, id);

                case CheckSignatureResultKind.NotActual:
                    return "Операция неприменима: " + ((checkableObject is PSO_LIST_ITEM) ? "В ПСО нет актуального XML-документа" : "У дела нет актуальной внутренней описи") + ".";

                case CheckSignatureResultKind.Protected:
                    string isDeletedMessage = "";
                    if (checkableObject is PSO_LIST_ITEM)
                    {
                        isDeletedMessage = "Операция неприменима: " + ((isDocx) ? "docx документ" : "Актуальный XML-документ") + " для ПСО и его ЭЦП имеют признак защиты от удаления";
                    }

                    if (checkableObject is DELO_LIST_ITEM)
                    {
                        isDeletedMessage = "Операция неприменима: " + ((isDocx) ? "docx документ" : "Актуальный XML-документ") + " для ВО и его ЭЦП имеют признак защиты от удаления";
                    }

                    return isDeletedMessage;

                case CheckSignatureResultKind.IsHaveDocx:
                    // Uses the same choice of wording as above: any object other than a
                    // PSO_LIST_ITEM gets the second text.
                    return "Операция неприменима: " + ((checkableObject is PSO_LIST_ITEM) ? "Актуальный XML-документ для ПСО" : "Актуальная внутренняя опись")
                        + " уже имеет файл в формате .docx.";

                case CheckSignatureResultKind.NoEdsDelo:
                    return "Операция неприменима.У файла нет ЭЦП.";

                case CheckSignatureResultKind.HasEdsDelo:
                    return "Операция неприменима.У файла уже есть эцп.";

                case CheckSignatureResultKind.HasApproveEdsPso:
                    return "Операция неприменима.У файла уже есть эцп утвердителя.";

                case CheckSignatureResultKind.HasHCreatorEdsPso:
                    return "Операция неприменима.У файла уже есть эцп составителя.";

                case CheckSignatureResultKind.NoEdsPso:
                    return "Операция неприменима.У файла нет ЭЦП.";
            }

            return string.Empty;
        }
    }
}
