/*
 * Records a new electronic signature on a stored file, and checks whether a signature operation
 * may run on a PSO item or on a case's inner inventory. AddSignToFile builds the signature record
 * with CreateIpoEds. It then writes the signer's name, position and date into the linked PSO item
 * and inner inventory through UpdateData, and saves. CheckForSignOperation is a separate gate. It
 * returns false with a filled CheckSignatureResultMessage at the first rule that fails. For
 * signing and deleting, it also registers a check-in on the object before the remaining rules run.
 */
using System;
using System.Linq;
using EdCryptoW.CryptAPI.Avest;
using SolteTia.Database;
using SolteTia.Enums;
using System.IO;

namespace MELVILIA.AIS.App
{
    public static class SignaturesHelper
    {
        /// <summary>
        /// Вставить ЭЦП в документ
        /// </summary>
        public static bool AddSignToFile(IPO_FILE file, string pathToSig, DateTime sigDate, EdsTypeKind edsType, StdCert completeCert, string signerFio, string signerPosition)
        {
            // Any exception ends in a false result instead of propagating. This covers reading the
            // signature file, the database and a null certificate.
            try
            {
                using (var db = new IPOContext())
                {
                    // привязываем объект к новому контексту
                    db.IPO_FILES.Attach(file);

                    // The signature is stored as the raw bytes of the file at pathToSig. A missing
                    // file throws, and the method returns false.
                    var edsArray = File.ReadAllBytes(pathToSig);

                    // The owner text comes from the certificate's FioAndUntilStr, while the
                    // signer's name and position come from the caller.
                    var newEdsToFile = CreateIpoEds(edsArray, sigDate, edsType, completeCert.FioAndUntilStr, signerFio, signerPosition);

                    // UpdateData calls SaveChanges on this same context, so the PSO and inventory
                    // updates are written before the new signature is added. The SaveChanges below
                    // then writes the signature and the counter.
                    UpdateData(db, file.Id, edsType, signerFio, signerPosition, sigDate);

                    file.Edses.Add(newEdsToFile);
                    // EdsCount is incremented here by hand next to the addition to Edses; this
                    // code does not derive it from the collection.
                    file.EdsCount += 1;
                    db.SaveChanges();
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Создать запись ЭЦП для внутренней описи
        /// </summary>
        public static IPO_FILE_EDS CreateIpoEds(byte[] content, DateTime sigDate, EdsTypeKind edsType, string edsOwner, string signerFio, string signerPosition)
        {
            // Only fills fields and does not add the record to any context. The caller must attach
            // it, as AddSignToFile does through file.Edses.
            var newEds = new IPO_FILE_EDS();
            newEds.EdsContent = content;
            newEds.EdsDate = sigDate;
            newEds.EdsOwner = edsOwner;
            newEds.EdsType = edsType;
            newEds.SignerFIO = signerFio;
            newEds.SignerPosition = signerPosition;

            return newEds;
        }

        // после вставки или изменения подписи обновить данные в ПСО и ин описи
        public static void UpdateData(IPOContext context, int ipoFileID, EdsTypeKind edsType, string signerFio, string signerPosition, DateTime sigDate)
        {
            // Finds the PSO item whose actual XML document is backed by this file. If several
            // match, only the first is updated. ActualXml is loaded eagerly so the nested updates
            // below can use it.
            var psoItem = context.PSO_LIST_ITEMS.Include("ActualXml").FirstOrDefault(x => x.ActualXml.IpoFile.Id == ipoFileID);
            if (psoItem != null)
            {
                // A creator signature fills the Sostavil fields and an approver signature fills
                // the Utverdil fields, on both the PSO item and its actual XML. Any other EdsType
                // changes only the item's change stamp below.
                if (edsType == EdsTypeKind.CreatorEds)
                {
                    psoItem.SostavilFIO = signerFio;
                    psoItem.SostavilPos = signerPosition;
                    psoItem.SostavilEdsDat = sigDate;

                    if (psoItem.ActualXml != null)
                    {
                        psoItem.ActualXml.SostavilFIO = signerFio;
                        psoItem.ActualXml.SostavilPos = signerPosition;
                        psoItem.ActualXml.SostavilEdsDat = sigDate;
                        // The change stamp uses the current user from DatabaseLogic and local
                        // time.
                        psoItem.ActualXml.CHANGE_WHO = DatabaseLogic.CurrentUserId;
                        psoItem.ActualXml.CHANGE_DATE = DateTime.Now;
                    }
                }
                else if (edsType == SolteTia.Enums.EdsTypeKind.ApproverEds)
                {
                    psoItem.UtverdilFIO = signerFio;
                    psoItem.UtverdilPos = signerPosition;
                    psoItem.UtverdilEdsDat = sigDate;

                    if (psoItem.ActualXml != null)
                    {
                        psoItem.ActualXml.UtverdilFIO = signerFio;
                        psoItem.ActualXml.UtverdilPos = signerPosition;
                        psoItem.ActualXml.UtverdilEdsDat = sigDate;
                        psoItem.ActualXml.CHANGE_WHO = DatabaseLogic.CurrentUserId;
                        psoItem.ActualXml.CHANGE_DATE = DateTime.Now;
                    }
                }

                // Set whenever a matching PSO item is found, whatever the signature kind.
                psoItem.CHANGE_WHO = DatabaseLogic.CurrentUserId;
                psoItem.CHANGE_DATE = DateTime.Now;
            }

            // The inner inventory is matched by the file generated for it, independently of the
            // PSO lookup. One file can therefore update both, either or neither.
            var innInvItem = context.INNINV_XML_ITEMS
                .Include("DELO_LIST_ITEM")
                .FirstOrDefault(x => x.GeneratedIpoFile.Id == ipoFileID);
            if (innInvItem != null)
            {
                // Unlike the PSO branch, this branch does not consult edsType. Any signature on
                // the inventory's file is recorded as the creator, on both the inventory and its
                // case item.
                innInvItem.CreatorFio = signerFio;
                innInvItem.CreatorPos = signerPosition;
                innInvItem.SignDate = sigDate;
                innInvItem.CHANGE_WHO = DatabaseLogic.CurrentUserId;
                innInvItem.CHANGE_DATE = DateTime.Now;

                innInvItem.DELO_LIST_ITEM.CreatorFio = signerFio;
                innInvItem.DELO_LIST_ITEM.CreatorPos = signerPosition;
                innInvItem.DELO_LIST_ITEM.SignDate = sigDate;
                innInvItem.DELO_LIST_ITEM.CHANGE_WHO = DatabaseLogic.CurrentUserId;
                innInvItem.DELO_LIST_ITEM.CHANGE_DATE = DateTime.Now;
            }

            // Commits through the caller's context, so any other pending changes tracked by that
            // context are written here as well.
            context.SaveChanges();
        }

        /// <summary>
        /// Gate run before signing, checking or deleting a signature on a PSO item or a case's
        /// inner inventory; only PSO_LIST_ITEM and DELO_LIST_ITEM are accepted. isCheckApproveEds
        /// and isCheckCreatorEdsEds name the signature kinds the caller is working with. They
        /// matter only for PSO signing and deletion. On success, result is an empty message.
        /// </summary>
        public static bool CheckForSignOperation(object checkableObject, SignatureCheckType checkType, bool isCheckApproveEds, bool isCheckCreatorEdsEds, out CheckSignatureResultMessage result)
        {
            // The docx variant is read from the enum member's name. ПодписаниеDocxПСО lowercases
            // to a string containing "docx", so this is true; ПодписаниеXmlПСО gives false.
            bool isCheckDocX = checkType.ToString().ToLower().Contains("docx");
            bool isCheckPso = checkableObject is PSO_LIST_ITEM;
            bool isCheckDelo = checkableObject is DELO_LIST_ITEM;
            if (!(isCheckPso || isCheckDelo))
            {
                result = new CheckSignatureResultMessage
                {
                    Message = "Обьект не подходит для данного метода",
                    Result = CheckSignatureResultKind.Null
                };
                return false;
            }

            object innerDoc;
            PSO_LIST_ITEM psoItem = checkableObject as PSO_LIST_ITEM;
            DELO_LIST_ITEM deloItem = checkableObject as DELO_LIST_ITEM;

            if (checkableObject == null)
            {
                result = new CheckSignatureResultMessage()
                {
                    Message = isCheckDelo ? "" : "",
                    Result = CheckSignatureResultKind.Null
                };
                return false;
            }

            //если не проверка
            if (checkType != SignatureCheckType.ПроверкаXmlПСО && checkType != SignatureCheckType.ПроверкаDocxПСО &&
                checkType != SignatureCheckType.ПроверкаXmlДела && checkType != SignatureCheckType.ПроверкаDocxДела)
            {
                // Signing and deleting need a check-in. PSO items are keyed by Id and cases by
                // ISN.
                var objId = isCheckPso ? psoItem.Id : deloItem.ISN;
                var curType = isCheckPso ? CheckInTargetType.PsoId : CheckInTargetType.ISNDelo;
                // This initial value is replaced in one of the two branches below, because by this
                // point the object is always one of the two accepted types.
                var operationType = OperationType.Редактирование_ПСО;
                if (isCheckPso)
                {
                    // Any non-check type that is not a PSO signing type is treated as PSO
                    // signature deletion. The case branch below works the same way.
                    operationType = checkType == SignatureCheckType.ПодписаниеXmlПСО || checkType == SignatureCheckType.ПодписаниеDocxПСО
                        ? OperationType.Формирование_ЭЦП_к_xml_документу_для_ПСО
                        : OperationType.Удаление_ЭЦП_к_xml_документу_для_ПСО;
                }
                if (isCheckDelo)
                {
                    operationType = checkType == SignatureCheckType.ПодписаниеXmlДела || checkType == SignatureCheckType.ПодписаниеDocxДела
                        ? OperationType.Подпись_ЭЦП_XML_документа_для_внутренней_описи
                        : OperationType.Удаление_ЭЦП_с_XML_документа_для_внутренней_описи;
                }

                // When CheckCheckIn returns true, a new check-in is created for the chosen
                // operation. Otherwise CheckIn's own error text is returned with kind CheckIn.
                if (CheckIn.CheckCheckIn(curType, objId))
                {
                    CheckIn.CreateCheckIn(operationType, objId, curType);
                }
                else
                {
                    result = new CheckSignatureResultMessage()
                    {
                        Message = CheckIn.GetError(curType, objId),
                        Result = CheckSignatureResultKind.CheckIn
                    };
                    return false;
                }
            }

            // For a PSO the signed document is its actual XML; for a case it is the actual inner
            // inventory. If either is missing, the result is NotActual.
            if (isCheckPso)
                innerDoc = psoItem.ActualXml;
            else
                innerDoc = deloItem.ActualInnInv;
            if (innerDoc == null)
            {
                CheckSignatureResultMessage tempResult;
                if (isCheckDelo)
                {
                    tempResult = new CheckSignatureResultMessage()
                    {
                        Message = "В деле нет актуальной внутренней описи",
                        Result = CheckSignatureResultKind.NotActual
                    };

                    result = tempResult;
                }
                else
                {
                    tempResult = new CheckSignatureResultMessage()
                    {
                        Message = "В ПСО нет актуального XML-документа",
                        Result = CheckSignatureResultKind.NotActual
                    };

                    result = tempResult;
                }
                result = tempResult;
                return false;
            }

            //если не проверка
            if (checkType != SignatureCheckType.ПроверкаXmlПСО && checkType != SignatureCheckType.ПроверкаDocxПСО &&
                checkType != SignatureCheckType.ПроверкаXmlДела && checkType != SignatureCheckType.ПроверкаDocxДела)
            {
                // Protection blocks only the XML variants of signing and deleting; docx operations
                // skip this rule.
                if ((isCheckPso ? ((BASE_PSO)psoItem.ActualXml).IsProtected : deloItem.ActualInnInv.IsProtected) && !isCheckDocX)
                {
                    CheckSignatureResultMessage tempResult;
                    if (isCheckDelo)
                    {
                        tempResult = new CheckSignatureResultMessage()
                        {
                            Message = "Ошибка: Внутренняя опись имеет признак защиты от удаления. Дальнейшее выполнение операции невозможно. Обратитесь к системному технологу АИС.",
                            Result = CheckSignatureResultKind.Protected
                        };
                        result = tempResult;
                    }
                    else
                    {
                        tempResult = new CheckSignatureResultMessage()
                        {
                            Message = "Ошибка: XML-документ для ПСО " + (isCheckDocX ? "в формате docx" : "") + "имеет признак защиты от удаления. Дальнейшее выполнение операции невозможно.",
                            Result = CheckSignatureResultKind.Protected
                        };
                        result = tempResult;
                    }
                    result = tempResult;
                    return false;
                }
            }

            //если проверяем документы в формате docx
            if (isCheckDocX)
            {
                // For docx operations, the docx file or report attached to the actual document
                // must exist.
                object xwDoc = isCheckPso ? (object)psoItem.ActualXml.DocxFile : deloItem.ActualInnInv.DocxReport;
                if (xwDoc == null)
                {
                    result = new CheckSignatureResultMessage()
                    {
                        Message = "Ошибка:" + (isCheckPso ? "XML-документ для ПСО" : " Внутренняя опись") + " в формате docx не существует. Дальнейшее выполнение операции невозможно.",
                        Result = CheckSignatureResultKind.IsHaveDocx
                    };
                    return false;
                }
            }

            //если проверяем дело
            if (isCheckDelo)
            {
                // A case inventory carries at most one signature. Checking and deleting need at
                // least one, and signing needs none. Signatures are counted on the docx report for
                // docx types and on the generated XML file otherwise.
                int countEdss = isCheckDocX ? deloItem.ActualInnInv.DocxReport.Edses.Count : deloItem.ActualInnInv.GeneratedIpoFile.Edses.Count;
                //для проверки ЭЦП
                if (countEdss <= 0)
                {
                    //если проверка
                    if (checkType == SignatureCheckType.ПроверкаXmlДела || checkType == SignatureCheckType.ПроверкаDocxДела)
                    {
                        result = new CheckSignatureResultMessage()
                        {

                            Message = "У файла нет ЭЦП. Невозможно выполнить проверку.",
                            Result = CheckSignatureResultKind.NoEdsDelo
                        };
                        return false;
                    }

                    //если удаление
                    if (checkType == SignatureCheckType.УдалениеXmlДела || checkType == SignatureCheckType.УдалениеDocxДела)
                    {
                        result = new CheckSignatureResultMessage()
                        {
                            Message = "У файла нет ЭЦП. Дальнейшее выполнение операции невозможно.",
                            Result = CheckSignatureResultKind.NoEdsDelo
                        };
                        return false;
                    }
                }

                //для добавления ЭЦП
                if (countEdss > 0)
                {
                    //если добавление
                    if (checkType == SignatureCheckType.ПодписаниеXmlДела || checkType == SignatureCheckType.ПодписаниеDocxДела)
                    {
                        result = new CheckSignatureResultMessage()
                        {
                            Message = "У файла есть ЭЦП. Невозможно добавлять более одной подписи.",
                            Result = CheckSignatureResultKind.HasEdsDelo
                        };
                        return false;
                    }
                }
            }

            //если проверяем пso
            if (isCheckPso)
            {
                // PSO documents may carry one creator signature and one approver signature, told
                // apart by EdsType.
                var xwDocument = isCheckDocX ? psoItem.ActualXml.DocxFile : psoItem.ActualXml.IpoFile;

                var isContainsApproveEds = xwDocument.Edses.FirstOrDefault(x => x.EdsType == EdsTypeKind.ApproverEds) != null;
                var isContainsCreatorEds = xwDocument.Edses.FirstOrDefault(x => x.EdsType == EdsTypeKind.CreatorEds) != null;

                var flag = false;
                //добавление
                if (checkType == SignatureCheckType.ПодписаниеDocxПСО || checkType == SignatureCheckType.ПодписаниеXmlПСО)
                {
                    // Signing is allowed if at least one requested kind is still missing. Example:
                    // isCheckApproveEds is true, isCheckCreatorEdsEds is false, and an approver
                    // signature already exists. This gives false, so the message names the
                    // approver kind and the result is HasApproveEdsPso.
                    flag = (isCheckApproveEds && !isContainsApproveEds) || (isCheckCreatorEdsEds && !isContainsCreatorEds);
                    if (!flag)
                    {
                        result = new CheckSignatureResultMessage()
                        {
                            Message = "У данной ПСО уже присутствует подпись " + (isCheckCreatorEdsEds ? "составителя" : "утверждающего") + ". Подписей может быть только 1 каждого вида.",
                            Result = isCheckCreatorEdsEds ? CheckSignatureResultKind.HasHCreatorEdsPso : CheckSignatureResultKind.HasApproveEdsPso
                        };
                        return false;
                    }
                }
                //проверка
                if (checkType == SignatureCheckType.ПроверкаDocxПСО || checkType == SignatureCheckType.ПроверкаXmlПСО)
                {
                    // Checking needs a signature of either kind, regardless of the two flags.
                    flag = isContainsApproveEds || isContainsCreatorEds;
                    if (!flag)
                    {
                        result = new CheckSignatureResultMessage()
                        {

                            Message = "У файла нет ЭЦП. Невозможно выполнить проверку.",
                            Result = CheckSignatureResultKind.NoEdsPso
                        };
                        return false;
                    }
                }
                //удаление
                if (checkType == SignatureCheckType.УдалениеDocxПСО || checkType == SignatureCheckType.УдалениеXmlПСО)
                {
                    // Deleting needs at least one requested kind that is actually present.
                    flag = (isCheckApproveEds && isContainsApproveEds) || (isCheckCreatorEdsEds && isContainsCreatorEds);
                    if (!flag)
                    {
                        result = new CheckSignatureResultMessage()
                        {
                            Message = "Ошибка: у файла нет подходящих ЭЦП.Удаление невозможно.",
                            Result = CheckSignatureResultKind.NoEdsPso
                        };
                        return false;
                    }
                }

            }

            // Reached only when every applicable rule has passed; Message and Result keep their
            // default values.
            result = new CheckSignatureResultMessage();
            return true;
        }
    }
}
