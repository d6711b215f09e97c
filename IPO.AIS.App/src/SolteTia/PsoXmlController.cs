/*
 * Deletes, restores and creates the XML documents of a PSO together with the delo XML documents
 * tied to them. Each operation is driven through WPF message boxes, a PSO logger and short-lived
 * IPOContextA contexts. DeleteOne, DeleteMany and RestoreLogicallyAsync refuse to run while a
 * check-in row exists on the PSO or its XML document; otherwise they add their own check-ins and
 * remove them when the work ends. A document with a RequestId is only flagged deleted, so
 * RestoreLogicallyAsync can later copy its snapshot fields back; one without a RequestId is
 * removed together with its files and signatures. CreateAsync writes one XML per delo and an
 * inventory XML over them, optionally signs the inventory, and stores everything in one
 * transaction. The static check-in cache is filled and drained only by the restore path.
 */
using EdCryptoW;
using EdExtensions;
using SolteTia.CommonUI;
using SolteTia.Constants;
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.TelleNor;
using SolteTia.Extensions;
using SolteTia.LG;
using SolteTia.Loggers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using System.Xml.Linq;

namespace SolteTia
{
    internal static class PsoXmlController
    {
        #region Fields

        /// <summary>
        /// Holds the delo and inner inventory check-ins that RestoreLogicallyAsync adds, so
        /// DeleteCheckinsFromCache can remove them in one pass. It is static and shared by every
        /// call. It is reset to a new list at the start of each restore and keeps its entries after
        /// their rows are removed from the database.
        /// </summary>
        private static List<CheckinInfo> _checkinCache;

        #endregion



        #region Private Methods

        /// <summary>
        /// Deletes one XML document of a PSO after confirmation and returns true only when the
        /// chosen delete committed. It reads display data, asks the user, and refuses a protected
        /// document or any existing check-in on the PSO or the document. It then adds its own two
        /// check-ins, runs the logical or physical delete, and removes those check-ins whatever the
        /// outcome. Answering No, the protection flag or a found check-in returns false without any
        /// database change.
        /// </summary>
        public static bool DeleteOne(int psoId, int psoXmlId)
        {
            var doSuccess = false;

            var psoIndex = string.Empty;
            var psoYear = 0;
            var psoStoreAttrCaption = string.Empty;
            var psoXmlCreateDate = string.Empty;
            var psoXmlIsProtected = false;

            Guid? psoXmlRequestId = null;

            using (var db = new IPOContextA())
            {
                // The context is disposed before the dialog appears, so no connection stays open
                // while the user decides; only the projected display fields are loaded, not the
                // entities.
                var pso = db.PSO_LIST_ITEMS.Where(p => p.Id == psoId).Select(p => new { p.NumberIndex, p.StoreAttribute, gotAx = p.ActualXml != null, p.IsDeleted, p.Year }).FirstOrDefault();
                psoIndex = pso.NumberIndex;
                psoYear = pso.Year;
                psoStoreAttrCaption = pso.StoreAttribute.GetCaption();
                var psoXml = db.PSO_XML_ITEMS.Where(px => px.Id == psoXmlId).Select(px => new { px.CREATE_DATE, px.StoreAttribute, px.IsProtected, px.RequestId }).FirstOrDefault();
                psoXmlCreateDate = psoXml.CREATE_DATE.ToString();
                psoXmlIsProtected = psoXml.IsProtected;
                psoXmlRequestId = psoXml.RequestId;
            }

            var askResult = MessageBox.Show($"Вы действительно хотите удалить XML-документ от '{psoXmlCreateDate}' для ПСО с индексом '{psoIndex}' и признаком хранения '{psoStoreAttrCaption}'?", "Удаление XML-документа для ПСО", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (askResult == MessageBoxResult.No)
                return false;

            PsoLogger.Instance.Write($"Удаление XML-документа от '{psoXmlCreateDate}' для ПСО с индексом '{psoIndex}' за {psoYear} год с признаком хранения '{psoStoreAttrCaption}'");

            // Protection is checked before check-ins, so a protected document is refused without
            // writing any check-in rows.
            if (psoXmlIsProtected)
            {
                PsoLogger.Instance.Write("ХML-документ для ПСО имеет защиту от удаления. Удаление ХML-документа невозможно");

                MessageBox.Show($"XML-документ от '{psoXmlCreateDate}' для ПСО с индексом '{psoIndex}' и признаком хранения '{psoStoreAttrCaption}' имеет защиту от удаления. Удаление XML-документа невозможно.", "Удаление XML-документа для ПСО", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // A check-in row on this PSO or this XML document blocks the delete whatever its
            // operation or owner; GetCheckinerFio returns null when none is found and also when
            // its lookup throws, since it logs and returns null.
            var checkiner = GetCheckinerFio(psoId, psoXmlId);
            if (!string.IsNullOrEmpty(checkiner))
            {
                PsoLogger.Instance.Write($"Пользователь '{checkiner}' уже работает с ПСО или с XML-документом для ПСО. Удаление ХML-документа невозможно.");

                MessageBox.Show($"Пользователь '{checkiner}' уже работает с XML-документом от '{psoXmlCreateDate}' или с ПСО с индексом '{psoIndex}' и признаком хранения '{psoStoreAttrCaption}'. Удаление XML-документа невозможно. Повторите выполнение операции позже.", "Удаление XML-документа для ПСО", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            // Both check-ins are written without the cache, so the two DeleteCheckins calls after
            // the switch are what remove them.
            AddCheckin(OperationType.УдалениеXМLДокументаПСО, CheckInTargetType.ПСО, psoId, false);
            AddCheckin(OperationType.УдалениеXМLДокументаПСО, CheckInTargetType.ХМЛДокументПСО, psoXmlId, false);

            // A RequestId chooses a logical delete, which keeps the rows flagged IsDeleted as
            // RestoreLogicallyAsync requires; a null RequestId chooses DeletePhysically, which
            // removes the rows.
            var deletionKind = psoXmlRequestId == null ? DeletionKind.Физическое : DeletionKind.Логическое;
            switch (deletionKind)
            {
                case DeletionKind.Логическое:
                    doSuccess = DeleteLogically(psoId, psoXmlId);
                    if (doSuccess)
                    {
                        PsoLogger.Instance.Write("ХML-документ для ПСО удален логически.");

                        MessageBox.Show($"XML-документ от '{psoXmlCreateDate}' для ПСО с индексом '{psoIndex}' и признаком хранения '{psoStoreAttrCaption}' удален логически.", "Удаление XML-документа для ПСО", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    break;
                case DeletionKind.Физическое:
                    doSuccess = DeletePhysically(psoId, psoXmlId);
                    if (doSuccess)
                    {
                        PsoLogger.Instance.Write("ХML-документ для ПСО удален физически.");

                        MessageBox.Show($"XML-документ от '{psoXmlCreateDate}' для ПСО с индексом '{psoIndex}' и признаком хранения '{psoStoreAttrCaption}' удален физически.", "Удаление XML-документа для ПСО", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    break;
            }
            // Check-ins are removed after success and failure alike; DeleteLogically and
            // DeletePhysically show their own error messages, so only the success messages appear
            // here.
            DeleteCheckins(OperationType.УдалениеXМLДокументаПСО, CheckInTargetType.ПСО, psoId);
            DeleteCheckins(OperationType.УдалениеXМLДокументаПСО, CheckInTargetType.ХМЛДокументПСО, psoXmlId);

            return doSuccess;
        }

        /// <summary>
        /// Deletes the XML documents of many PSOs after one confirmation and reports totals at the
        /// end. Each key is a PSO id and each value the id of the XML document to delete for it.
        /// Items go through the same checks as DeleteOne but without per-item dialogs: a protected
        /// document, an existing check-in or a failed delete counts as an error and the loop moves
        /// on. For example, three pairs where one is protected and one fails to commit end with 1
        /// deleted and 2 not deleted.
        /// </summary>
        public static void DeleteMany(Dictionary<int, int> pairs)
        {
            var successCounter = 0;
            var errorCounter = 0;

            // Answering No leaves every pair untouched; pairs.Count counts PSOs because each key
            // is one PSO id.
            if (MessageBox.Show($"Для удаления XML-документов выделено ПСО: {pairs.Count}. " +
                "Вы действительно хотите удалить XML - документы для ПСО?", "Удаление XML - документа для ПСО",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                return;

            PsoLogger.Instance.Write($"Групповое удаление XML-документов для ПСО. Выделено ПСО: {pairs.Count}");
            foreach (var pair in pairs)
            {
                var psoIndex = string.Empty;
                var psoYear = 0;
                var psoXmlCreateDate = string.Empty;
                var psoXmlStoreAttrCaption = string.Empty;
                var psoXmlIsProtected = false;

                Guid? psoXmlRequestId = null;

                using (var db = new IPOContextA())
                {
                    // Unlike DeleteOne, the index, year and store attribute shown in the log come
                    // from the XML document row rather than the PSO row.
                    var psoXml = db.PSO_XML_ITEMS.Where(px => px.Id == pair.Value).Select(px => new { px.NumberIndex, px.CREATE_DATE, px.StoreAttribute, px.IsProtected, px.RequestId, px.Year }).FirstOrDefault();
                    psoIndex = psoXml.NumberIndex;
                    psoYear = psoXml.Year;
                    psoXmlCreateDate = psoXml.CREATE_DATE.ToString();
                    psoXmlStoreAttrCaption = psoXml.StoreAttribute.GetCaption();
                    psoXmlIsProtected = psoXml.IsProtected;
                    psoXmlRequestId = psoXml.RequestId;
                }

                PsoLogger.Instance.Write($"Удаление XML-документа от '{psoXmlCreateDate}' для ПСО с индексом '{psoIndex}' за {psoYear} год с признаком хранения '{psoXmlStoreAttrCaption}'");
                // A protected document is counted as an error before any check-in is added, so
                // nothing needs cleaning up for it.
                if (psoXmlIsProtected)
                {
                    PsoLogger.Instance.Write("ХML-документ для ПСО имеет защиту от удаления. Удаление ХML-документа невозможно");
                    errorCounter++;
                    continue;
                }

                var checkiner = GetCheckinerFio(pair.Key, pair.Value);
                if (!string.IsNullOrEmpty(checkiner))
                {
                    PsoLogger.Instance.Write($"Пользователь '{checkiner}' уже работает с ПСО или с XML-документом для ПСО. Удаление ХML-документа невозможно.");
                    errorCounter++;
                    continue;
                }
                AddCheckin(OperationType.УдалениеXМLДокументаПСО, CheckInTargetType.ПСО, pair.Key, false);
                AddCheckin(OperationType.УдалениеXМLДокументаПСО, CheckInTargetType.ХМЛДокументПСО, pair.Value, false);

                // Same rule as in DeleteOne: a null RequestId means the rows are removed,
                // otherwise they are only flagged deleted.
                var deletionKind = psoXmlRequestId == null ? DeletionKind.Физическое : DeletionKind.Логическое;
                switch (deletionKind)
                {
                    case DeletionKind.Логическое:
                        if (DeleteLogically(pair.Key, pair.Value))
                        {
                            PsoLogger.Instance.Write("ХML-документ для ПСО удален логически.");
                            successCounter++;
                        }
                        else
                        {
                            errorCounter++;
                        }
                        break;
                    case DeletionKind.Физическое:
                        if (DeletePhysically(pair.Key, pair.Value))
                        {
                            PsoLogger.Instance.Write("ХML-документ для ПСО удален физически.");
                            successCounter++;
                        }
                        else
                        {
                            errorCounter++;
                        }
                        break;

                }
                // Check-ins are cleared per item, even after a failed delete, so they never
                // outlive the item they were added for.
                DeleteCheckins(OperationType.УдалениеXМLДокументаПСО, CheckInTargetType.ПСО, pair.Key);
                DeleteCheckins(OperationType.УдалениеXМLДокументаПСО, CheckInTargetType.ХМЛДокументПСО, pair.Value);
            }
            PsoLogger.Instance.Write("Групповое удаление XML-документов для ПСО завершено:");
            PsoLogger.Instance.Write($"было выделено ПСО: {pairs.Count}");
            PsoLogger.Instance.Write($"удалено XML-документов: {successCounter}");
            PsoLogger.Instance.Write($"не удалено XML-документов: {errorCounter}");

            // The summary dialog always appears once the loop ends; successCounter plus
            // errorCounter equals pairs.Count, because every item ends in exactly one of the
            // counters.
            MessageBox.Show("Удаление XML-документов для ПСО завершено:\r\n"
                + $"для удаления выделено ПСО: {pairs.Count}\r\n"
                + $"удалено XML - документов: {successCounter}\r\n"
                + $"не удалено XML - документов: {errorCounter}",
                "Удаление XML - документа для ПСО", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Flags the XML document, its files and the linked delo XML documents as deleted and
        /// resets the PSO and the affected deloes, all in one transaction; the rows stay in the
        /// database. An error inside the transaction rolls back, is logged and shown with its root
        /// message, and false is returned. The outer catch only logs, for failures around the
        /// transaction such as opening the context.
        /// </summary>
        private static bool DeleteLogically(int psoId, int psoXmlId)
        {
            var doSuccess = false;
            try
            {
                using (var db = new IPOContextA())
                {
                    using (var tr = db.Database.BeginTransaction())
                    {
                        try
                        {
                            // First throws when either id is missing, which lands in the inner
                            // catch and rolls back; Include loads ActualXml so setting it to null
                            // clears a loaded reference.
                            var psoList = db.PSO_LIST_ITEMS.Include("ActualXml").First(x => x.Id == psoId);
                            var psoXml = db.PSO_XML_ITEMS.First(x => x.Id == psoXmlId);

                            // The PSO returns to Создана and loses the signing dates, request id
                            // and AIS index tied to the removed document.
                            psoList.ActualXml = null;
                            psoList.SetStatus(PsoStatusKind.Создана);
                            psoList.SostavilEdsDat = null;
                            psoList.UtverdilEdsDat = null;
                            psoList.RequestId = null;

                            psoList.AIS_invIndex = null;

                            psoXml.IsDeleted = true;

                            if (psoXml.IpoFile != null)
                                psoXml.IpoFile.IsDeleted = true;

                            if (psoXml.DocxFile != null)
                                psoXml.DocxFile.IsDeleted = true;

                            // ToList materialises every delo XML that points at this PSO document
                            // before the loop runs further queries on the same context.
                            var deloXmlDocuments = db.DELO_XML_ITEMS.Where(x => x.PsoXml != null && x.PsoXml.Id == psoXmlId).ToList();
                            foreach (var xmlDocOfDelo in deloXmlDocuments)
                            {
                                // The delo is found by its current DeloXml, so a delo whose
                                // current delo XML is a different one is left as it is, while this
                                // delo XML is still flagged deleted below.
                                var xDelo = db.DELO_LIST_ITEMS.Include("DeloXml").FirstOrDefault(x => x.DeloXml != null && x.DeloXml.Id == xmlDocOfDelo.Id);
                                if (xDelo != null)
                                {
                                    xDelo.SetStatus(DeloItemStatusKind.Пт10Включена_ПСО);
                                    xDelo.EPK = false;
                                    // The guard keeps the counter from going below zero: 1 becomes
                                    // 0, and 0 stays 0.
                                    if (xDelo.XmlDeloCount > 0)
                                    {
                                        xDelo.XmlDeloCount--;
                                    }
                                    xDelo.AIS_akIndex = null;
                                    xDelo.DeloXml = null;

                                    if (xDelo.ActualInnInv != null)
                                    {
                                        // The delo's actual inner inventory loses its protection
                                        // here; CreateAsync protects the newest linked inventory
                                        // again when a new document is made.
                                        xDelo.ActualInnInv.IsProtected = false;
                                    }
                                }
                                if (xmlDocOfDelo.AssociatedIpoFile != null)
                                    xmlDocOfDelo.AssociatedIpoFile.IsDeleted = true;
                                xmlDocOfDelo.IsDeleted = true;
                            }

                            // One SaveChanges followed by Commit makes the PSO, delo and file
                            // updates land together or not at all.
                            db.SaveChanges();

                            tr.Commit();
                            doSuccess = true;
                        }
                        catch (Exception ex)
                        {
                            tr.Rollback();

                            PsoLogger.Instance.WriteWishStackTrace(ex);

                            MessageBox.Show($"Документ не был удалён, причина:\r\n{ex.GetRootMessage()}",
                                "Удаление XML-документа ПСО", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PsoLogger.Instance.WriteWishStackTrace(ex);
            }

            return doSuccess;
        }

        /// <summary>
        /// Removes the XML document, its docx and main files with their contents and signatures,
        /// and every delo XML linked to it with its associated file, in one transaction after
        /// resetting the PSO and the affected deloes. Besides what DeleteLogically resets, it takes
        /// the document out of ActualXmls, decrements PSOCount and sets IdXmlDelo to 0 on the
        /// delo's inner inventory. An error rolls back, is logged and shown, and false is returned;
        /// opening the context or transaction is outside the try.
        /// </summary>
        private static bool DeletePhysically(int psoId, int psoXmlId)
        {
            var doSuccess = false;

            using (var db = new IPOContextA())
            {
                using (var tr = db.Database.BeginTransaction())
                {
                    try
                    {
                        var psoList = db.PSO_LIST_ITEMS.Include("ActualXml").First(x => x.Id == psoId);
                        var psoXml = db.PSO_XML_ITEMS.First(x => x.Id == psoXmlId);

                        psoList.ActualXml = null;
                        psoList.ActualXmls?.Remove(psoXml);

                        psoList.SetStatus(PsoStatusKind.Создана);
                        // PSOCount drops by one for each physically removed document; for example
                        // 3 becomes 2.
                        psoList.PSOCount--;
                        psoList.SostavilEdsDat = null;
                        psoList.UtverdilEdsDat = null;
                        psoList.RequestId = null;
                        psoList.AIS_invIndex = null;

                        // For each file, signatures and content are marked for removal before the
                        // file row itself; the null-conditional checks let a document without a
                        // docx or main file pass through.
                        if (psoXml.DocxFile?.Edses != null)
                            db.IPO_FILES_EDSES.RemoveRange(psoXml.DocxFile.Edses);

                        if (psoXml.DocxFile?.FileContent != null)
                            db.IPO_FILES_CONTENTS.Remove(psoXml.DocxFile?.FileContent);

                        if (psoXml.DocxFile != null)
                            db.IPO_FILES.Remove(psoXml.DocxFile);

                        if (psoXml.IpoFile?.Edses != null)
                            db.IPO_FILES_EDSES.RemoveRange(psoXml.IpoFile.Edses);

                        if (psoXml.IpoFile?.FileContent != null)
                            db.IPO_FILES_CONTENTS.Remove(psoXml.IpoFile?.FileContent);

                        if (psoXml.IpoFile != null)
                            db.IPO_FILES.Remove(psoXml.IpoFile);

                        var deloXmlDocuments = db.DELO_XML_ITEMS.Where(x => x.PsoXml != null && x.PsoXml.Id == psoXmlId).ToList();
                        foreach (var xmlDocOfDelo in deloXmlDocuments)
                        {
                            var xDelo = db.DELO_LIST_ITEMS.Include("DeloXml").FirstOrDefault(x => x.DeloXml != null && x.DeloXml.Id == xmlDocOfDelo.Id);
                            if (xDelo != null)
                            {
                                xDelo.SetStatus(DeloItemStatusKind.Пт10Включена_ПСО);
                                xDelo.EPK = false;
                                // XmlDeloCount drops by one for each removed delo XML; for example
                                // 2 becomes 1.
                                xDelo.XmlDeloCount--;
                                xDelo.AIS_akIndex = null;
                                xDelo.DeloXml = null;

                                if (xDelo.ActualInnInv != null)
                                {
                                    // IdXmlDelo is reset to 0 because the delo XML it pointed at
                                    // is removed below, and the inventory is unprotected at the
                                    // same time.
                                    xDelo.ActualInnInv.IdXmlDelo = 0;
                                    xDelo.ActualInnInv.IsProtected = false;
                                }
                            }
                            if (xmlDocOfDelo.AssociatedIpoFile?.Edses != null)
                                db.IPO_FILES_EDSES.RemoveRange(xmlDocOfDelo.AssociatedIpoFile.Edses);

                            if (xmlDocOfDelo.AssociatedIpoFile?.FileContent != null)
                                db.IPO_FILES_CONTENTS.Remove(xmlDocOfDelo.AssociatedIpoFile?.FileContent);

                            if (xmlDocOfDelo.AssociatedIpoFile != null)
                                db.IPO_FILES.Remove(xmlDocOfDelo.AssociatedIpoFile);
                        }

                        // The delo XML rows and the PSO XML row are removed last, after every
                        // reference from the PSO and deloes has been cleared in memory; one
                        // SaveChanges writes all of it.
                        db.DELO_XML_ITEMS.RemoveRange(deloXmlDocuments);
                        db.PSO_XML_ITEMS.Remove(psoXml);
                        db.SaveChanges();

                        tr.Commit();
                        doSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        tr.Rollback();

                        PsoLogger.Instance.WriteWishStackTrace(ex);

                        MessageBox.Show($"Документ не был удалён, причина:\r\n{ex.GetRootMessage()}",
                            "Удаление XML-документа ПСО", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }

            return doSuccess;
        }

        /// <summary>
        /// Returns the FIO of the user who owns the first check-in found on the PSO or on its XML
        /// document, or null when there is none or the lookup throws. Neither the operation type
        /// nor the owner is filtered, so a check-in held by the current user also counts. No
        /// OrderBy is applied, so when several rows match, the database decides which one is first.
        /// </summary>
        private static string GetCheckinerFio(int psoId, int psoXmlId)
        {
            string result = null;

            try
            {
                using (var db = new IPOContextA())
                {
                    var uid1 = db.CheckIns
                        .Where(c => (c.TargetType == CheckInTargetType.ПСО && c.TargetTypeID == psoId) || (c.TargetType == CheckInTargetType.ХМЛДокументПСО && c.TargetTypeID == psoXmlId))
                        .Select(c => c.UserId)
                        .ToArray();

                    // Only the first user id is resolved; if that user row is missing,
                    // FirstOrDefault yields null and callers proceed as if no check-in existed.
                    if (uid1.Length > 0)
                    {
                        var userId = uid1[0];
                        result = db.IPO_USERS
                            .Where(u => u.Id == userId)
                            .Select(u => u.FIO)
                            .FirstOrDefault();
                    }
                }
            }
            catch (Exception ex)
            {
                PsoLogger.Instance.WriteWishStackTrace(ex);
            }

            return result;
        }

        /// <summary>
        /// Same lookup as GetCheckinerFio, but over check-ins on a delo (Дело target) and on its
        /// inner inventory XML (ХМЛИнвентаризацияДела target); RestoreLogicallyAsync calls it once
        /// per linked delo.
        /// </summary>
        private static string GetCheckinerFio2(int deloListId, int innInvXml)
        {
            string result = null;

            try
            {
                using (var db = new IPOContextA())
                {
                    var uid1 = db.CheckIns
                        .Where(c => (c.TargetType == CheckInTargetType.Дело && c.TargetTypeID == deloListId) || (c.TargetType == CheckInTargetType.ХМЛИнвентаризацияДела && c.TargetTypeID == innInvXml))
                        .Select(c => c.UserId)
                        .ToArray();

                    if (uid1.Length > 0)
                    {
                        var userId = uid1[0];
                        result = db.IPO_USERS
                            .Where(u => u.Id == userId)
                            .Select(u => u.FIO)
                            .FirstOrDefault();
                    }
                }
            }
            catch (Exception ex)
            {
                PsoLogger.Instance.WriteWishStackTrace(ex);
            }

            return result;
        }

        /// <summary>
        /// Writes one check-in row immediately in its own context, separate from any transaction
        /// the caller has open. With addToCache true it also records the operation, target type and
        /// id so DeleteCheckinsFromCache can remove the row later.
        /// </summary>
        private static void AddCheckin(OperationType oper, CheckInTargetType targ, int id, bool addToCache)
        {
            using (var db = new IPOContextA())
            {
                var checkIn = new CheckIn();
                checkIn.FillBy(oper, targ, id);
                db.CheckIns.Add(checkIn);
                db.SaveChanges();
            }

            if (addToCache)
            {
                // The cache is created lazily here in case a caller adds to it before
                // RestoreLogicallyAsync has reset it.
                if (_checkinCache == null) _checkinCache = new List<CheckinInfo>();
                _checkinCache.Add(new CheckinInfo(oper, targ, id));
            }
        }

        /// <summary>
        /// Removes the first check-in that matches operation, target type, target id and
        /// AppVariables.CurrentUserId, in its own context. It returns true when the lookup ran even
        /// if nothing matched, and false only after logging an exception; the callers here ignore
        /// the result.
        /// </summary>
        private static bool DeleteCheckins(OperationType operation, CheckInTargetType targetType, int targetId)
        {
            bool success = false;

            try
            {
                using (var db = new IPOContextA())
                {
                    var chin = db.CheckIns.FirstOrDefault(x => x.OperationType == operation && x.TargetType == targetType
                        && x.TargetTypeID == targetId && x.UserId == AppVariables.CurrentUserId);

                    if (chin != null)
                    {
                        db.CheckIns.Remove(chin);
                        db.SaveChanges();
                    }
                }
                success = true;
            }
            catch (Exception ex)
            {
                PsoLogger.Instance.WriteWishStackTrace(ex);
            }

            return success;
        }

        /// <summary>
        /// Removes each cached check-in that still exists for the current user, saving after each
        /// removal so one failing entry does not undo the others; errors per entry are discarded.
        /// The list keeps its entries afterwards.
        /// </summary>
        private static void DeleteCheckinsFromCache()
        {
            if (_checkinCache == null)
                return;

            using (var dbc = new IPOContextA())
            {
                foreach (var c in _checkinCache)
                {
                    try
                    {
                        var chin = dbc.CheckIns.FirstOrDefault(x => x.OperationType == c.Operation && x.TargetType == c.TargetType
                            && x.TargetTypeID == c.TargetId && x.UserId == AppVariables.CurrentUserId);

                        if (chin != null)
                        {
                            dbc.CheckIns.Remove(chin);
                            dbc.SaveChanges();
                        }
                    }
                    catch { }
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Brings back a logically deleted PSO XML document and its linked delo XML documents,
        /// copying their stored fields back onto the PSO and deloes. It confirms with the user and
        /// refuses when a check-in exists, when the PSO itself is flagged deleted, when the
        /// document is no longer flagged deleted, or when the PSO already has an actual document.
        /// Inside one transaction it checks every linked delo; one failure writes nothing and
        /// offers a report. Otherwise it restores the PSO, the deloes and, where needed, their
        /// inner inventories, detaches deloes not in the document, and commits.
        /// </summary>
        public static async Task<bool> RestoreLogicallyAsync(int psoId, int psxId)
        {
            // The cache is reset here, so DeleteCheckinsFromCache removes only the delo check-ins
            // added by this restore.
            _checkinCache = new List<CheckinInfo>();

            var ok = false;
            // buff is handed to every PushInfo call and its lines become the text report written
            // to a temporary file when the user asks for it.
            var buff = new List<string>();

            string psoIndex = string.Empty;
            string psoStoreAttrCaption = string.Empty;
            string psxCreateDate = string.Empty;
            bool psoDeleted = false;
            bool psxDeleted = false;
            bool psoGotAx = false;
            int psoYear = 0;

            using (var db0 = new IPOContextA())
            {
                // gotAx tells whether the PSO already points at an actual XML document; the
                // restore is refused when it does.
                var pso = db0.PSO_LIST_ITEMS.Where(p => p.Id == psoId).Select(p => new { p.NumberIndex, p.StoreAttribute, gotAx = p.ActualXml != null, p.IsDeleted, p.Year }).FirstOrDefault();
                psoIndex = pso.NumberIndex;
                psoDeleted = pso.IsDeleted;
                psoGotAx = pso.gotAx;
                psoStoreAttrCaption = pso.StoreAttribute.GetCaption();
                psoYear = pso.Year;
                var psx = db0.PSO_XML_ITEMS.Where(px => px.Id == psxId).Select(px => new { px.NumberIndex, px.CREATE_DATE, px.Year, px.IsDeleted }).FirstOrDefault();
                psxCreateDate = psx.CREATE_DATE.ToString();
                psxDeleted = psx.IsDeleted;
            }

            var askResult = MessageBox.Show($"Вы действительно хотите восстановить XML-документ от '{psxCreateDate}' для ПСО с индексом '{psoIndex}' и признаком хранения '{psoStoreAttrCaption}'?\r\n\r\nВнимание: Реквизиты ПСО и дел будут восстановлены на момент формирования XML-документа для ПСО.", "Восстановление XML-документа для ПСО", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (askResult == MessageBoxResult.No)
                return false;

            PsoLogger.Instance.PushInfo("-------------------------------------------------------------------------------", ref buff);
            PsoLogger.Instance.PushInfo($"Восстановление XML-документа от '{psxCreateDate}' для ПСО с индексом '{psoIndex}' с признаком хранения '{psoStoreAttrCaption}' за '{psoYear}' год. ", ref buff);

            var checkiner = GetCheckinerFio(psoId, psxId);
            if (!string.IsNullOrEmpty(checkiner))
            {
                PsoLogger.Instance.PushInfo($"Пользователь '{checkiner}' уже работает с ПСО или с XML-документом для ПСО. Восстановление ХML-документа невозможно.", ref buff);
                PsoLogger.Instance.PushInfo("-------------------------------------------------------------------------------", ref buff);
                MessageBox.Show($"Пользователь '{checkiner}' уже работает с XML-документом от '{psxCreateDate}' или с ПСО с индексом '{psoIndex}' и признаком хранения '{psoStoreAttrCaption}'. Восстановление XML-документа невозможно. Повторите выполнение операции позже.", "Восстановление XML-документа для ПСО", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            // The PSO check-ins are added before the three state checks, so each refusal below
            // removes them again before returning false.
            AddCheckin(OperationType.ВосстановлениеXМLДокументаПСО, CheckInTargetType.ПСО, psoId, false);
            AddCheckin(OperationType.ВосстановлениеXМLДокументаПСО, CheckInTargetType.ХМЛДокументПСО, psxId, false);

            if (psoDeleted)
            {
                PsoLogger.Instance.PushInfo("ПСО имеет признак логического удаления. Восстановление ХML-документа для логически удаленной ПСО невозможно.", ref buff);
                PsoLogger.Instance.PushInfo("-------------------------------------------------------------------------------", ref buff);
                MessageBox.Show($"ПСО с индексом '{psoIndex}' и признаком хранения '{psoStoreAttrCaption}' имеет признак логического удаления. Восстановление XML-документа для логически удаленной ПСО невозможно.", "Восстановление XML-документа для ПСО", MessageBoxButton.OK, MessageBoxImage.Warning);

                DeleteCheckins(OperationType.ВосстановлениеXМLДокументаПСО, CheckInTargetType.ПСО, psoId);
                DeleteCheckins(OperationType.ВосстановлениеXМLДокументаПСО, CheckInTargetType.ХМЛДокументПСО, psxId);
                return false;
            }

            // Only a document still flagged IsDeleted can be restored; a false flag is reported as
            // already restored by another user.
            if (!psxDeleted)
            {
                PsoLogger.Instance.PushInfo("ХML-документ для ПСО уже восстановлен другим пользователем. Восстановление ХML-документа для ПСО невозможно.", ref buff);
                PsoLogger.Instance.PushInfo("-------------------------------------------------------------------------------", ref buff);
                MessageBox.Show($"XML-документ от '{psxCreateDate}' для ПСО с индексом '{psoIndex}' и признаком хранения '{psoStoreAttrCaption}' уже восстановлен другим пользователем. Восстановление XML-документа невозможно.", "Восстановление XML-документа для ПСО", MessageBoxButton.OK, MessageBoxImage.Warning);

                DeleteCheckins(OperationType.ВосстановлениеXМLДокументаПСО, CheckInTargetType.ПСО, psoId);
                DeleteCheckins(OperationType.ВосстановлениеXМLДокументаПСО, CheckInTargetType.ХМЛДокументПСО, psxId);
                return false;
            }

            if (psoGotAx)
            {
                PsoLogger.Instance.PushInfo("В ПСО уже есть актуальный ХML-документ. Восстановление выбранного ХML-документа для ПСО невозможно.", ref buff);
                PsoLogger.Instance.PushInfo("-------------------------------------------------------------------------------", ref buff);
                MessageBox.Show($"В ПСО с индексом '{psoIndex}' и признаком хранения '{psoStoreAttrCaption}' уже есть актуальный XML-документ. Выполнение операции возможно только после его удаления.", "Восстановление XML-документа для ПСО", MessageBoxButton.OK, MessageBoxImage.Warning);

                DeleteCheckins(OperationType.ВосстановлениеXМLДокументаПСО, CheckInTargetType.ПСО, psoId);
                DeleteCheckins(OperationType.ВосстановлениеXМLДокументаПСО, CheckInTargetType.ХМЛДокументПСО, psxId);
                return false;
            }

            var deloRestoreSuccess = true;

            PsoLogger.Instance.Write("-------------------------------------------------------------------------------");

            PsoLogger.Instance.PushInfo("Проверка возможности восстановления компонентов дел, включенных в xml-документ для ПСО:", ref buff);

            // All delo checks and all restore writes share this transaction; the checks only
            // change in-memory flags, so an early return writes nothing apart from the check-ins.
            using (var db = new IPOContextA())
            {
                using (var tr = db.Database.BeginTransaction())
                {
                    try
                    {
                        // Include loads each delo XML's XmlInInv, which every check below
                        // dereferences.
                        var xmlDocsOfDelo = db.DELO_XML_ITEMS
                            .Include("XmlInInv")
                            .Where(x => x.PsoXml != null && x.PsoXml.Id == psxId).ToList();

                        foreach (var xmlDocOfDelo in xmlDocsOfDelo)
                        {
                            // deloRestoreSuccess is reset for each delo, so after the loop it
                            // reflects only the last one; the test after the loop also checks
                            // every item's DeloRestore flag to catch earlier failures.
                            deloRestoreSuccess = true;

                            // DeloRestore starts true and any failing check clears it;
                            // InInvRestore starts false and becomes true only when the stored
                            // inner inventory must become the delo's current one again.
                            xmlDocOfDelo.InInvRestore = false;
                            xmlDocOfDelo.DeloRestore = true;

                            // The delo is found through its collection of delo XML documents
                            // rather than its DeloXml, because DeleteLogically set DeloXml to
                            // null.
                            var xDelo = db.DELO_LIST_ITEMS.FirstOrDefault(x => x.DeloXmls.Any(dx => dx.Id == xmlDocOfDelo.Id));
                            var deloId = xDelo.Id;
                            var deloXmlInInvId = xmlDocOfDelo.XmlInInv.Id;

                            PsoLogger.Instance.PushInfo($"Дело '{xDelo.NumberIndex}' ГН '{xDelo.OpenTs.Year}' ГЗ '{xDelo.ClosedTs.Year}', " +
                                $"xml-документ для дела от '{xmlDocOfDelo.CREATE_DATE}', внутренняя опись дела от '{xmlDocOfDelo.XmlInInv?.CREATE_DATE}'", ref buff);

                            //Проверка блокирования дела и связанной с ним внутренней описи.
                            checkiner = GetCheckinerFio2(deloId, deloXmlInInvId);
                            // A check-in on the delo or its inner inventory fails this delo;
                            // otherwise both are checked in with addToCache true, so the finally
                            // block can remove them through the cache.
                            if (!string.IsNullOrEmpty(checkiner))
                            {
                                PsoLogger.Instance.PushInfo($"Пользователь '{checkiner}' уже работает с делом или с внутренней описью дела.", ref buff);
                                deloRestoreSuccess = false;

                                xmlDocOfDelo.DeloRestore = false;
                            }
                            else
                            {
                                AddCheckin(OperationType.ВосстановлениеXМLДокументаДела, CheckInTargetType.Дело, deloId, true);
                                AddCheckin(OperationType.ВосстановлениеXМLДокументаВнутреннейОписиДела, CheckInTargetType.ХМЛИнвентаризацияДела, deloXmlInInvId, true);
                            }

                            // A delo now linked to a different PSO fails; a null Pso or this PSO
                            // passes.
                            if (xDelo.Pso != null && xDelo.Pso.Id != psoId)
                            {
                                PsoLogger.Instance.PushInfo($"Дело уже включено в другую ПСО с индексом '{xDelo.Pso.NumberIndex}' " +
                                    $"с признаком хранения '{xDelo.Pso.StoreAttribute.GetCaption()}' за '{xDelo.Pso.Year}' год.", ref buff);

                                deloRestoreSuccess = false;

                                xmlDocOfDelo.DeloRestore = false;
                            }

                            // Three outcomes for the delo's current inventory id: a different id
                            // fails the delo; the same id needs no inventory change; no id means
                            // the stored inventory must become current again. In the last two
                            // cases the stored inventory's generated file needs at least one
                            // signature, otherwise the delo fails. For example, IDXmlInInv null
                            // with EdsCount 1 sets InInvRestore, while an equal IDXmlInInv with
                            // EdsCount 1 leaves it false.
                            if (xDelo.IDXmlInInv.HasValue && xDelo.IDXmlInInv != deloXmlInInvId)
                            {
                                PsoLogger.Instance.PushInfo($"В деле уже сформирована новая актуальная внутренняя опись от '{xDelo.ActualInnInv.CREATE_DATE}'.", ref buff);

                                deloRestoreSuccess = false;

                                xmlDocOfDelo.DeloRestore = false;
                            }
                            else if (!xDelo.IDXmlInInv.HasValue || xDelo.IDXmlInInv.Value == xmlDocOfDelo.XmlInInv.Id)
                            {
                                if (xmlDocOfDelo.XmlInInv.GeneratedIpoFile.EdsCount == 0)
                                {
                                    PsoLogger.Instance.PushInfo("Во внутренней описи дела отсутствует ЭЦП.", ref buff);

                                    deloRestoreSuccess = false;
                                    xmlDocOfDelo.DeloRestore = false;
                                }
                                else
                                {
                                    var id1 = xDelo.IDXmlInInv;
                                    if (!id1.HasValue)
                                    {
                                        xmlDocOfDelo.InInvRestore = true;
                                    }
                                }
                            }

                            if (!xmlDocOfDelo.DeloRestore)
                                PsoLogger.Instance.PushInfo("Восстановление компонентов дела невозможно.", ref buff);
                            else
                                PsoLogger.Instance.PushInfo("Восстановление компонентов дела возможно.", ref buff);
                            PsoLogger.Instance.PushInfo("-------------------------------------------------------------------------------", ref buff);
                        }
                        // One failing delo stops the whole restore; the check-ins are removed
                        // before returning, and the uncommitted transaction is rolled back when it
                        // is disposed.
                        if (!deloRestoreSuccess || xmlDocsOfDelo.Any(x => !x.DeloRestore))
                        {
                            PsoLogger.Instance.PushInfo($"Восстановление XML-документа от '{psxCreateDate}' для ПСО с индексом '{psoIndex}' с признаком хранения '{psoStoreAttrCaption}' за '{psoYear}' год невозможно.", ref buff);

                            var dialog = new PsoXmlRestoreDialog($"Восстановление XML-документа от '{psxCreateDate}'" +
                                $" для ПСО с индексом '{psoIndex}' и признаком хранения '{psoStoreAttrCaption}' невозможно. Смотрите подробности в отчете.");
                            var dresult = dialog.ShowDialog();
                            if (dresult.GetValueOrDefault())
                            {
                                // The report gets a GUID file name in the temp folder, and
                                // Process.Start opens it with the handler the system associates
                                // with .txt files.
                                var report = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid().ToString()}.txt");
                                File.WriteAllLines(report, buff);
                                Process.Start(report);
                            }

                            DeleteCheckins(OperationType.ВосстановлениеXМLДокументаПСО, CheckInTargetType.ПСО, psoId);
                            DeleteCheckins(OperationType.ВосстановлениеXМLДокументаПСО, CheckInTargetType.ХМЛДокументПСО, psxId);
                            DeleteCheckinsFromCache();
                            return false;
                        }

                        // The PSO takes every listed field, including status, index and signer
                        // data, from the values stored in the XML document, overwriting changes
                        // made after that document was created.
                        var psoList = db.PSO_LIST_ITEMS.First(x => x.Id == psoId);
                        var psoXml = db.PSO_XML_ITEMS.First(x => x.Id == psxId);

                        psoXml.IsDeleted = false;
                        if (psoXml.IpoFile != null)
                            psoXml.IpoFile.IsDeleted = false;
                        if (psoXml.DocxFile != null)
                            psoXml.DocxFile.IsDeleted = false;
                        psoList.IsDeleted = false;
                        psoList.ActualXml = psoXml;
                        psoList.RequestId = psoXml.RequestId;
                        psoList.AIS_invIndex = psoXml.AIS_invIndex;
                        psoList.NumberIndex = psoXml.NumberIndex;
                        psoList.Title = psoXml.Title;
                        psoList.InDescription = psoXml.InDescription;
                        psoList.BeginDeloNumber = psoXml.BeginDeloNumber;
                        psoList.EndDeloNumber = psoXml.EndDeloNumber;
                        psoList.Status = psoXml.Status;
                        psoList.StatusDate = psoXml.StatusDate;
                        psoList.SostavilFIO = psoXml.SostavilFIO;
                        psoList.SostavilPos = psoXml.SostavilPos;
                        psoList.SostavilEdsDat = psoXml.SostavilEdsDat;
                        psoList.UtverdilFIO = psoXml.UtverdilFIO;
                        psoList.UtverdilPos = psoXml.UtverdilPos;
                        psoList.UtverdilEdsDat = psoXml.UtverdilEdsDat;

                        //Доп. реквизиты.
                        psoList.EPK = psoXml.EPK;
                        psoList.EK_Department = psoXml.EK_Department;
                        psoList.EK_Date = psoXml.EK_Date;
                        psoList.EK_Number = psoXml.EK_Number;
                        psoList.Send_DeloCount = psoXml.Send_DeloCount;
                        psoList.Send_Post = psoXml.Send_Post;
                        psoList.Send_FIO = psoXml.Send_FIO;
                        psoList.Send_Date = psoXml.Send_Date;
                        psoList.Accept_DeloCount = psoXml.Accept_DeloCount;
                        psoList.Accept_Post = psoXml.Accept_Post;
                        psoList.Accept_FIO = psoXml.Accept_FIO;
                        psoList.Accept_Date = psoXml.Accept_Date;

                        // The PSO changes are saved before the delo loop, inside the same
                        // transaction.
                        db.SaveChanges();

                        foreach (var xDelo in xmlDocsOfDelo)
                        {
                            // The delo is looked up again through DeloXmls as in the check loop,
                            // which already dereferenced it, so it is not null here.
                            var delo = db.DELO_LIST_ITEMS.FirstOrDefault(x => x.DeloXmls.Any(dx => dx.Id == xDelo.Id));

                            // Only when InInvRestore was set is the inventory undeleted, made
                            // current and copied back onto the delo, and the delo's state changed
                            // through NomenclChanger by SedIsn; that awaited call runs while the
                            // transaction is open.
                            if (xDelo.InInvRestore)
                            {
                                //Возвращаем из списка удаленных.
                                xDelo.XmlInInv.IsDeleted = false;

                                delo.IDXmlInInv = xDelo.XmlInInv.Id;

                                //Восстанавливаем реквизиты ВИД.
                                delo.BeginAkDocsTs = xDelo.XmlInInv.BeginAkDocsTs;
                                delo.EndAkDocsTs = xDelo.XmlInInv.EndAkDocsTs;
                                delo.AmountED = xDelo.XmlInInv.CountDoc;
                                delo.VolumeED = xDelo.XmlInInv.CountVolumeDoc;
                                delo.AmountFile = xDelo.XmlInInv.CountFile;
                                delo.CreatorFio = xDelo.XmlInInv.CreatorFio;
                                delo.CreatorPos = xDelo.XmlInInv.CreatorPos;
                                delo.SignDate = xDelo.XmlInInv.SignDate;

                                await NomenclChanger.ChangeDeloStateAsync(xDelo.SedIsn, DeloState.ДелоПередаетсяНаХранение);
                            }
                            // The inventory of every restored delo XML is protected again, whether
                            // or not it was reinstated above.
                            xDelo.XmlInInv.IsProtected = true;
                            if (xDelo.AssociatedIpoFile != null)
                                xDelo.AssociatedIpoFile.IsDeleted = false;
                            xDelo.IsDeleted = false;
                            // Each delo is linked to the PSO again and gets its current DeloXml,
                            // status and descriptive fields back from the delo XML.
                            delo.Pso = psoList;
                            delo.DeloXml = xDelo;
                            delo.Status = xDelo.Status;
                            delo.StatusDate = xDelo.StatusDate;

                            //Восстановление реквизитов дела.
                            delo.AIS_akIndex = xDelo.AIS_akIndex;
                            delo.IndexInInventory = xDelo.IndexInInventory;
                            delo.NumberIndex = xDelo.NumberIndex;
                            delo.Title = xDelo.Title;
                            delo.StoreAttribute = xDelo.StoreAttribute;
                            delo.StorageTime = xDelo.StorageTime;
                            delo.EPK = xDelo.EPK;
                            delo.StorageComment = xDelo.StorageComment;
                            delo.StorageArticle = xDelo.StorageArticle;
                            delo.OpenTs = xDelo.OpenTs;
                            delo.ClosedTs = xDelo.ClosedTs;
                            delo.SubdivisionCode = xDelo.SubdivisionCode;
                            delo.RkkCount = xDelo.RkkCount;
                            delo.Description = xDelo.Description;
                        }
                        db.SaveChanges();

                        // Deloes of this PSO that still have no DeloXml are not part of the
                        // restored document; they are detached from the PSO and lose their AIS
                        // index, inventory number and EPK flag.
                        var deloListNotInPso = db.DELO_LIST_ITEMS.Include("Pso")
                            .Where(x => x.Pso != null && x.Pso.Id == psoId && x.DeloXml == null).ToList();
                        foreach (var delo in deloListNotInPso)
                        {
                            delo.AIS_akIndex = null;
                            delo.IndexInInventory = null;
                            delo.EPK = false;
                            delo.Pso = null;
                        }
                        db.SaveChanges();

                        PsoLogger.Instance.PushInfo($"Восстановление XML-документа от '{psxCreateDate}' для ПСО с индексом '{psoIndex}' за '{psoYear}' год с признаком хранения '{psoStoreAttrCaption}' завершено успешно", ref buff);
                        PsoLogger.Instance.Write("-------------------------------------------------------------------------------");

                        // The success dialog is shown before Commit, so the transaction stays open
                        // until the user closes it, and a failure while writing the report still
                        // rolls everything back.
                        var dialog1 = new PsoXmlRestoreDialog($"Восстановление XML-документа от '{psxCreateDate}' для ПСО с индексом '{psoIndex}' и признаком хранения '{psoStoreAttrCaption}' завершено успешно.");
                        var dialog1result = dialog1.ShowDialog();
                        if (dialog1result.GetValueOrDefault())
                        {
                            var report = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid().ToString()}.txt");
                            File.WriteAllLines(report, buff);
                            Process.Start(report);
                        }

                        tr.Commit();
                        ok = true;
                    }
                    catch (Exception ex)
                    {
                        // Errors here are only logged, with no message to the user, and the method
                        // returns false.
                        PsoLogger.Instance.WriteWishStackTrace(ex);
                        tr.Rollback();
                    }
                    finally
                    {
                        // This block runs after success, failure and the early return above,
                        // clearing the PSO check-ins and the cached delo check-ins.
                        DeleteCheckins(OperationType.ВосстановлениеXМLДокументаПСО, CheckInTargetType.ПСО, psoId);
                        DeleteCheckins(OperationType.ВосстановлениеXМLДокументаПСО, CheckInTargetType.ХМЛДокументПСО, psxId);
                        DeleteCheckinsFromCache();
                    }
                }
            }
            return ok;
        }

        /// <summary>
        /// Builds a new XML document for the PSO: one XML per delo, an inventory XML that lists
        /// them with hashes, an optional signature, and database rows for all files, then makes it
        /// the PSO's actual document. A separate context first requires every delo to have an
        /// actual inner inventory with a generated, signed file. The rest runs in one transaction;
        /// an exception rolls back and shows the error. It returns true on success and false after
        /// any refusal or error.
        /// </summary>
        public static async Task<bool> CreateAsync(int psoId, // ИД ПСО
                                                         string numberIndex, // Изменённый индекс ПСО
                                                         string storeAttribute, // Изменённый признак хранения ПСО для проверки и xml-документа
                                                         int noNumAction, // 0 - Запрещать 1 - Присваивать 2 - Спрашивать
                                                         string sostFio, // ФИО составителя, переданные в сэд
                                                         string sostPos, // Должнолсть составителя, переданные в сэд
                                                         bool doSign, // True - Подписать XML-документ для ПСО, false - оставить НЕПОДПИСАННЫМ
                                                         StdCert sok, // Выбранный сертификат для подписания XML-документ для ПСО
                                                         AtrCert[] acs, // Доп. атрибуты выбранного сертификата для XML-документ для ПСО
                                                         string certFIO, // ФИО из атрибутов сертификата для XML-документ для ПСО
                                                         string utvFio, // ФИО Утвердил,       переданные в сэд
                                                         string utvPos, // Должность Утвердил, переданные в сэд
                                                         bool passNoteToAis,
                                                         bool needCreateDocx)
        {
            var result = true;
            try
            {
                using (var db = new IPOContextA())
                {
                    // Проверка наличия актуальных выписок и внутренних описей дел.
                    var psoList = db.PSO_LIST_ITEMS.First(x => x.Id == psoId);
                    // Validation stops at the first delo failing any check and names it; no
                    // transaction is opened yet.
                    foreach (var delo in psoList.Delos)
                    {
                        if (delo.ActualInnInv == null)
                        {
                            DialogFactory.ShowInfo($"У дела {delo.NumberIndex} отсутствует актуальная внутренняя опись.");
                            return false;
                        }

                        if (delo.ActualInnInv.GeneratedIpoFile == null)
                        {
                            DialogFactory.ShowInfo($"У актуальной внутренней описи для дела '{delo.NumberIndex}' отсутствует сгенерированный файл.");
                            return false;
                        }

                        if (delo.ActualInnInv.GeneratedIpoFile.EdsCount == 0)
                        {
                            DialogFactory.ShowInfo($"У актуальной внутренней описи для дела '{delo.NumberIndex}' отсутствует ЭЦП.");
                            return false;
                        }
                    }
                }

                using (var db = new IPOContextA())
                {
                    using (var tr = db.Database.BeginTransaction())
                    {
                        try
                        {
                            //Грузим текущий объект.
                            var psoList = db.PSO_LIST_ITEMS.First(x => x.Id == psoId);

                            // Receives the edited index and store attribute; an exception it
                            // throws lands in the catch below, which rolls back and shows the
                            // error.
                            PsoBaseLogic.CheckPsoPhysicallyDeleted(psoList, numberIndex, storeAttribute);

                            //Определяем необходимость присваивания порядковых номеров делам.
                            if (!psoList.Delos.Any())
                            {
                                DialogFactory.ShowInfo("Необходимо добавить дела.");
                                return false;
                            }

                            // Numbering is needed when the PSO has no first number or any delo
                            // lacks its position; noNumAction 0 refuses, and 1 assigns numbers as
                            // described below.
                            if (psoList.BeginDeloNumber == 0 || (psoList.Delos.Any(x => x.IndexInInventory == null)))
                            {
                                if (noNumAction == 0)
                                {
                                    DialogFactory.ShowInfo("Необходимо присвоить делам порядковые номера.");
                                    return false;
                                }
                                if (noNumAction == 1)
                                {
                                    // Numbers follow case index and then opening year, starting at
                                    // BeginDeloNumber; for example, a start of 5 and three cases
                                    // give 5, 6 and 7 and an EndDeloNumber of 7. A PSO without a first
                                    // number starts at 1.
                                    if (psoList.BeginDeloNumber == 0) psoList.BeginDeloNumber = 1;
                                    var i = psoList.BeginDeloNumber - 1;
                                    foreach (var pDelo in psoList.Delos.OrderBy(x => x.NumberIndex).ThenBy(x => x.OpenTs.Year))
                                    {
                                        i++;
                                        pDelo.IndexInInventory = i;
                                    }
                                    psoList.EndDeloNumber = i;

                                    // The numbers are saved inside the transaction, so a later
                                    // failure rolls them back too.
                                    db.SaveChanges();
                                }
                            }

                            //Список протоколов по делам ПСО.
                            var akItems = new List<ArchiveKeepingItem>();

                            //Создаем временную папку.
                            var tmpPsoFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString().ToUpper());
                            // The delo XML files and the inventory file are written here; the GUID
                            // name keeps runs apart, and the folder is deleted only after Commit.
                            Directory.CreateDirectory(tmpPsoFolder);

                            //Создаем новый xml-документ для ПСО.
                            var newPsoXml = new PSO_XML_ITEM();
                            // The new PSO XML row is added at once, so each delo XML below can
                            // reference it before FillBy fills it.
                            db.PSO_XML_ITEMS.Add(newPsoXml);

                            //Счетчик дел в создаваемой ПСО.
                            var xmlInDeloCounter = 0;

                            //Создаем xml-документ дела (протокол) для всех дел в ПСО.
                            ArchiveKeeping_XmlDoc akCreator = new ArchiveKeeping_XmlDoc();
                            string fName = string.Empty;
                            // Deloes are handled in IndexInInventory order, so xmlInDeloCounter
                            // gives 1, 2, 3 whatever the starting number; IndexInInventory.Value
                            // needs every delo to be numbered by this point.
                            foreach (var pDelo in psoList.Delos.OrderBy(x => x.IndexInInventory))
                            {
                                string note = null;
                                if (passNoteToAis)
                                    note = pDelo.Note;

                                xmlInDeloCounter++;
                                var langs = GetAllLanguages(pDelo);
                                // Missing document date bounds fall back to the current time; the
                                // fund number comes from DatabaseLogic.FundNumberFromAis.
                                var psoDeloXDoc = akCreator.Create(
                                    pDelo.IndexInInventory.Value,
                                    pDelo.NumberIndex,
                                    pDelo.Title,
                                    pDelo.BeginAkDocsTs ?? DateTime.Now,
                                    pDelo.EndAkDocsTs ?? DateTime.Now,
                                    pDelo.AmountED,
                                    pDelo.VolumeED,
                                    langs,
                                    pDelo.StoreAttribute,
                                    pDelo.StorageTime,
                                    pDelo.ISN.ToString(),
                                    DatabaseLogic.FundNumberFromAis,
                                    pDelo.EPK,
                                    pDelo.StorageComment,
                                    pDelo.StorageArticle,
                                    pDelo.OpenTs,
                                    pDelo.ClosedTs,
                                    pDelo.AmountFile,
                                    pDelo.SubdivisionCode,
                                    pDelo.RkkCount,
                                    pDelo.Description,
                                    note
                                );

                                var deloXmlItem = new DELO_XML_ITEM();
                                // The delo XML row gets the fund number as int, its 1-based
                                // position in this document and the new PSO XML row.
                                deloXmlItem.FillBy(pDelo, Convert.ToInt32(DatabaseLogic.FundNumberFromAis), xmlInDeloCounter, newPsoXml);
                                deloXmlItem.Note = note;
                                deloXmlItem.SetStatus(DeloItemStatusKind.Пт30Учтена_ПСО);
                                db.DELO_XML_ITEMS.Add(deloXmlItem);

                                fName = string.Format("delo-{0}.xml", pDelo.Id);
                                var psoDeloXDocPath = Path.Combine(tmpPsoFolder, fName);
                                // The file at this path is then validated, hashed and read into
                                // the database, so all three work on the same saved file.
                                var psoDeloBase64 = XmlToStrConverter.XDocToBase64(psoDeloXDocPath, psoDeloXDoc);
                                // A schema error throws, and the catch below rolls back the whole
                                // transaction.
                                ValidatePsoDeloXDoc(psoDeloXDocPath);

                                var psoDeloBeltHash = BeltCalculator.CalcBeltOfFile(psoDeloXDocPath);

                                // Each ArchiveKeepingItem pairs a delo XML's Base64 text with its
                                // hash; the inventory below is built from this list.
                                var akItem = new ArchiveKeepingItem(psoDeloBase64, psoDeloBeltHash);
                                akItems.Add(akItem);

                                //Писать в БД XML-документ для дела.
                                var newIpoFileContent = new IPO_FILE_CONTENT();
                                db.IPO_FILES_CONTENTS.Add(newIpoFileContent);
                                newIpoFileContent.Content = File.ReadAllBytes(psoDeloXDocPath);

                                var newIpoFile = new IPO_FILE();
                                db.IPO_FILES.Add(newIpoFile);
                                newIpoFile.FileType = IpoFileTypeKind.ХМЛДокументПротоколПСО;
                                newIpoFile.FileContent = newIpoFileContent;
                                newIpoFile.FileSize = new FileInfo(psoDeloXDocPath).Length;
                                newIpoFile.FullFileName = fName;
                                deloXmlItem.AssociatedIpoFile = newIpoFile;

                                //Меняет статус дела, передает признак защиты в описание и выделяет временный номер.
                                pDelo.SetStatus(DeloItemStatusKind.Пт30Учтена_ПСО, true);
                                pDelo.SetActualDeloXml(deloXmlItem);

                                pDelo.IsProtected = true;

                                //Увеличиваем счетчик протоколов. Протоколы формируются только один раз.
                                pDelo.XmlDeloCount++;
                                note = null;
                            }

                            //Создание описи и подписание.
                            var invXmlDoc = new XDocForInventory().Create(
                                psoList.StoreAttribute,
                                psoList.Title,
                                psoList.InDescription,
                                psoList.NumberIndex.ToString(),
                                DatabaseLogic.FundNumberFromAis,
                                xmlInDeloCounter,
                                akItems
                            );

                            // The inventory is written as UTF-8 without a byte order mark, and
                            // this file is what gets signed and measured below.
                            var invXmlDocFilePath = Path.Combine(tmpPsoFolder, string.Format("pso-{0}.xml", psoList.Id));

                            using (var writer = new XmlTextWriter(invXmlDocFilePath, new System.Text.UTF8Encoding(false)))
                            {
                                invXmlDoc.Save(writer);
                            }

                            var invXmlStr = File.ReadAllText(invXmlDocFilePath);
                            var invXmlSignSuccess = false;
                            string sigPath = null;
                            DateTime? tsValue = null;
                            // Signing runs only when requested and a certificate is given. Item1
                            // is the signature file path and Item2 its time, both kept only on OK.
                            // A non-OK code tells the user and continues unsigned, and
                            // invXmlSignSuccess later chooses Подписано or Сформировано.
                            if (doSign && sok != null)
                            {
                                var signRes = await SignUtils.SignFileAsync(sok, acs, invXmlDocFilePath);
                                if (signRes.Item3.Code == AvCmResult.OK)
                                {
                                    sigPath = signRes.Item1;
                                    tsValue = signRes.Item2;
                                }

                                invXmlSignSuccess = signRes.Item3.Code == AvCmResult.OK;

                                if (signRes.Item3.Code != AvCmResult.OK)
                                {
                                    DialogFactory.ShowInfo("Невозможно подписать XML-документ для ПСО: " + signRes.Item3.Text + "\r\n" +
                                                                    @"Операция формирования XML-документа будет продолжена.", "Информация");
                                }
                            }

                            //Сохранение в БД xml-документа для описи протоколов в ПСО
                            var invXmlBytes = System.Text.Encoding.UTF8.GetBytes(invXmlStr);
                            // The text read back from the file is encoded as UTF-8 and
                            // round-tripped through Base64, so the stored content equals the UTF-8
                            // bytes of that text.
                            var invXmlBase64 = Convert.ToBase64String(invXmlBytes);

                            var content = Convert.FromBase64String(invXmlBase64);

                            //Записываем в БД новый документ.
                            newPsoXml.FillBy(psoList, Convert.ToInt32(DatabaseLogic.FundNumberFromAis), xmlInDeloCounter);
                            // SostavilEdsDat stays null when the inventory was not signed.
                            newPsoXml.SostavilEdsDat = tsValue;
                            newPsoXml.SostavilFIO = sostFio;
                            newPsoXml.SostavilPos = sostPos;
                            newPsoXml.UtverdilFIO = utvFio;
                            newPsoXml.UtverdilPos = utvPos;

                            var newPsoXmlFileContent = new IPO_FILE_CONTENT();
                            db.IPO_FILES_CONTENTS.Add(newPsoXmlFileContent);
                            newPsoXmlFileContent.Content = content;

                            var newPsoXmlFile = new IPO_FILE();
                            db.IPO_FILES.Add(newPsoXmlFile);
                            newPsoXmlFile.FileType = IpoFileTypeKind.ПФ_ХМЛДокументПСО;
                            newPsoXmlFile.FileContent = newPsoXmlFileContent;
                            newPsoXmlFile.FileSize = new FileInfo(invXmlDocFilePath).Length;
                            // The file name is built from the PSO index and year and the
                            // document's NumberXmlInPSO, read after FillBy.
                            newPsoXmlFile.FullFileName = $"ПСО [{psoList.NumberIndex}] за [{psoList.Year}] [{newPsoXml.NumberXmlInPSO}].xml";

                            //Сохраняем ЭЦП xml-документа для описи протоколов в в ПСО.
                            if (!string.IsNullOrEmpty(sigPath) && tsValue != null)
                            {
                                var psoEds = new IPO_FILE_EDS();
                                db.IPO_FILES_EDSES.Add(psoEds);
                                psoEds.EdsContent = File.ReadAllBytes(sigPath);
                                psoEds.EdsType = EdsTypeKind.CADES_BES;
                                psoEds.EdsOwner = certFIO;
                                psoEds.EdsDate = tsValue.Value;
                                psoEds.SignerFIO = sostFio;
                                psoEds.SignerPosition = sostPos;
                                newPsoXmlFile.Edses = new List<IPO_FILE_EDS>();
                                newPsoXmlFile.Edses.Add(psoEds);
                                newPsoXmlFile.EdsCount++;

                                psoList.SostavilEdsDat = tsValue.Value;
                            }

                            newPsoXml.IpoFile = newPsoXmlFile;
                            // SetActualPsoXml makes the new document the PSO's current one; signer
                            // names and positions below change only for non-empty values, so empty
                            // arguments keep the existing ones.
                            psoList.SetActualPsoXml(newPsoXml);

                            if (!string.IsNullOrEmpty(sostFio))
                                psoList.SostavilFIO = sostFio;
                            if (!string.IsNullOrEmpty(sostPos))
                                psoList.SostavilPos = sostPos;
                            if (!string.IsNullOrEmpty(utvFio))
                                psoList.UtverdilFIO = utvFio;
                            if (!string.IsNullOrEmpty(utvPos))
                                psoList.UtverdilPos = utvPos;

                            //Статус ПСО. 
                            if (invXmlSignSuccess)
                                psoList.SetStatus(PsoStatusKind.Подписано);
                            else
                                psoList.SetStatus(PsoStatusKind.Сформировано);

                            //обновляем для новых идентификаторов.
                            psoList.AIS_invIndex = null;

                            //Так как в конце требуется обновить ссылку на ИД актуального протокола для каждого дела.
                            //Выполняется также после присвоения порядковых номеров.
                            db.SaveChanges();

                            //Помечаем все внутренние описи всех дел в протоколе, как защищенные.
                            foreach (var delo in psoList.Delos)
                            {
                                // For each delo, the newest non-deleted linked inner inventory by
                                // CREATE_DATE is protected and cross-linked with the delo's new
                                // DeloXml, using the id assigned by the previous save; a delo with
                                // no such inventory is skipped.
                                var innInv = delo.LinkedInnInvXml.Where(x => !x.IsDeleted).OrderBy(x => x.CREATE_DATE).LastOrDefault();
                                if (innInv != null)
                                {
                                    innInv.IsProtected = true;
                                    innInv.IdXmlDelo = delo.DeloXml.Id;
                                    delo.DeloXml.XmlInInv = innInv;
                                }
                            }

                            db.SaveChanges();


                            // The docx is built on the same context before Commit, so its rows
                            // join this transaction; CreateDocx discards its own exceptions.
                            if (needCreateDocx) CreateDocx(db, psoId);

                            tr.Commit();

                            // The temporary folder is removed only after a successful commit.
                            Directory.Delete(tmpPsoFolder, true);
                            PsoLogger.Instance.Write($"{DatabaseLogic.CurrentUser.FIO}: Создал XML для ПСО: {psoList.NumberIndex} за {psoList.Year} c признаком хранения {psoList.StoreAttribute.GetCaption()}");
                            DialogFactory.ShowInfo("XML-документ для ПСО сформирован.");
                        }
                        catch (Exception ex)
                        {
                            result = false;
                            tr.Rollback();
                            DialogFactory.ShowError("Ошибка при сохранении транзакции:\r\n" + ex.GetRootMessage() + "\r\n" + ex.StackTrace);
                        }
                    }
                }
            }
            catch (PsoPhysicallyDeletedException psoPhysDeleEx)
            {
                result = false;
                DialogFactory.ShowWarning(psoPhysDeleEx.GetRootMessage());
                result = false;
            }
            catch (Exception ex)
            {
                // Errors outside the transaction, such as in the validation context, show the root
                // message with the stack trace and return false.
                result = false;
                DialogFactory.ShowError(ex.GetRootMessage() + "\r\n" + ex.StackTrace);
            }

            return result;
        }

        /// <summary>
        /// Collects the language codes of all documents in the delo's current actual XML, removes
        /// duplicates and sorts them. For example, documents with codes rus, eng and eng, bel yield
        /// bel, eng, rus.
        /// </summary>
        private static List<string> GetAllLanguages(DELO_LIST_ITEM deloListItem)
        {
            var langCodes = new List<string>();

            //Проход по всем документам дела и коллекция уникальных кодов языков.
            foreach (var dl in deloListItem.CurrentActualXml.DocXmls.Select(x => x.DocLang).ToList())
                langCodes.AddRange(dl.Select(x => x.Code));

            //Удаляем все дубликаты кодов языков из коллекции.
            var langCodes1 = langCodes.Distinct().OrderBy(x => x).ToList();

            return langCodes1;
        }

        /// <summary>
        /// Validates a saved delo XML against the XSD in the XSD folder under the application base
        /// directory. It throws a plain Exception carrying the validator's message whenever that
        /// message is not empty; only the out message decides the outcome.
        /// </summary>
        private static void ValidatePsoDeloXDoc(string psoDeloXDocPath)
        {
            string schemaPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XSD", "ArchiveKeeping_XmlDoc_schema.xsd");
            string valiErro;
            XsdValidator.IsXmlValidated(psoDeloXDocPath, schemaPath, out valiErro);

            if (!string.IsNullOrEmpty(valiErro)) throw new Exception(valiErro);
        }

        /// <summary>
        /// Builds a docx for the PSO's actual XML document when ObjectsCreator.CanCreateDocx allows
        /// it, attaches it and saves on the caller's context, so within CreateAsync it joins the
        /// open transaction. Exceptions are discarded, and the finally block removes the PSO
        /// check-in through CheckIn.DeleteCheckIn whether or not a docx was made.
        /// </summary>
        private static void CreateDocx(IPOContext db, int psoId)
        {
            try
            {
                // The includes load the current docx and main file of ActualXml, so CanCreateDocx
                // and the replacement below work on loaded references.
                var psoItem = db.PSO_LIST_ITEMS.Include("ActualXml.DocxFile").Include("ActualXml.IpoFile").FirstOrDefault(x => x.Id == psoId);
                string dscr;
                if (!ObjectsCreator.CanCreateDocx(psoItem, out dscr)) return;

                var docx = ObjectsCreator.CreateDocxForPSO(db, psoItem.ActualXml);
                psoItem.ActualXml.DocxFile = docx;

                db.SaveChanges();
            }
            catch { }
            finally
            {
                CheckIn.DeleteCheckIn(psoId, CheckInTargetType.ПСО);
            }
        }

        #endregion
    }
}
