/*
 * Adds signatures to IPO files and copies signer details onto the related PSO and delo records. It
 * also decides whether a signature operation may go ahead on a PSO or DELO list item.
 * AddSignToFile reads the signature bytes and builds the entity with CreateIpoEds. It then calls
 * UpdateData, which saves the signer fields, and after that adds the signature and saves again.
 * CheckForSignOperation runs a fixed sequence of checks and returns false with the first failing
 * message in its out parameter. For operations that change signatures, it also registers a
 * check-in record before the later checks run.
 */
using System;
using System.IO;
using System.Linq;
using EdCryptoW;
using SolteTia.Constants.Erms;
using SolteTia.CommonUI;
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.Extensions;

// ReSharper disable CSharpWarnings::CS1998

namespace SolteTia
{
    public static class SignaturesHelper
    {
        /// <summary>
        /// Returns false on any exception, for example an unreadable signature path, a null
        /// certificate or a database error. Because UpdateData saves on its own, signer fields can
        /// already be committed when the later save fails.
        /// </summary>
        public static bool AddSignToFile(IPO_FILE file, string pathToSig,
            DateTime sigDate, EdsTypeKind edsType, StdCert sok, string signerFio, string signerPosition)
        {
            try
            {
                using (var context = new IPOContextA())
                {
                    // Attaching the detached file lets the context track the added signature and
                    // the EdsCount increment, so SaveChanges persists them.
                    context.IPO_FILES.Attach(file);

                    var fileContent = File.ReadAllBytes(pathToSig);
                    // The certificate holder name becomes EdsOwner, while the signer name and
                    // position come from the caller.
                    var sigIpo = CreateIpoEds(fileContent, sigDate, edsType, sok.HolderName, signerFio, signerPosition);

                    UpdateData(context, file.Id, edsType, signerFio, signerPosition, sigDate);

                    file.Edses.Add(sigIpo);
                    file.EdsCount++;
                    context.SaveChanges();

                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only builds the entity. It is not attached to any context, so the caller must add it to
        /// a file's Edses for it to be saved.
        /// </summary>
        public static IPO_FILE_EDS CreateIpoEds(byte[] content,
            DateTime sigDate, EdsTypeKind edsType, string edsOwner, string signerFio, string signerPosition)
        {
            IPO_FILE_EDS result = new IPO_FILE_EDS();
            result.EdsContent = content;
            result.EdsDate = sigDate;
            result.EdsOwner = edsOwner;
            result.EdsType = edsType;
            result.SignerFIO = signerFio;
            result.SignerPosition = signerPosition;

            return result;
        }

        /// <summary>
        /// Looks up the first PSO list item whose actual XML points at this IPO file, and the first
        /// inner-inventory XML item whose generated file is this IPO file. Either may be missing,
        /// and each one found is updated. One SaveChanges at the end commits both.
        /// </summary>
        public static void UpdateData(IPOContext context, int ipoFileID, EdsTypeKind edsType,
            string signerFio, string signerPosition, DateTime sigDate)
        {
            // Including ActualXml loads it in the same query, so its signer fields can be written
            // below.
            var psoListItem = context.PSO_LIST_ITEMS.Include(nameof(PSO_LIST_ITEM.ActualXml)).FirstOrDefault(x => x.ActualXml.IpoFile.Id == ipoFileID);
            if (psoListItem != null)
            {
                // Creator signatures fill the "Sostavil" fields and Approver signatures fill the
                // "Utverdil" fields. For any other kind, only the change stamp below is written.
                if (edsType == EdsTypeKind.Creator)
                {
                    psoListItem.SostavilFIO = signerFio;
                    psoListItem.SostavilPos = signerPosition;
                    psoListItem.SostavilEdsDat = sigDate;

                    if (psoListItem.ActualXml != null)
                    {
                        psoListItem.ActualXml.SostavilFIO = signerFio;
                        psoListItem.ActualXml.SostavilPos = signerPosition;
                        psoListItem.ActualXml.SostavilEdsDat = sigDate;

                        psoListItem.ActualXml.CHANGE_WHO = DatabaseLogic.CurrentUserId;
                        psoListItem.ActualXml.CHANGE_DATE = DateTime.Now;
                    }
                }
                else if (edsType == EdsTypeKind.Approver)
                {
                    psoListItem.UtverdilFIO = signerFio;
                    psoListItem.UtverdilPos = signerPosition;
                    psoListItem.UtverdilEdsDat = sigDate;

                    if (psoListItem.ActualXml != null)
                    {
                        psoListItem.ActualXml.UtverdilFIO = signerFio;
                        psoListItem.ActualXml.UtverdilPos = signerPosition;
                        psoListItem.ActualXml.UtverdilEdsDat = sigDate;

                        psoListItem.ActualXml.CHANGE_WHO = DatabaseLogic.CurrentUserId;
                        psoListItem.ActualXml.CHANGE_DATE = DateTime.Now;
                    }
                }

                // Written for every signature kind, including kinds that match neither branch.
                psoListItem.CHANGE_WHO = DatabaseLogic.CurrentUserId;
                psoListItem.CHANGE_DATE = DateTime.Now;
            }

            // For the delo record, the values always go to the creator fields, whatever edsType
            // is. The Include loads the parent DELO_LIST_ITEM so the same values can be copied
            // onto it.
            var deloItem = context.INNINV_XML_ITEMS.Include(nameof(INNINV_XML_ITEM.DELO_LIST_ITEM)).FirstOrDefault(x => x.GeneratedIpoFile.Id == ipoFileID);
            if (deloItem != null)
            {
                deloItem.CreatorFio = signerFio;
                deloItem.CreatorPos = signerPosition;
                deloItem.SignDate = sigDate;

                deloItem.CHANGE_WHO = DatabaseLogic.CurrentUserId;
                deloItem.CHANGE_DATE = DateTime.Now;

                deloItem.DELO_LIST_ITEM.CreatorFio = signerFio;
                deloItem.DELO_LIST_ITEM.CreatorPos = signerPosition;
                deloItem.DELO_LIST_ITEM.SignDate = sigDate;

                deloItem.DELO_LIST_ITEM.CHANGE_WHO = DatabaseLogic.CurrentUserId;
                deloItem.DELO_LIST_ITEM.CHANGE_DATE = DateTime.Now;
            }

            context.SaveChanges();
        }

        /// <summary>
        /// Returns true with an empty message when every check passes. Otherwise it returns false
        /// with the message and kind of the first failed check. The order is: object type,
        /// check-in, actual document, protection, docx presence, DELO signature count, then PSO
        /// signature kinds.
        /// </summary>
        public static bool CheckForSignOperation(object checkableObject, SignatureCheckType checkType,
            bool isCheckApproveEds, bool isCheckCreatorEdsEds, out CheckSignatureResultMessage result)
        {
            // Derived from the enum name. For example, CheckEdsDocxPSO lowercases to
            // "checkedsdocxpso", which contains "docx", so it is true. CheckEdsPSO gives false.
            bool isDocx = checkType.ToString().ToLower().Contains("docx");

            // Only PSO_LIST_ITEM and DELO_LIST_ITEM are accepted. Any other object returns the
            // Null kind.
            if (!(checkableObject is PSO_LIST_ITEM) && !(checkableObject is DELO_LIST_ITEM))
            {
                result = new CheckSignatureResultMessage()
                {
                    Message = $"Обьект не подходит для данного метода",
                    Result = CheckSignatureResultKind.Null
                };

                return false;
            }

            // The four "check" types only read signatures and skip the check-in. Every other type
            // adds or deletes a signature and must first pass the check-in.
            if (!(checkType == SignatureCheckType.CheckCheckAll || checkType == SignatureCheckType.CheckCheckPSO || checkType == SignatureCheckType.CheckCheckAllDOCX ||
                (checkType == SignatureCheckType.CheckCheckDocxPSO)))
            {
                // A PSO is identified by Id and a delo by ISN.
                int id = checkableObject is PSO_LIST_ITEM pso ? pso.Id : (checkableObject as DELO_LIST_ITEM).ISN;
                CheckInTargetType targetType = checkableObject is PSO_LIST_ITEM ?  CheckInTargetType.Pso : CheckInTargetType.Delo;

                OperationType opType = OperationType.None;

                if (checkableObject is PSO_LIST_ITEM)
                {
                    // Any PSO type other than the two add-signature types counts as a delete. For
                    // example, CheckDelPso maps to CheckForDelPso.
                    opType = (checkType == SignatureCheckType.CheckEdsPSO || checkType == SignatureCheckType.CheckEdsDocxPSO)
                        ? OperationType.CheckForEdsPso : OperationType.CheckForDelPso;
                }

                if (checkableObject is DELO_LIST_ITEM)
                {
                    opType = (checkType == SignatureCheckType.CheckEdsDocxDELO || checkType == SignatureCheckType.CheckEdsDELO)
                        ? OperationType.CheckForEdsDelo : OperationType.CheckForDelDelo;
                }

                // When the check-in is allowed, a record is created right away. The method does
                // not remove it if a later check fails.
                if (CheckIn.CheckCheckIn(targetType, id))
                {
                    CheckIn.CreateCheckIn(opType, id, targetType);
                }
                else
                {
                    result = new CheckSignatureResultMessage()
                    {
                        Message = CheckIn.GetError(targetType, id),
                        Result = CheckSignatureResultKind.CheckIn
                    };

                    return false;
                }
            }

            var item = checkableObject as PSO_LIST_ITEM;
            // The document under check is the actual XML for a PSO or the actual inner inventory
            // for a delo. Without it, nothing further can be checked.
            object xmlOrInnInv = item != null ? (object)item.ActualXml : ((DELO_LIST_ITEM)checkableObject).ActualInnInv;

            if (xmlOrInnInv == null)
            {
                if (!(checkableObject is PSO_LIST_ITEM))
                {
                    result = new CheckSignatureResultMessage()
                        { Message = "В деле нет актуальной внутренней описи", Result = CheckSignatureResultKind.NotActual };
                }
                else
                {
                    result = new CheckSignatureResultMessage()
                        { Message = "В ПСО нет актуального XML-документа", Result = CheckSignatureResultKind.NotActual };
                }

                return false;
            }

            // The protection flag blocks only the modifying types. Because of the !isDocx
            // condition below, docx operations are not blocked by it.
            if (!(checkType == SignatureCheckType.CheckCheckAllDOCX || checkType == SignatureCheckType.CheckCheckDocxPSO ||
                  checkType == SignatureCheckType.CheckCheckAll || checkType == SignatureCheckType.CheckCheckPSO))
            {
                var psoItem = checkableObject as PSO_LIST_ITEM;
                if ((psoItem != null ? psoItem.ActualXml.IsProtected : ((DELO_LIST_ITEM) checkableObject).ActualInnInv.IsProtected) && !isDocx)
                {
                    if (!(checkableObject is PSO_LIST_ITEM))
                    {
                        result = new CheckSignatureResultMessage()
                        {
                            Message = "Ошибка: Внутренняя опись имеет признак защиты от удаления. Дальнейшее выполнение операции невозможно. Обратитесь к системному технологу АИС.",
                            Result = CheckSignatureResultKind.Protected
                        };
                    }
                    else
                    {
                        result = new CheckSignatureResultMessage()
                        {
                            Message = "Ошибка: XML-документ для ПСО " + (isDocx ? "в формате docx" : "") +
                                      "имеет признак защиты от удаления. Дальнейшее выполнение операции невозможно.",
                            Result = CheckSignatureResultKind.Protected
                        };
                    }

                    return false;
                }
            }

            // Docx operations need the docx file of the PSO XML or the docx report of the inner
            // inventory to exist.
            if (isDocx)
            {
                var psoWithDocx = checkableObject as PSO_LIST_ITEM;
                object bin = psoWithDocx != null
                    ? (object)psoWithDocx.ActualXml.DocxFile
                    : ((DELO_LIST_ITEM)checkableObject).ActualInnInv.DocxReport;

                if (bin == null)
                {
                    result = new CheckSignatureResultMessage
                    {
                        Message = "Ошибка:" + (checkableObject is PSO_LIST_ITEM
                                      ? "XML-документ для ПСО"
                                      : " Внутренняя опись") +
                                  $" в формате docx не существует. Дальнейшее выполнение операции невозможно.",
                        Result = CheckSignatureResultKind.IsHaveDocx
                    };

                    return false;
                }
            }

            var itemForEdsCountCheck = checkableObject as DELO_LIST_ITEM;
            if (itemForEdsCountCheck != null)
            {
                // The signatures counted are on the docx report for docx operations and on the
                // generated IPO file otherwise.
                var count = isDocx
                    ? itemForEdsCountCheck.ActualInnInv.DocxReport.Edses.Count
                    : itemForEdsCountCheck.ActualInnInv.GeneratedIpoFile.Edses.Count;

                // With no signatures, a check-all has nothing to verify and a delete-all has
                // nothing to remove. Other types continue.
                if (count <= 0)
                {
                    if (checkType == SignatureCheckType.CheckCheckAllDOCX || checkType == SignatureCheckType.CheckCheckAll)
                    {
                        result = new CheckSignatureResultMessage()
                        {
                            Message = "У файла нет ЭЦП. Невозможно выполнить проверку.",
                            Result = CheckSignatureResultKind.NoEdsDelo
                        };

                        return false;
                    }

                    if (checkType == SignatureCheckType.CheckDelDeloAllDOCX || checkType == SignatureCheckType.CheckDelDeloAll)
                    {
                        result = new CheckSignatureResultMessage()
                        {
                            Message = "У файла нет ЭЦП. Дальнейшее выполнение операции невозможно.",
                            Result = CheckSignatureResultKind.NoEdsDelo
                        };

                        return false;
                    }
                }

                if (count > 0)
                {
                    // Adding a signature to a delo file is refused once it has any signature, so a
                    // delo file holds at most one.
                    if (checkType == SignatureCheckType.CheckEdsDELO || checkType == SignatureCheckType.CheckEdsDocxDELO)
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

            var item3 = checkableObject as PSO_LIST_ITEM;

            if (item3 != null)
            {
                // A PSO file can hold one signature of each kind. FirstOrDefault takes the first
                // approver and the first creator found.
                var ipoFile = isDocx ? item3.ActualXml.DocxFile : item3.ActualXml.IpoFile;

                var approver = ipoFile.Edses.FirstOrDefault(x => x.EdsType == EdsTypeKind.Approver);
                var creator = ipoFile.Edses.FirstOrDefault(x => x.EdsType == EdsTypeKind.Creator);

                bool check = false;

                if (checkType == SignatureCheckType.CheckEdsDocxPSO || checkType == SignatureCheckType.CheckEdsPSO)
                {
                    // Passes if a requested kind is still missing. For example, with
                    // isCheckApproveEds true, isCheckCreatorEdsEds false and an approver already
                    // present, check is false and the approver error is returned. The message
                    // names the creator whenever isCheckCreatorEdsEds is set.
                    check = (isCheckApproveEds && approver == null) || (isCheckCreatorEdsEds && creator == null);

                    if (!check)
                    {
                        result = new CheckSignatureResultMessage()
                        {
                            Message = "У данной ПСО уже присутствует подпись " + (isCheckCreatorEdsEds ? "составителя" : "утверждающего") +
                                      $". Подписей может быть только 1 каждого вида.",
                            Result = isCheckCreatorEdsEds
                                ? CheckSignatureResultKind.HasCreatorEds
                                : CheckSignatureResultKind.HasApprovedEds
                        };

                        return false;
                    }
                }

                if (checkType == SignatureCheckType.CheckCheckDocxPSO || checkType == SignatureCheckType.CheckCheckPSO)
                {
                    // A check needs at least one signature of either kind.
                    check = approver != null || creator != null;

                    if (!check)
                    {
                        result = new CheckSignatureResultMessage()
                        {
                            Message = "У файла нет ЭЦП. Невозможно выполнить проверку.",
                            Result = CheckSignatureResultKind.NoEdsPso
                        };

                        return false;
                    }
                }

                if (checkType == SignatureCheckType.CheckDelPsoDOCX || checkType == SignatureCheckType.CheckDelPso)
                {
                    // A delete needs at least one of the requested kinds to be present.
                    check = (isCheckApproveEds && approver != null) || (isCheckCreatorEdsEds && creator != null);

                    if (!check)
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

            // A success result carries a default message object.
            result = new CheckSignatureResultMessage();
            return true;
        }
    }
}
