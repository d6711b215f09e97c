/*
 * Manages the XML documents built for PSO records: deleting one or many of them, restoring a
 * logically deleted one together with the delo XMLs it contains, and creating a new one from the
 * PSO's delos. Each operation first reads what it needs in a short-lived IPOContext, asks the user
 * to confirm, then looks up CheckIns rows by target to see whether another user is working on the
 * same PSO, XML, delo or inventory. It then adds its own CheckIns rows, changes the data inside a
 * database transaction and removes those rows again. Deletion is logical (rows flagged IsDeleted)
 * when the XML has a RequestId and physical (rows removed) otherwise. Only logically deleted XMLs
 * can be brought back, because RestoreLogically copies the PSO and delo attributes back from the
 * kept XML rows. The static _checkinCache lets RestoreLogically release, in one pass, the
 * delo-level check-ins it gathered along the way.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using EdCryptoW.CryptAPI.Avest;

using EdExtensions;
using MELVILIA.AIS.App.Views.AppWindows;
using SolteTia.Constants;
using SolteTia.Database;
using SolteTia.TelleNor;
using SolteTia.Loggers;
using SolteTia.CommonUI;
using SolteTia.Enums;
using SolteTia;
using System.Xml.Linq;
using System.Xml;
using System.Text;
using EdCryptoW;
using System.Threading.Tasks;

namespace MELVILIA.AIS.App
{
    /// <summary>
    /// All members are static, so the single field below is shared by every call made in the
    /// process.
    /// </summary>
    static class PsoXmlController
    {
        /// <summary>
        /// Holds the check-ins added with addToCache true, which only RestoreLogically does, so
        /// that DeleteCheckinsFromCache can remove them together; RestoreLogically replaces it with
        /// an empty list at the start of each run, and nothing else clears it.
        /// </summary>
        static List<CheckinInfo> _checkinCache;

        // ==========================================================================
        public static bool DeleteOne(int psoId, int psoXmlId)
        {
            // Reads display data for the confirmation, refuses protected or checked-in XMLs, takes
            // check-ins on both the PSO and the XML, deletes logically or physically, then
            // releases the check-ins; the result is true only when the chosen helper committed its
            // transaction.
            bool res = false;
            string psoNumberIndex = string.Empty;
            int psoYear = 0;
            string storeAttrName = string.Empty;
            string xmlCreateDate = string.Empty;
            bool xmlIsProtected = false;
            Guid? xmlRequestId = null;

            // The lookup context is disposed before any dialog is shown, so the later deletion
            // helpers work in their own contexts and see fresh rows.
            using (var dbContext = new IPOContext())
            {
                // If no PSO has this id, FirstOrDefault yields null and the reads below throw a
                // NullReferenceException out of DeleteOne, since nothing here catches it.
                var psoListItem = dbContext.PSO_LIST_ITEMS.Where(p => p.Id == psoId)
                                                          .Select(p => new
                                                          {
                                                              p.NumberIndex,
                                                              p.StoreAttribute,
                                                              gotAx = p.ActualXml != null,
                                                              p.IsDeleted,
                                                              p.Year
                                                          }).FirstOrDefault();

                psoNumberIndex = psoListItem.NumberIndex;
                psoYear = psoListItem.Year;
                // The enum value is turned into its descriptive text only for use in the dialogs
                // and the log.
                storeAttrName = psoListItem.StoreAttribute.GetDescription();

                var psoXmlItem = dbContext.PSO_XML_ITEMS.Where(px => px.Id == psoXmlId)
                                                        .Select(px => new
                                                        {
                                                            px.CREATE_DATE,
                                                            px.StoreAttribute,
                                                            px.IsProtected,
                                                            px.RequestId
                                                        }).FirstOrDefault();

                // The creation date, protection flag and RequestId are copied out as plain values;
                // only RequestId later steers the kind of deletion.
                xmlCreateDate = psoXmlItem.CREATE_DATE.ToString();
                xmlIsProtected = psoXmlItem.IsProtected;
                xmlRequestId = psoXmlItem.RequestId;
            }

            // Answering No returns false before anything is logged or checked in, so a cancelled
            // request leaves no trace.
            if (MessageBox.Show("Вы действительно хотите удалить XML-документ от '" + xmlCreateDate +
                            "' для ПСО с индексом '" + psoNumberIndex + "' и признаком хранения '" + storeAttrName + "'?",
                    "Удаление XML-документа для ПСО",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                return false;

            // The attempt is logged after confirmation but before the protection and check-in
            // tests, so refused attempts also appear in the log.
            PsoLogger.Instance.Write(string.Format("Удаление XML-документа от '{0}' для ПСО с индексом '{1}' за {2} год с признаком хранения '{3}'", xmlCreateDate, psoNumberIndex, psoYear, storeAttrName));

            // A protected XML is refused before any check-in is taken, so there is nothing to
            // release on this path.
            if (xmlIsProtected)
            {
                PsoLogger.Instance.Write("ХML-документ для ПСО имеет защиту от удаления. Удаление ХML-документа невозможно");
                MessageBox.Show("XML-документ от '" + xmlCreateDate +
                                                "' для ПСО с индексом '" + psoNumberIndex +
                                                "' и признаком хранения '" + storeAttrName + "' имеет защиту от удаления. Удаление XML-документа невозможно.",
                                "Удаление XML-документа для ПСО",
                                MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }

            // GetCheckinerFio returns the FIO of a user holding any check-in on this PSO or this
            // XML, whoever that user is; it returns null when there are none or when the lookup
            // fails, in which case the deletion goes ahead.
            string fioChecker = GetCheckinerFio(psoId, psoXmlId);
            if (!string.IsNullOrEmpty(fioChecker))
            {
                PsoLogger.Instance.Write("Пользователь '" + fioChecker + "' уже работает с ПСО или с XML-документом для ПСО. Удаление ХML-документа невозможно.");
                MessageBox.Show("Пользователь '" + fioChecker + "' уже работает с XML-документом от '" + xmlCreateDate +
                                               "' или с ПСО с индексом '" + psoNumberIndex + "' и признаком хранения '" + storeAttrName +
                                               "'. Удаление XML-документа невозможно. Повторите выполнение операции позже.",
                                "Удаление XML-документа для ПСО",
                                MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }

            // The check-ins are written at once in their own contexts, so other users see the PSO
            // and XML as busy for the whole deletion; addToCache is false because they are
            // released explicitly after the switch.
            AddCheckin(OperationType.Удаление_xml_документа_для_ПСО, CheckInTargetType.PsoId, psoId, false);
            AddCheckin(OperationType.Удаление_xml_документа_для_ПСО, CheckInTargetType.PsxId, psoXmlId, false);


            // An XML with a RequestId is only flagged deleted and can later be brought back by
            // RestoreLogically; one without a RequestId has its rows and files removed outright.
            DeletionKind deletionKind = xmlRequestId == null ? DeletionKind.Физически : DeletionKind.Логически;

            // Each helper shows its own error box on failure and returns false, so only the
            // success message is shown here.
            switch (deletionKind)
            {
                case DeletionKind.Логически:
                    res = DeleteLogically(psoId, psoXmlId);
                    if (res)
                    {
                        PsoLogger.Instance.Write("ХML-документ для ПСО удален логически.");
                        MessageBox.Show("XML-документ от '" + xmlCreateDate +
                                        "' для ПСО с индексом '" + psoNumberIndex +
                                        "' и признаком хранения '" + storeAttrName + "' удален логически.",
                                        "Удаление XML-документа для ПСО",
                                        MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                    break;

                case DeletionKind.Физически:
                    res = DeletePhysically(psoId, psoXmlId);
                    if (res)
                    {
                        PsoLogger.Instance.Write("ХML-документ для ПСО удален физически.");
                        MessageBox.Show("XML-документ от '" + xmlCreateDate +
                                        "' для ПСО с индексом '" + psoNumberIndex +
                                        "' и признаком хранения '" + storeAttrName + "' удален физически.",
                                        "Удаление XML-документа для ПСО",
                                        MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                    break;
            }

            // Both check-ins are released whatever res is, so a failed deletion does not leave the
            // PSO or XML marked busy.
            DeleteCheckins(OperationType.Удаление_xml_документа_для_ПСО, CheckInTargetType.PsoId, psoId);
            DeleteCheckins(OperationType.Удаление_xml_документа_для_ПСО, CheckInTargetType.PsxId, psoXmlId);

            return res;
        }

        // ==========================================================================
        public static void DeleteMany(Dictionary<int, int> pairs)
        {
            // Keys are PSO ids and values are XML ids, so a call handles at most one XML per PSO;
            // every processed pair adds exactly one to one of these two counters.
            int successfulDeletions = 0;
            int notDeletions = 0;

            // One confirmation covers the whole batch; with an empty dictionary the question still
            // shows 0, the loop does nothing and the summary reports zeros.
            if (MessageBox.Show("Для удаления XML-документов выделено ПСО: " + pairs.Count + ". " +
                    "Вы действительно хотите удалить XML - документы для ПСО?",
                    "Удаление XML - документа для ПСО",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                return;

            // Per-item messages below go only to the log, so the batch does not stop for a dialog
            // on each refusal; the deletion helpers still show their own error boxes.
            PsoLogger.Instance.Write("Групповое удаление XML-документов для ПСО. Выделено ПСО: " + pairs.Count + "");

            foreach (KeyValuePair<int, int> pair in pairs)
            {
                int psoId = pair.Key;
                int psoXmlId = pair.Value;

                string psoNumberIndex = string.Empty;
                int psoYear = 0;
                string xmlCreateDate = string.Empty;
                string storeAttrName = string.Empty;
                bool xmlIsProtected = false;
                Guid? xmlRequestId = null;

                // Here the index and year are read from the XML row rather than from the PSO row,
                // so the log shows the values stored in the XML; a missing XML id throws a
                // NullReferenceException that ends the loop without a summary.
                using (var dbContext = new IPOContext())
                {
                    var xmlRes = dbContext.PSO_XML_ITEMS.Where(px => px.Id == psoXmlId)
                                                             .Select(px => new
                                                             {
                                                                 px.NumberIndex,
                                                                 px.CREATE_DATE,
                                                                 px.StoreAttribute,
                                                                 px.IsProtected,
                                                                 px.RequestId,
                                                                 px.Year
                                                             }).FirstOrDefault();

                    psoNumberIndex = xmlRes.NumberIndex;
                    psoYear = xmlRes.Year;
                    xmlCreateDate = xmlRes.CREATE_DATE.ToString();
                    storeAttrName = xmlRes.StoreAttribute.GetDescription();
                    xmlIsProtected = xmlRes.IsProtected;
                    xmlRequestId = xmlRes.RequestId;
                }

                PsoLogger.Instance.Write(string.Format("Удаление XML-документа от '{0}' для ПСО с индексом '{1}' за {2} год с признаком хранения '{3}'", xmlCreateDate, psoNumberIndex, psoYear, storeAttrName));

                // A protected XML counts as not deleted and is skipped before any check-in is
                // taken.
                if (xmlIsProtected)
                {
                    PsoLogger.Instance.Write("ХML-документ для ПСО имеет защиту от удаления. Удаление ХML-документа невозможно");
                    notDeletions++;
                    continue;
                }

                // A PSO or XML checked in by any user is counted as not deleted and skipped, also
                // before any check-in is taken.
                string fioChecker = GetCheckinerFio(psoId, psoXmlId);
                if (!string.IsNullOrEmpty(fioChecker))
                {
                    PsoLogger.Instance.Write("Пользователь '" + fioChecker + "' уже работает с ПСО или с XML-документом для ПСО. Удаление ХML-документа невозможно.");
                    notDeletions++;
                    continue;
                }

                // The same two check-ins as in DeleteOne are taken around each single deletion and
                // released at the end of the iteration.
                AddCheckin(OperationType.Удаление_xml_документа_для_ПСО, CheckInTargetType.PsoId, psoId, false);
                AddCheckin(OperationType.Удаление_xml_документа_для_ПСО, CheckInTargetType.PsxId, psoXmlId, false);

                // Same rule as in DeleteOne: a RequestId leads to logical deletion, no RequestId
                // to physical deletion.
                DeletionKind deletionKind = xmlRequestId == null ? DeletionKind.Физически : DeletionKind.Логически;
                switch (deletionKind)
                {
                    case DeletionKind.Логически:
                        bool resLg = DeleteLogically(psoId, psoXmlId);
                        if (resLg)
                        {
                            PsoLogger.Instance.Write("ХML-документ для ПСО удален логически.");
                            successfulDeletions++;
                        }
                        else
                        {
                            notDeletions++;
                        }
                        break;

                    case DeletionKind.Физически:
                        bool resPh = DeletePhysically(psoId, psoXmlId);
                        if (resPh)
                        {
                            PsoLogger.Instance.Write("ХML-документ для ПСО удален физически.");
                            successfulDeletions++;
                        }
                        else
                        {
                            notDeletions++;
                        }
                        break;
                }

                // Releasing at the end of every iteration means a long batch holds check-ins on
                // only one PSO and one XML at a time.
                DeleteCheckins(OperationType.Удаление_xml_документа_для_ПСО, CheckInTargetType.PsoId, psoId);
                DeleteCheckins(OperationType.Удаление_xml_документа_для_ПСО, CheckInTargetType.PsxId, psoXmlId);
            }

            // The two counts add up to the number of pairs handled; for example 5 selected pairs
            // with 1 protected, 1 busy and 3 deleted give 3 deleted and 2 not deleted.
            PsoLogger.Instance.Write("Групповое удаление XML-документов для ПСО завершено:");
            PsoLogger.Instance.Write(string.Format("было выделено ПСО: {0}", pairs.Count));
            PsoLogger.Instance.Write(string.Format("удалено XML-документов: {0}", successfulDeletions));
            PsoLogger.Instance.Write(string.Format("не удалено XML-документов: {0}", notDeletions));

            MessageBox.Show("Удаление XML-документов для ПСО завершено:\r\n" +
                            string.Format("для удаления выделено ПСО: {0}\r\n", pairs.Count) +
                            string.Format("удалено XML - документов: {0}\r\n", successfulDeletions) +
                            string.Format("не удалено XML - документов: {0}", notDeletions),
                            "Удаление XML - документа для ПСО",
                            MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        // ==========================================================================
        private static bool DeleteLogically(int psoId, int psoXmlId)
        {
            // Detaches the XML from its PSO and flags the XML, its files and every delo XML built
            // from it as deleted, all in one transaction; no row is removed, which is what lets
            // RestoreLogically copy the values back later.
            bool res = false;

            // The outer catch covers failures in opening the context or starting the transaction;
            // those are only logged, with no dialog, and the method returns false.
            try
            {
                using (var dbContext = new IPOContext())
                {
                    using (var transaction = dbContext.Database.BeginTransaction())
                    {
                        try
                        {
                            // First throws when either id is missing; the inner catch then rolls
                            // back, logs and shows the root message.
                            var psoListItem = dbContext.PSO_LIST_ITEMS.Include("ActualXml").First(x => x.Id == psoId);
                            var psoXmlItem = dbContext.PSO_XML_ITEMS.First(x => x.Id == psoXmlId);

                            // The PSO goes back to its created state: no actual XML, status
                            // _000_ПСОСоздана, no signature dates, RequestId or AIS_invIndex.
                            psoListItem.ActualXml = null;
                            psoListItem.SetStatus(PsoStatusKind._000_ПСОСоздана);
                            psoListItem.SostavilEdsDat = null;
                            psoListItem.UtverdilEdsDat = null;
                            psoListItem.RequestId = null;
                            psoListItem.AIS_invIndex = null;
                            psoXmlItem.IsDeleted = true;
                            // The PSO XML always gets an IpoFile in Create but a DocxFile only
                            // when a DOCX was made, so both are checked for null.
                            if (psoXmlItem.IpoFile != null)
                                psoXmlItem.IpoFile.IsDeleted = true;
                            if (psoXmlItem.DocxFile != null)
                                psoXmlItem.DocxFile.IsDeleted = true;


                            // Every delo XML produced for this PSO XML is found through its PsoXml
                            // link, and each one is flagged deleted below.
                            var dxdox = dbContext.DELO_XML_ITEMS.Where(x => x.PsoXml != null && x.PsoXml.Id == psoXmlId).ToList();

                            foreach (var dx in dxdox)
                            {
                                // Only a delo whose current DeloXml is this delo XML is reset; a
                                // delo that already points to another delo XML keeps its state,
                                // though this delo XML is still flagged deleted.
                                var doc = dbContext.DELO_LIST_ITEMS.Include("DeloXml").FirstOrDefault(x => x.DeloXml != null && x.DeloXml.Id == dx.Id);
                                if (doc != null)
                                {
                                    // The delo returns to the status it has before its delo XML is
                                    // built, and loses EPK, its AIS_akIndex and its current
                                    // DeloXml.
                                    doc.SetStatus(DeloItemStatusKind.СформXmlДляВнОписи, false);
                                    doc.EPK = false;
                                    // The guard keeps XmlDeloCount at zero or above; Create raises
                                    // it by one for every delo XML it builds for the delo.
                                    if (doc.XmlDeloCount > 0)
                                    {
                                        doc.XmlDeloCount -= 1;
                                    }
                                    doc.AIS_akIndex = null;
                                    doc.DeloXml = null;
                                    // Create protects the delo's inventory XML when it links it to
                                    // the delo XML; lifting the protection here lets that
                                    // inventory be changed again.
                                    if (doc.ActualInnInv != null)
                                    {
                                        doc.ActualInnInv.IsProtected = false;

                                    }
                                }
                                if (dx.AssociatedIpoFile != null)
                                    dx.AssociatedIpoFile.IsDeleted = true;
                                dx.IsDeleted = true;
                            }
                            // All changes go out in one SaveChanges and are committed together; if
                            // either step throws, the catch rolls everything back and res stays
                            // false.
                            dbContext.SaveChanges();
                            transaction.Commit();
                            res = true;
                        }
                        catch (Exception ex)
                        {
                            transaction.Rollback();
                            PsoLogger.Instance.Write(ex, "DeleteLogically");

                            MessageBox.Show("Документ не был удалён, причина:\r\n" + ex.GetRootMessage(),
                                            "Удаление XML-документа ПСО", MessageBoxButton.OK, MessageBoxImage.Stop);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PsoLogger.Instance.Write(ex, "DeleteLogically");
            }

            return res;
        }

        // ==========================================================================
        private static bool DeletePhysically(int psoId, int psoXmlId)
        {
            // Does what DeleteLogically does to the PSO, but removes rows: signatures, contents
            // and file rows of the DOCX and XML files, each delo XML with its file, and finally
            // the PSO XML row. There is no outer try here, so a failure in opening the context or
            // starting the transaction reaches the caller.
            bool res = false;

            using (var dbContext = new IPOContext())
            {
                using (var transaction = dbContext.Database.BeginTransaction())
                {
                    try
                    {
                        var psoListItem = dbContext.PSO_LIST_ITEMS.Include("ActualXml").First(x => x.Id == psoId);
                        var psoXmlItem = dbContext.PSO_XML_ITEMS.First(x => x.Id == psoXmlId);

                        psoListItem.ActualXml = null;
                        // The null-conditional skips the removal when ActualXmls is not loaded or
                        // is null.
                        psoListItem.ActualXmls?.Remove(psoXmlItem);
                        psoListItem.SetStatus(PsoStatusKind._000_ПСОСоздана);
                        // Create adds one to PSOCount for each XML it builds, so removing a row
                        // takes one off; for example two created XMLs give 2, and one physical
                        // deletion leaves 1. Logical deletion keeps the row, so it leaves the
                        // count unchanged.
                        psoListItem.PSOCount -= 1;
                        psoListItem.SostavilEdsDat = null;
                        psoListItem.UtverdilEdsDat = null;
                        psoListItem.RequestId = null;
                        psoListItem.AIS_invIndex = null;

                        // For each file the signatures and content are removed before the file row
                        // itself, and each step is skipped when that part is null.
                        if (psoXmlItem.DocxFile?.Edses != null) dbContext.IPO_FILES_EDSES.RemoveRange(psoXmlItem.DocxFile.Edses);
                        if (psoXmlItem.DocxFile?.FileContent != null) dbContext.IPO_FILES_CONTENTS.Remove(psoXmlItem.DocxFile?.FileContent);
                        if (psoXmlItem.DocxFile != null) dbContext.IPO_FILES.Remove(psoXmlItem.DocxFile);

                        if (psoXmlItem.IpoFile?.Edses != null) dbContext.IPO_FILES_EDSES.RemoveRange(psoXmlItem.IpoFile.Edses);
                        if (psoXmlItem.IpoFile?.FileContent != null) dbContext.IPO_FILES_CONTENTS.Remove(psoXmlItem.IpoFile?.FileContent);
                        if (psoXmlItem.IpoFile != null) dbContext.IPO_FILES.Remove(psoXmlItem.IpoFile);


                        // The delo XMLs are listed before any removal so that they can still be
                        // found through PsoXml and deleted in the loop.
                        var dxdox = dbContext.DELO_XML_ITEMS.Where(x => x.PsoXml != null && x.PsoXml.Id == psoXmlId).ToList();
                        foreach (var dx in dxdox)
                        {
                            // As in DeleteLogically, only a delo whose current DeloXml is this
                            // delo XML has its state reset.
                            var doc = dbContext.DELO_LIST_ITEMS.Include("DeloXml").FirstOrDefault(x => x.DeloXml != null && x.DeloXml.Id == dx.Id);
                            if (doc != null)
                            {
                                doc.SetStatus(DeloItemStatusKind.СформXmlДляВнОписи, false);
                                doc.EPK = false;
                                // XmlDeloCount is lowered by one to match the increment Create
                                // made when it built this delo XML.
                                doc.XmlDeloCount -= 1;
                                doc.AIS_akIndex = null;
                                doc.DeloXml = null;
                                if (doc.ActualInnInv != null)
                                {
                                    // The inventory's link to a delo XML is reset to 0 and its
                                    // protection lifted, because the delo XML it pointed to is
                                    // removed below.
                                    doc.ActualInnInv.IdXmlDelo = 0;
                                    doc.ActualInnInv.IsProtected = false;

                                }
                            }
                            // The delo XML's associated file goes in the same order as above:
                            // signatures, then content, then the file row.
                            if (dx.AssociatedIpoFile?.Edses != null) dbContext.IPO_FILES_EDSES.RemoveRange(dx.AssociatedIpoFile.Edses);
                            if (dx.AssociatedIpoFile?.FileContent != null) dbContext.IPO_FILES_CONTENTS.Remove(dx.AssociatedIpoFile?.FileContent);
                            if (dx.AssociatedIpoFile != null) dbContext.IPO_FILES.Remove(dx.AssociatedIpoFile);
                        }
                        // The delo XMLs are removed as a group, then the PSO XML, and everything
                        // is written by the single SaveChanges before the commit.
                        dbContext.DELO_XML_ITEMS.RemoveRange(dxdox);
                        dbContext.PSO_XML_ITEMS.Remove(psoXmlItem);
                        dbContext.SaveChanges();
                        transaction.Commit();
                        res = true;
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        PsoLogger.Instance.Write(ex, "DeletePhysically");

                        MessageBox.Show("Документ не был удалён, причина:\r\n" + ex.GetRootMessage(),
                                        "Удаление XML-документа ПСО", MessageBoxButton.OK, MessageBoxImage.Stop);
                    }
                }
            }
            return res;
        }

        // ==========================================================================
        private static string GetCheckinerFio(int psoId, int psoXmlId)
        {
            // Finds check-ins of any user on either target and returns the FIO of the user in the
            // first one returned; with no check-ins, no matching user row, or an exception (which
            // is logged) it returns null. Callers treat null and empty alike as free.
            string fio = null;
            int[] checkinUserIds;

            try
            {
                using (var dbContext = new IPOContext())
                {
                    // Both enum sides are cast to int so that the comparison can be translated
                    // into the database query.
                    checkinUserIds = dbContext.CheckIns.Where(c => ((int)c.TargetType == (int)CheckInTargetType.PsoId && c.TargetTypeID == psoId) ||
                                                               ((int)c.TargetType == (int)CheckInTargetType.PsxId && c.TargetTypeID == psoXmlId))
                                           .Select(c => c.UserId).ToArray();

                    // The query has no ordering, so when several users hold check-ins, which one
                    // is named is not fixed.
                    if (checkinUserIds.Length > 0)
                    {
                        var uid = checkinUserIds[0];
                        fio = dbContext.IPO_USERS.Where(u => u.Id == uid)
                                                .Select(u => u.FIO).FirstOrDefault();
                    }
                }
            }
            catch (Exception ex)
            {
                PsoLogger.Instance.Write(ex, "GetCheckinerFio");
                return fio;
            }

            return fio;
        }

        /// <summary>
        /// Same lookup as GetCheckinerFio but for a delo and its inventory XML; RestoreLogically
        /// uses it for each delo in the PSO XML.
        /// </summary>
        private static string GetCheckinerFio2(int deloListId, int innInvXml)
        {
            string fio = null;
            int[] checkinUserIds;

            try
            {
                using (var dbContext = new IPOContext())
                {
                    checkinUserIds = dbContext.CheckIns.Where(c => ((int)c.TargetType == (int)CheckInTargetType.ISNDelo && c.TargetTypeID == deloListId) ||
                                                               ((int)c.TargetType == (int)CheckInTargetType.IDXmlInInv && c.TargetTypeID == innInvXml))
                                           .Select(c => c.UserId).ToArray();

                    if (checkinUserIds.Length > 0)
                    {
                        var uid = checkinUserIds[0];
                        fio = dbContext.IPO_USERS.Where(u => u.Id == uid)
                                                .Select(u => u.FIO).FirstOrDefault();
                    }
                }
            }
            catch (Exception ex)
            {
                PsoLogger.Instance.Write(ex, "GetCheckinerFio2");
                return fio;
            }

            return fio;
        }

        // ==========================================================================
        static void AddCheckin(OperationType oper, CheckInTargetType targ, int id, bool addToCache)
        {
            // The row is saved at once in its own context, apart from any caller transaction, so
            // it is visible to other users straight away and survives a rollback of that
            // transaction.
            using (var dbContext = new IPOContext())
            {
                var ci = new CheckIn();
                ci.FillBy(oper, targ, id);
                dbContext.CheckIns.Add(ci);
                dbContext.SaveChanges();
            }

            // Cached entries hold only operation, target type and id; DeleteCheckinsFromCache uses
            // these to find the rows again. The list is created here if it does not exist yet.
            if (addToCache)
            {
                if (_checkinCache == null)
                    _checkinCache = new List<CheckinInfo>();

                _checkinCache.Add(new CheckinInfo(oper, targ, id));
            }
        }

        // ==========================================================================
        static bool DeleteCheckins(OperationType operation, CheckInTargetType targetType, int targetId)
        {
            // Removes at most one check-in matching operation, target type, id and the current
            // user; it returns true when no exception occurs, even if nothing matched, and false
            // after logging an error. Callers ignore the result.
            bool res = false;
            CheckIn ci;
            try
            {
                using (var dbContext = new IPOContext())
                {
                    // FirstOrDefault removes a single row, so if the same check-in was added
                    // twice, one copy is left.
                    ci = dbContext.CheckIns.FirstOrDefault(x => (int)x.OperationType == (int)operation &&
                                                                (int)x.TargetType == (int)targetType &&
                                                                x.TargetTypeID == targetId &&
                                                                x.UserId == AppVariables.CurrentUserId);

                    if (ci != null)
                    {
                        dbContext.CheckIns.Remove(ci);
                        dbContext.SaveChanges();
                    }
                }
                res = true;
            }
            catch (Exception ex)
            {
                PsoLogger.Instance.Write(ex, "DeleteCheckins");
            }
            return res;
        }

        // ==========================================================================
        static void DeleteCheckinsFromCache()
        {
            // Nothing to do when no restore has run yet.
            if (_checkinCache == null)
                return;

            using (var dbContext = new IPOContext())
            {
                // Each entry is looked up and removed with its own SaveChanges, and a failure on
                // one entry is swallowed so the rest are still tried; the list itself is kept.
                foreach (var cc in _checkinCache)
                {
                    try
                    {
                        var ci = dbContext.CheckIns.FirstOrDefault(x => (int)x.OperationType == (int)cc.Operation &&
                                                                        (int)x.TargetType == (int)cc.TargetType &&
                                                                        x.TargetTypeID == cc.TargetId &&
                                                                        x.UserId == AppVariables.CurrentUserId);
                        if (ci != null)
                        {
                            dbContext.CheckIns.Remove(ci);
                            dbContext.SaveChanges();
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        // ==========================================================================
        public static bool RestoreLogically(int psoId, int psxId)
        {
            // A fresh cache ensures that only the delo and inventory check-ins taken during this
            // run are released at its end.
            _checkinCache = new List<CheckinInfo>();

            bool res = false;

            List<string> protocolContent = new List<string>();

            // These values are read from a snapshot taken before confirmation; the three refusal
            // tests below rely on this snapshot.
            string psoNumberIndex = string.Empty;
            bool psoIsDel = false;
            bool psoHasXml = false;
            string psoStoreAttrName = string.Empty;
            int psoYear = 0;
            string psoXmlCreateDate = string.Empty;
            bool psoXmlIsDel = false;

            // If either id has no row, FirstOrDefault gives null and the member reads throw out of
            // RestoreLogically, because no try surrounds this part.
            using (var dbContext = new IPOContext())
            {
                var psoListItem = dbContext.PSO_LIST_ITEMS.Where(psoList => psoList.Id == psoId)
                                                          .Select(psoList => new
                                                          {
                                                              psoList.NumberIndex,
                                                              psoList.IsDeleted,
                                                              gotAx = psoList.ActualXml != null,
                                                              psoStoreAttrNameId = psoList.StoreAttribute,
                                                              psoList.Year
                                                          }).FirstOrDefault();

                psoNumberIndex = psoListItem.NumberIndex;
                psoIsDel = psoListItem.IsDeleted;
                psoHasXml = psoListItem.gotAx;
                psoStoreAttrName = psoListItem.psoStoreAttrNameId.GetDescription();
                psoYear = psoListItem.Year;

                var psoXmlItem = dbContext.PSO_XML_ITEMS.Where(psxList => psxList.Id == psxId)
                                                        .Select(psxList => new
                                                        {
                                                            psxList.NumberIndex,
                                                            psxList.CREATE_DATE,
                                                            psxList.Year,
                                                            psxList.IsDeleted
                                                        }).FirstOrDefault();

                psoXmlCreateDate = psoXmlItem.CREATE_DATE.ToString();
                psoXmlIsDel = psoXmlItem.IsDeleted;
            }

            // The warning matches what happens below: PSO and delo attributes are overwritten with
            // the values kept in the XML rows.
            if (MessageBox.Show("Вы действительно хотите восстановить XML-документ от '" + psoXmlCreateDate +
                            "' для ПСО с индексом '" + psoNumberIndex + "' и признаком хранения '" + psoStoreAttrName + "'?" +
                            "\r\n\r\nВнимание: Реквизиты ПСО и дел будут восстановлены на момент формирования XML-документа для ПСО.",
                    "Восстановление XML-документа для ПСО",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                return false;

            // protocolContent gathers the report lines passed by ref to PushInfo; it is written to
            // a text file only when the user asks for the report.
            PsoLogger.Instance.PushInfo("-------------------------------------------------------------------------------", ref protocolContent);
            PsoLogger.Instance.PushInfo(string.Format("Восстановление XML-документа от '{0}' для ПСО с индексом '{1}' с признаком хранения '{2}' за '{3}' год. ",
                                             psoXmlCreateDate, psoNumberIndex, psoStoreAttrName, psoYear), ref protocolContent);

            // The busy test comes before any check-in is taken, so this refusal needs no cleanup.
            string fioChecker = GetCheckinerFio(psoId, psxId);
            if (!string.IsNullOrEmpty(fioChecker))
            {
                PsoLogger.Instance.PushInfo("Пользователь '" + fioChecker + "' уже работает с ПСО или с XML-документом для ПСО. Восстановление ХML-документа невозможно.", ref protocolContent);
                PsoLogger.Instance.PushInfo("-------------------------------------------------------------------------------", ref protocolContent);
                MessageBox.Show("Пользователь '" + fioChecker + "' уже работает с XML-документом от '" + psoXmlCreateDate +
                                "' или с ПСО с индексом '" + psoNumberIndex + "' и признаком хранения '" + psoStoreAttrName +
                                "'. Восстановление XML-документа невозможно. Повторите выполнение операции позже.",
                                "Восстановление XML-документа для ПСО",
                                MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }

            // From here on, every exit releases these two check-ins, either explicitly in a
            // refusal branch or in the finally block below.
            AddCheckin(OperationType.Восстановление_xml_документа_для_ПСО, CheckInTargetType.PsoId, psoId, false);
            AddCheckin(OperationType.Восстановление_xml_документа_для_ПСО, CheckInTargetType.PsxId, psxId, false);

            // Three refusals in order: the PSO itself is flagged deleted; the XML is no longer
            // flagged deleted, so someone restored it already; the PSO already has a current XML.
            // A PSO cleared by DeleteLogically with its XML still flagged deleted passes all
            // three.
            if (psoIsDel)
            {
                PsoLogger.Instance.PushInfo("ПСО имеет признак логического удаления. Восстановление ХML-документа для логически удаленной ПСО невозможно.", ref protocolContent);
                PsoLogger.Instance.PushInfo("-------------------------------------------------------------------------------", ref protocolContent);
                MessageBox.Show("ПСО с индексом '" + psoNumberIndex + "' и признаком хранения '" + psoStoreAttrName +
                                "' имеет признак логического удаления. Восстановление XML-документа для логически удаленной ПСО невозможно.",
                                "Восстановление XML-документа для ПСО",
                                MessageBoxButton.OK, MessageBoxImage.Exclamation);

                DeleteCheckins(OperationType.Восстановление_xml_документа_для_ПСО, CheckInTargetType.PsoId, psoId);
                DeleteCheckins(OperationType.Восстановление_xml_документа_для_ПСО, CheckInTargetType.PsxId, psxId);

                return false;
            }

            if (!psoXmlIsDel)
            {
                PsoLogger.Instance.PushInfo("ХML-документ для ПСО уже восстановлен другим пользователем. Восстановление ХML-документа для ПСО невозможно.", ref protocolContent);
                PsoLogger.Instance.PushInfo("-------------------------------------------------------------------------------", ref protocolContent);
                MessageBox.Show("XML-документ от '" + psoXmlCreateDate + "' для ПСО с индексом '" + psoNumberIndex +
                                "' и признаком хранения '" + psoStoreAttrName + "' уже восстановлен другим пользователем. Восстановление XML-документа невозможно.",
                                "Восстановление XML-документа для ПСО",
                                MessageBoxButton.OK, MessageBoxImage.Exclamation);

                DeleteCheckins(OperationType.Восстановление_xml_документа_для_ПСО, CheckInTargetType.PsoId, psoId);
                DeleteCheckins(OperationType.Восстановление_xml_документа_для_ПСО, CheckInTargetType.PsxId, psxId);

                return false;
            }

            if (psoHasXml)
            {
                PsoLogger.Instance.PushInfo("В ПСО уже есть актуальный ХML-документ. Восстановление выбранного ХML-документа для ПСО невозможно.", ref protocolContent);
                PsoLogger.Instance.PushInfo("-------------------------------------------------------------------------------", ref protocolContent);
                MessageBox.Show("В ПСО с индексом '" + psoNumberIndex + "' и признаком хранения '" + psoStoreAttrName +
                                "' уже есть актуальный XML-документ. Выполнение операции возможно только после его удаления.",
                                "Восстановление XML-документа для ПСО",
                                MessageBoxButton.OK, MessageBoxImage.Exclamation);

                DeleteCheckins(OperationType.Восстановление_xml_документа_для_ПСО, CheckInTargetType.PsoId, psoId);
                DeleteCheckins(OperationType.Восстановление_xml_документа_для_ПСО, CheckInTargetType.PsxId, psxId);
                return false;
            }

            bool allDelosOK = true;

            PsoLogger.Instance.Write("-------------------------------------------------------------------------------");
            PsoLogger.Instance.PushInfo("Проверка возможности восстановления компонентов дел, включенных в xml-документ для ПСО:", ref protocolContent);

            // The transaction covers both the per-delo checks and the restore, and the finally
            // block releases the PSO-level and cached check-ins however the block ends.
            var delosToBeAdd = new Dictionary<int, int>();

            using (var dbContext = new IPOContext())
            {
                using (var transaction = dbContext.Database.BeginTransaction())
                {
                    try
                    {
                        // XmlInInv is loaded with each delo XML because the checks below read its
                        // id, date and signature file.
                        var dxdox = dbContext.DELO_XML_ITEMS.Include("XmlInInv")
                                                            .Where(x => x.PsoXml != null && x.PsoXml.Id == psxId).ToList();

                        foreach (DELO_XML_ITEM dx in dxdox)
                        {
                            // Each delo XML starts as restorable and without inventory restore;
                            // the checks below only switch DeloRestore off or InInvRestore on, and
                            // the restore loop reads InInvRestore back.
                            dx.InInvRestore = false;
                            dx.DeloRestore = true;

                            // The delo is the one whose DeloXmls contain this delo XML; if none
                            // does, doc.Id throws and the catch below logs the error, rolls back
                            // and returns false without a dialog.
                            var doc = dbContext.DELO_LIST_ITEMS.FirstOrDefault(x => x.DeloXmls.Any(d => d.Id == dx.Id));
                            int deloId = doc.Id;

                            int xmlInInvId = dx.XmlInInv.Id;

                            PsoLogger.Instance.PushInfo("Дело '" + doc.NumberIndex + "' ГН '" + doc.OpenTs.Year +
                                               "' ГЗ '" + doc.ClosedTs.Year + "', " +
                                               "xml-документ для дела от '" + dx.CREATE_DATE + "', внутренняя опись дела от '" + dx.XmlInInv?.CREATE_DATE + "'", ref protocolContent);

                            // A delo or inventory held by another user makes the delo not
                            // restorable; otherwise both are checked in with addToCache true so
                            // that DeleteCheckinsFromCache releases them. All checks still run for
                            // every delo, so the report lists every problem.
                            string fioChecker2 = GetCheckinerFio2(deloId, xmlInInvId);
                            if (!string.IsNullOrEmpty(fioChecker2))
                            {
                                PsoLogger.Instance.PushInfo("Пользователь '" + fioChecker2 + "' уже работает с делом или с внутренней описью дела.", ref protocolContent);
                                allDelosOK = false;
                                dx.DeloRestore = false;
                            }
                            else
                            {
                                AddCheckin(OperationType.Восстановление_xml_документа_для_дела, CheckInTargetType.ISNDelo, deloId, true);
                                AddCheckin(OperationType.Восстановление_внутренней_описи, CheckInTargetType.IDXmlInInv, xmlInInvId, true);
                            }

                            // A delo now in another PSO cannot be given back to this one.
                            if (doc.Pso != null && doc.Pso.Id != psoId)
                            {
                                PsoLogger.Instance.PushInfo("Дело уже включено в другую ПСО с индексом '" + doc.Pso.NumberIndex + "' " +
                                                   "с признаком хранения '" + doc.Pso.StoreAttribute.GetDescription() +
                                                   "' за '" + doc.Pso.Year + "' год.", ref protocolContent);
                                allDelosOK = false;
                                dx.DeloRestore = false;
                            }

                            // Inventory decision: another current inventory blocks; none or this
                            // one but unsigned blocks; none and signed sets InInvRestore; this one
                            // and signed passes with nothing extra. For example, IDXmlInInv 12,
                            // XmlInInv id 12 and 2 signatures pass with InInvRestore false.
                            if (doc.IDXmlInInv != null && doc.IDXmlInInv != xmlInInvId)
                            {
                                PsoLogger.Instance.PushInfo("В деле уже сформирована новая актуальная внутренняя опись " +
                                                    "от '" + doc.ActualInnInv.CREATE_DATE + "'.", ref protocolContent);
                                allDelosOK = false;
                                dx.DeloRestore = false;
                            }
                            else if ((doc.IDXmlInInv == null || doc.IDXmlInInv == dx.XmlInInv.Id) &&
                                     dx.XmlInInv.GeneratedIpoFile.EdsCount == 0)
                            {
                                PsoLogger.Instance.PushInfo("Во внутренней описи дела отсутствует ЭЦП.", ref protocolContent);
                                allDelosOK = false;
                                dx.DeloRestore = false;
                            }
                            else if (doc.IDXmlInInv == null)
                            {
                                dx.InInvRestore = true;
                            }

                            if (!dx.DeloRestore)
                                PsoLogger.Instance.PushInfo("Восстановление компонентов дела невозможно.", ref protocolContent);
                            else
                                PsoLogger.Instance.PushInfo("Восстановление компонентов дела возможно.", ref protocolContent);

                            PsoLogger.Instance.PushInfo("-------------------------------------------------------------------------------", ref protocolContent);
                        }

                        // One failing delo aborts the whole restore; nothing has been saved in
                        // this transaction yet, since the checks only set flags on tracked
                        // entities and the check-ins were saved in other contexts.
                        if (!allDelosOK)
                        {
                            PsoLogger.Instance.PushInfo("Восстановление XML-документа от '" + psoXmlCreateDate + "' для ПСО с индексом '" + psoNumberIndex +
                                               "' с признаком хранения '" + psoStoreAttrName + "' за '" + psoYear + "' год невозможно.", ref protocolContent);

                            var vm = new PsoXmlRestoreDialog("Восстановление XML-документа от '" + psoXmlCreateDate + "' для ПСО с индексом '" + psoNumberIndex +
                                               "' и признаком хранения '" + psoStoreAttrName + "' невозможно. Смотрите подробности в отчете.");
                            bool? dlgRes = vm.ShowDialog();
                            if (dlgRes == true)
                            {
                                // The report gets a unique name in the temp folder, is written one
                                // line per entry and is handed to Process.Start so it can be
                                // opened.
                                string repName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".txt");
                                File.WriteAllLines(repName, protocolContent);
                                System.Diagnostics.Process.Start(repName);
                            }

                            DeleteCheckins(OperationType.Восстановление_xml_документа_для_ПСО, CheckInTargetType.PsoId, psoId);
                            DeleteCheckins(OperationType.Восстановление_xml_документа_для_ПСО, CheckInTargetType.PsxId, psxId);
                            DeleteCheckinsFromCache();

                            // This return also runs the finally block, whose repeated deletions
                            // find no matching rows and so change nothing.
                            return false;
                        }

                        // обновить статус версии Xml для ПСО
                        var psoListItem = dbContext.PSO_LIST_ITEMS.First(x => x.Id == psoId);
                        var psoXmlItem = dbContext.PSO_XML_ITEMS.First(x => x.Id == psxId);

                        // By this point every delo XML has passed its checks, so the PSO XML, its
                        // files and the PSO are brought back and the PSO's fields are overwritten
                        // with the values kept in the XML row.
                        psoXmlItem.IsDeleted = false;
                        if (psoXmlItem.IpoFile != null)
                            psoXmlItem.IpoFile.IsDeleted = false;
                        if (psoXmlItem.DocxFile != null)
                            psoXmlItem.DocxFile.IsDeleted = false;
                        psoListItem.IsDeleted = false;
                        psoListItem.ActualXml = psoXmlItem;
                        psoListItem.RequestId = psoXmlItem.RequestId;
                        psoListItem.AIS_invIndex = psoXmlItem.AIS_invIndex;
                        psoListItem.NumberIndex = psoXmlItem.NumberIndex;
                        psoListItem.Title = psoXmlItem.Title;
                        psoListItem.InDescription = psoXmlItem.InDescription;
                        psoListItem.BeginDeloNumber = psoXmlItem.BeginDeloNumber;
                        psoListItem.EndDeloNumber = psoXmlItem.EndDeloNumber;
                        psoListItem.Status = psoXmlItem.Status;
                        psoListItem.StatusDate = psoXmlItem.StatusDate;
                        psoListItem.SostavilFIO = psoXmlItem.SostavilFIO;
                        psoListItem.SostavilPos = psoXmlItem.SostavilPos;
                        psoListItem.SostavilEdsDat = psoXmlItem.SostavilEdsDat;
                        psoListItem.UtverdilFIO = psoXmlItem.UtverdilFIO;
                        psoListItem.UtverdilPos = psoXmlItem.UtverdilPos;
                        psoListItem.UtverdilEdsDat = psoXmlItem.UtverdilEdsDat;
                        psoListItem.EPK = psoXmlItem.EPK;
                        psoListItem.EK_Department = psoXmlItem.EK_Department;
                        psoListItem.EK_Date = psoXmlItem.EK_Date;
                        psoListItem.EK_Number = psoXmlItem.EK_Number;
                        psoListItem.Send_DeloCount = psoXmlItem.Send_DeloCount;
                        psoListItem.Send_Post = psoXmlItem.Send_Post;
                        psoListItem.Send_FIO = psoXmlItem.Send_FIO;
                        psoListItem.Send_Date = psoXmlItem.Send_Date;
                        psoListItem.Accept_DeloCount = psoXmlItem.Accept_DeloCount;
                        psoListItem.Accept_Post = psoXmlItem.Accept_Post;
                        psoListItem.Accept_FIO = psoXmlItem.Accept_FIO;
                        psoListItem.Accept_Date = psoXmlItem.Accept_Date;
                        // Saved inside the transaction, so other contexts see nothing until the
                        // commit.
                        dbContext.SaveChanges();

                        // удобрать дела, включенные в ПСО
                        foreach (var xDelo in dxdox)
                        {
                            // Lookup matches any delo listing this delo XML in DeloXmls, the same
                            // rule the checks used; a null result throws and rolls everything
                            // back.
                            var delListItem = dbContext.DELO_LIST_ITEMS.FirstOrDefault(x => x.DeloXmls.Any(d => d.Id == xDelo.Id));

                            // Only a delo that had no current inventory gets the inventory XML and
                            // its counts back, and its state is set to Закрыто through
                            // NomenclChanger. Task.Run keeps the async call off the calling
                            // thread's synchronization context, and GetResult waits for it and
                            // rethrows any error, which then rolls back the transaction.
                            if (xDelo.InInvRestore)
                            {
                                xDelo.XmlInInv.IsDeleted = false;
                                delListItem.IDXmlInInv = xDelo.XmlInInv.Id;
                                delListItem.BeginAkDocsTs = xDelo.XmlInInv.BeginAkDocsTs;
                                delListItem.EndAkDocsTs = xDelo.XmlInInv.EndAkDocsTs;
                                delListItem.AmountED = xDelo.XmlInInv.CountDoc;
                                delListItem.VolumeED = xDelo.XmlInInv.CountVolumeDoc;
                                delListItem.AmountFile = xDelo.XmlInInv.CountFile;
                                delListItem.CreatorFio = xDelo.XmlInInv.CreatorFio;
                                delListItem.CreatorPos = xDelo.XmlInInv.CreatorPos;
                                delListItem.SignDate = xDelo.XmlInInv.SignDate;
                                Task.Run(() => NomenclChanger.ChangeDeloStateAsync(xDelo.SedIsn, DeloState.Закрыто)).GetAwaiter().GetResult();
                            }
                            // Every restored inventory XML is protected again, as Create does when
                            // it links an inventory to a delo XML.
                            xDelo.XmlInInv.IsProtected = true;
                            if (xDelo.AssociatedIpoFile != null)
                                xDelo.AssociatedIpoFile.IsDeleted = false;
                            xDelo.IsDeleted = false;
                            // The delo is attached back to this PSO with the delo XML as current,
                            // and its attributes are overwritten with the values stored in the
                            // delo XML.
                            delListItem.Pso = psoListItem;
                            delListItem.DeloXml = xDelo;
                            delListItem.Status = xDelo.Status;
                            delListItem.StatusDate = xDelo.StatusDate;
                            delListItem.AIS_akIndex = xDelo.AIS_akIndex;
                            delListItem.IndexInInventory = xDelo.IndexInInventory;
                            delListItem.NumberIndex = xDelo.NumberIndex;
                            delListItem.Title = xDelo.Title;
                            delListItem.StoreAttribute = xDelo.StoreAttribute;
                            delListItem.StorageTime = xDelo.StorageTime;
                            delListItem.EPK = xDelo.EPK;
                            delListItem.StorageComment = xDelo.StorageComment;
                            delListItem.StorageArticle = xDelo.StorageArticle;
                            delListItem.OpenTs = xDelo.OpenTs;
                            delListItem.ClosedTs = xDelo.ClosedTs;
                            delListItem.SubdivisionCode = xDelo.SubdivisionCode;
                            delListItem.RkkCount = xDelo.RkkCount;
                            delListItem.Description = xDelo.Description;
                        }
                        dbContext.SaveChanges();

                        // обнулить всем делам, сделавшим ранее EPK
                        var depepp = dbContext.DELO_LIST_ITEMS.Include("Pso").Where(x => x.Pso != null && x.Pso.Id == psoId && x.DeloXml == null).ToList();
                        // Delos still attached to this PSO but left with no DeloXml were not part
                        // of the restored XML; they are detached and lose their numbering and EPK.
                        // For example, with delos A and B in the XML and C added later, C leaves
                        // the PSO.
                        foreach (var d in depepp)
                        {
                            d.AIS_akIndex = null;
                            d.IndexInInventory = null;
                            d.EPK = false;
                            d.Pso = null;
                        }
                        dbContext.SaveChanges();

                        PsoLogger.Instance.PushInfo("Восстановление XML-документа от '" + psoXmlCreateDate + "' для ПСО с индексом '" + psoNumberIndex + "' за '" + psoYear + "' год " +
                                           "с признаком хранения '" + psoStoreAttrName + "' завершено успешно", ref protocolContent);

                        PsoLogger.Instance.Write("-------------------------------------------------------------------------------");

                        // The success dialog and optional report come before the commit, while the
                        // transaction is still open; the commit follows once the dialog closes.
                        var vm2 = new PsoXmlRestoreDialog("Восстановление XML-документа от '" + psoXmlCreateDate + "' для ПСО с индексом '" + psoNumberIndex +
                                           "' и признаком хранения '" + psoStoreAttrName + "' завершено успешно.");

                        bool? dlgRes2 = vm2.ShowDialog();
                        if (dlgRes2 == true)
                        {
                            string repName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".txt");
                            File.WriteAllLines(repName, protocolContent);
                            System.Diagnostics.Process.Start(repName);
                        }

                        transaction.Commit();
                        res = true;
                    }
                    catch (Exception ex)
                    {
                        // Any failure after the checks is logged and rolled back without a dialog,
                        // and res stays false.
                        PsoLogger.Instance.Write(ex, "RestoreLogically");
                        transaction.Rollback();
                    }
                    finally
                    {
                        DeleteCheckins(OperationType.Восстановление_xml_документа_для_ПСО, CheckInTargetType.PsoId, psoId);
                        DeleteCheckins(OperationType.Восстановление_xml_документа_для_ПСО, CheckInTargetType.PsxId, psxId);

                        DeleteCheckinsFromCache();
                    }
                }
            }
            return res;
        }

        // ==========================================================================
        public static bool Create(int psoId, string numberIndex, string storeAttribute,
                                  int noNumAction, string sostFio, string sostPos, bool doSign,
                                  string certSerial, string certFIO, string utvFio,
                                  string utvPos, bool passNoteToAis, bool needCreateDocx)
        {
            // Checks that every delo has a current inventory with a signed generated file, then in
            // one transaction numbers the delos if needed, builds, validates and stores one XML
            // per delo and an inventory XML for the PSO, optionally signs it and makes a DOCX, and
            // commits. Most failures show a dialog and return false.
            bool res = true;

            try
            {
                // The first pass uses its own read-only context and stops at the first delo that
                // fails, with a message naming it.
                using (var dbContext = new IPOContext())
                {
                    var psoListItem = dbContext.PSO_LIST_ITEMS.First(x => x.Id == psoId);

                    // необходимо, чтобы у всех дел были актуальные внутренние описи
                    foreach (var deli in psoListItem.Delos)
                    {
                        if (deli.ActualInnInv == null)
                        {
                            DialogFactory.ShowInfo("У дела " + deli.NumberIndex + " отсутствует актуальная внутрення опись.", "Информация");
                            return false;
                        }

                        if (deli.ActualInnInv.GeneratedIpoFile == null)
                        {
                            DialogFactory.ShowInfo("У актуальной внутренней описи для дела '" + deli.NumberIndex + "' отсутствует сгенерированный файл.", "Информация");
                            return false;
                        }

                        if (deli.ActualInnInv.GeneratedIpoFile.EdsCount == 0)
                        {
                            DialogFactory.ShowInfo("У актуальной внутренней описи для дела '" + deli.NumberIndex + "' отсутствует ЭЦП.", "Информация");
                            return false;
                        }
                    }
                }

                using (var dbContext = new IPOContext())
                {
                    using (var transaction = dbContext.Database.BeginTransaction())
                    {
                        try
                        {
                            var psoListItem = dbContext.PSO_LIST_ITEMS.First(x => x.Id == psoId);
                            // CheckPsoPhysicallyDeleted gets the numberIndex and storeAttribute
                            // entered for the PSO; any exception it throws here is caught by the
                            // catch of this inner try, which rolls back and shows the error.
                            PsoBaseLogic.CheckPsoPhysicallyDeleted(psoListItem, numberIndex, storeAttribute);

                            // A PSO with no delos stops here before anything is saved.
                            if (!psoListItem.Delos.Any())
                            {
                                DialogFactory.ShowInfo("Необходимо добавить дела.", "Информация");
                                return false;
                            }

                            // Numbering is needed when the PSO has no first number or any delo
                            // lacks IndexInInventory; 0 refuses, 1 numbers automatically. For any
                            // other value, a delo with no number makes IndexInInventory.Value
                            // throw below, and the catch rolls back.
                            if (psoListItem.BeginDeloNumber == 0 || psoListItem.Delos.Any(x => x.IndexInInventory == null))
                            {
                                if (noNumAction == 0)
                                {
                                    DialogFactory.ShowInfo("Необходимо присвоить делам порядковые номера.", "Информация");
                                    return false;
                                }
                                else if (noNumAction == 1)
                                {
                                    // Numbers continue from BeginDeloNumber, sorted by index and
                                    // then by opening year. With BeginDeloNumber 5 and three
                                    // cases, they get 5, 6 and 7, and EndDeloNumber becomes 7. A PSO
                                    // without a first number starts at 1.
                                    if (psoListItem.BeginDeloNumber == 0) psoListItem.BeginDeloNumber = 1;
                                    // num starts one below the first number so that the first
                                    // increment gives BeginDeloNumber itself.
                                    int num = psoListItem.BeginDeloNumber - 1;

                                    foreach (var deli in psoListItem.Delos.OrderBy(x => x.NumberIndex).ThenBy(x => x.OpenTs.Year))
                                    {
                                        num++;
                                        deli.IndexInInventory = num;
                                    }
                                    psoListItem.EndDeloNumber = num;
                                    // The numbering is saved in the transaction, so it is undone
                                    // if a later step fails.
                                    dbContext.SaveChanges();
                                }
                            }

                            // instDocs gathers one Base64 text and hash per delo for the
                            // inventory; the temp directory has a unique upper-case GUID name, so
                            // runs do not share files.
                            var instDocs = new List<ArchiveKeepingItem>();
                            var rndDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString().ToUpper());
                            Directory.CreateDirectory(rndDirectory);

                            // The PSO XML row is added before the loop so each delo XML can be
                            // linked to it; it is filled in after the loop, once the delo count is
                            // known.
                            var psoXmlItem = new PSO_XML_ITEM();
                            dbContext.PSO_XML_ITEMS.Add(psoXmlItem);

                            // numberXmlInPso counts the delos in loop order; with three delos they
                            // are numbered 1, 2 and 3, and the final 3 is the count given to the
                            // inventory and to FillBy.
                            int numberXmlInPso = 0;
                            var ack = new ArchiveKeeping_XmlDoc();

                            string xmlDelFileName = string.Empty;
                            // Going in IndexInInventory order makes numberXmlInPso follow the
                            // inventory numbering.
                            foreach (var deli in psoListItem.Delos.OrderBy(x => x.IndexInInventory))  // формируем XML для каждого дела
                            {
                                string passNote = null;
                                if (passNoteToAis)
                                    passNote = deli.Note;

                                numberXmlInPso++;

                                // The language codes come from the delo's current XML, with
                                // duplicates removed and sorted.
                                var langs = GetAllLanguages(deli);

                                // Missing start or end document dates are replaced with the
                                // current time so the document always has both.
                                var deloXDoc = ack.Create(deli.IndexInInventory.Value, deli.NumberIndex, deli.Title, deli.BeginAkDocsTs ?? DateTime.Now, deli.EndAkDocsTs ?? DateTime.Now,
                                                          deli.AmountED, deli.VolumeED, langs, deli.StoreAttribute, deli.StorageTime,
                                                          deli.ISN.ToString(), DatabaseLogic.FundNumberFromAis, deli.EPK,
                                                          deli.StorageComment, deli.StorageArticle, deli.OpenTs, deli.ClosedTs,
                                                          deli.AmountFile, deli.SubdivisionCode, deli.RkkCount, deli.Description, passNote);

                                var deloXmlItem = new DELO_XML_ITEM();
                                deloXmlItem.FillBy(deli, Convert.ToInt32(DatabaseLogic.FundNumberFromAis), numberXmlInPso, psoXmlItem);
                                deloXmlItem.Note = passNote;
                                deloXmlItem.SetStatus(DeloItemStatusKind.СформXmlДляДела);

                                dbContext.DELO_XML_ITEMS.Add(deloXmlItem);
                                // Naming by delo id, for example delo-42.xml, keeps the files
                                // distinct within the temp directory.
                                xmlDelFileName = string.Format("delo-{0}.xml", deli.Id);

                                string xmlDelFullFileName = Path.Combine(rndDirectory, xmlDelFileName);

                                //делаем Base64
                                string deloString64 = XmlToStrConverter.XDocToBase64(xmlDelFullFileName, deloXDoc);
                                // Validation reads the file just written by the Base64 conversion;
                                // a schema error throws and the whole creation is rolled back.
                                ValidatePsoDeloXDoc(xmlDelFullFileName);

                                // хэш-сумма должна быть дана для исходного невалидированного файла
                                string delHashControlSum = BeltCalculator.CalcBeltOfFile(xmlDelFullFileName);

                                // Each entry pairs the delo's Base64 text with the hash of the
                                // same file, to be embedded in the inventory.
                                var instDoc = new ArchiveKeepingItem(deloString64, delHashControlSum);
                                instDocs.Add(instDoc);

                                // создаем XmlItem для дела
                                var updb = new IPO_FILE_CONTENT();
                                // The stored content is the bytes of the file on disk, the same
                                // bytes that were hashed.
                                dbContext.IPO_FILES_CONTENTS.Add(updb);
                                updb.Content = File.ReadAllBytes(xmlDelFullFileName);

                                var updf = new IPO_FILE();
                                dbContext.IPO_FILES.Add(updf);
                                updf.FileType = IpoFileTypeKind.DeloXml;
                                updf.FileContent = updb;
                                updf.FileSize = new FileInfo(xmlDelFullFileName).Length;
                                updf.FullFileName = xmlDelFileName;

                                deloXmlItem.AssociatedIpoFile = updf;

                                // The delo is marked as having its XML built, gets the new delo
                                // XML as current, becomes protected, and its XmlDeloCount goes up
                                // by one; the deletion methods lower this count again.
                                deli.SetStatus(DeloItemStatusKind.СформXmlДляДела, true);
                                deli.SetActualDeloXml(deloXmlItem);
                                deli.IsProtected = true;
                                deli.XmlDeloCount += 1;
                            }

                            // The inventory is built from the PSO's own attributes, the delo count
                            // and the collected per-delo entries.
                            var doc = new XDocForInventory();
                            var inventoryDoc = doc.Create(psoListItem.StoreAttribute, psoListItem.Title, psoListItem.InDescription,
                                                          psoListItem.NumberIndex.ToString(),
                                                          DatabaseLogic.FundNumberFromAis, numberXmlInPso, instDocs);

                            var instFile = Path.Combine(rndDirectory, string.Format("pso-{0}.xml", psoListItem.Id));

                            // The inventory is written as UTF-8 without a byte order mark, and
                            // this exact file is what SignFile signs.
                            using (var xw = new XmlTextWriter(instFile, new UTF8Encoding(false)))
                            {
                                inventoryDoc.Save(xw);
                            }

                            string insFileContent = File.ReadAllText(instFile);
                            bool isEds = false;
                            string eds = null;
                            DateTime? edsDate = null;

                            // A failed signature only shows a message: eds may come back, but
                            // isEds stays false and edsDate null, so no signature row is stored
                            // and the XML is saved unsigned.
                            if (doSign)
                            {
                                eds = SignUtils.SignFile(certSerial, instFile, out var dt, out var result);
                                if (result.Code == AvCmResult.AVCMR_OK) edsDate = dt;
                                isEds = (result.Code == AvCmResult.AVCMR_OK);
                                if (result.Code != AvCmResult.AVCMR_OK)
                                {
                                    DialogFactory.ShowInfo("Невозможно подписать XML-документ для ПСО: " + result.Text + "\r\n" +
                                                           "Операция формирования XML-документа будет продолжена.", "Информация");
                                }
                            }

                            // The Base64 round trip gives back byteAr unchanged, so the stored
                            // content is the UTF-8 encoding of the text read from the inventory
                            // file.
                            var byteAr = Encoding.UTF8.GetBytes(insFileContent);
                            var fileString64 = Convert.ToBase64String(byteAr);
                            var fileBytes = Convert.FromBase64String(fileString64);

                            // The PSO XML takes its values from the PSO row as it stands now;
                            // RestoreLogically later copies these back.
                            psoXmlItem.FillBy(psoListItem, Convert.ToInt32(DatabaseLogic.FundNumberFromAis), numberXmlInPso);
                            psoXmlItem.SostavilEdsDat = edsDate;
                            psoXmlItem.SostavilFIO = sostFio;
                            psoXmlItem.SostavilPos = sostPos;
                            psoXmlItem.UtverdilFIO = utvFio;
                            psoXmlItem.UtverdilPos = utvPos;

                            var updb2 = new IPO_FILE_CONTENT();
                            dbContext.IPO_FILES_CONTENTS.Add(updb2);
                            updb2.Content = fileBytes;

                            var updf2 = new IPO_FILE();
                            dbContext.IPO_FILES.Add(updf2);
                            updf2.FileType = IpoFileTypeKind.PsoXml;
                            updf2.FileContent = updb2;
                            updf2.FileSize = new FileInfo(instFile).Length;
                            // The stored file name combines the PSO index, its year and the XML
                            // number within the PSO.
                            updf2.FullFileName = string.Format("ПСО [{0}] за [{1}] [{2}].xml", psoListItem.NumberIndex, psoListItem.Year, psoXmlItem.NumberXmlInPSO);

                            // A signature row is stored only when both the signature path and its
                            // date are present; its bytes are read from the file SignFile
                            // produced, and EdsCount goes up by one.
                            if (!string.IsNullOrEmpty(eds) && edsDate != null)
                            {
                                var updb3 = new IPO_FILE_EDS();
                                dbContext.IPO_FILES_EDSES.Add(updb3);
                                updb3.EdsContent = File.ReadAllBytes(eds);
                                updb3.EdsType = EdsTypeKind.CreatorEds;
                                updb3.EdsOwner = certFIO;
                                updb3.EdsDate = (DateTime)edsDate;
                                updb3.SignerFIO = sostFio;
                                updb3.SignerPosition = sostPos;

                                updf2.Edses = new List<IPO_FILE_EDS>();
                                updf2.Edses.Add(updb3);
                                updf2.EdsCount += 1;

                                psoListItem.SostavilEdsDat = (DateTime)edsDate;
                            }

                            // The new XML becomes the PSO's current one, and PSOCount goes up by
                            // one to match the decrement in DeletePhysically.
                            psoXmlItem.IpoFile = updf2;
                            psoListItem.SetActualPsoXml(psoXmlItem);
                            psoListItem.PSOCount += 1;

                            // Empty inputs leave the PSO's existing names and positions unchanged.
                            if (!string.IsNullOrEmpty(sostFio)) psoListItem.SostavilFIO = sostFio;
                            if (!string.IsNullOrEmpty(sostPos)) psoListItem.SostavilPos = sostPos;
                            if (!string.IsNullOrEmpty(utvFio)) psoListItem.UtverdilFIO = utvFio;
                            if (!string.IsNullOrEmpty(utvPos)) psoListItem.UtverdilPos = utvPos;
                            // A signed XML puts the PSO in status _020_XmlДляПСОПодпЭЦП, an
                            // unsigned one in _010_СформXmlДляПСО.
                            if (isEds)
                                psoListItem.SetStatus(PsoStatusKind._020_XmlДляПСОПодпЭЦП);
                            else
                                psoListItem.SetStatus(PsoStatusKind._010_СформXmlДляПСО);

                            psoListItem.AIS_invIndex = null;
                            // This save comes before the loop below so that each new delo XML has
                            // its database id before that id is copied into the inventory XML.
                            dbContext.SaveChanges();


                            foreach (var delo in psoListItem.Delos)
                            {
                                // For each delo, the newest inventory XML not flagged deleted (by
                                // CREATE_DATE) is protected and linked both ways to the delo XML;
                                // a delo with no such inventory is skipped.
                                var iiXmlItem = delo.LinkedInnInvXml.Where(x => !x.IsDeleted).OrderBy(x => x.CREATE_DATE).LastOrDefault();
                                if (iiXmlItem != null)
                                {
                                    iiXmlItem.IsProtected = true;
                                    iiXmlItem.IdXmlDelo = delo.DeloXml.Id;
                                    delo.DeloXml.XmlInInv = iiXmlItem;
                                }
                            }
                            dbContext.SaveChanges();

                            // CreateDocx works in the same context and transaction, so the DOCX is
                            // committed together with the XML.
                            if (needCreateDocx)
                                CreateDocx(dbContext, psoId);

                            // The temp directory is removed only after a successful commit.
                            transaction.Commit();

                            Directory.Delete(rndDirectory, true);

                            PsoLogger.Instance.Write(string.Format("{0}: Создал XML для ПСО: {1} за {2} c признаком хранения {3}",
                                            DatabaseLogic.CurrentUser.FIO, psoListItem.NumberIndex, psoListItem.Year, psoListItem.StoreAttribute.GetDescription()));

                            DialogFactory.ShowInfo("XML-документ для ПСО сформирован.", "Информация");
                        }
                        catch (Exception ex)
                        {
                            // Any error in the transaction rolls it back and shows the message
                            // with its stack trace; res becomes false.
                            res = false;
                            transaction.Rollback();
                            DialogFactory.ShowError("Ошибка при сохранении транзакции:\r\n" + ex.Message + "\r\n" + ex.StackTrace);
                        }
                    }
                }
            }
            catch (PsoPhysicallyDeletedException psdex)
            {
                res = false;
                DialogFactory.ShowWarning(psdex.Message);
                return false;
            }
            catch (Exception ex)
            {
                res = false;
                DialogFactory.ShowError(ex.Message + "\r\n" + ex.StackTrace);
                return false;
            }

            return res;
        }

        /// <summary>
        /// Collects the language codes of every document XML in the delo's current XML, removes
        /// duplicates and sorts them; for example ru, en, ru gives en, ru, and a delo with no
        /// documents gives an empty list.
        /// </summary>
        private static List<string> GetAllLanguages(DELO_LIST_ITEM deloListItem)
        {
            var langs = new List<string>();
            foreach (var docLangs in deloListItem.CurrentActualXml.DocXmls.Select(x => x.DocLang).ToList())
                langs.AddRange(docLangs.Select(x => x.Code));

            return langs.Distinct().OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Checks a delo XML file against the schema kept in the XSD folder next to the
        /// application; only the error text matters, and any non-empty text is thrown as an
        /// Exception so that Create rolls back.
        /// </summary>
        private static void ValidatePsoDeloXDoc(string psoDeloXDocPath)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XSD", "ArchiveKeeping_XmlDoc_schema.xsd");

            XsdValidator.IsXmlValidated(psoDeloXDocPath, path, out string exception);
            if (!string.IsNullOrEmpty(exception))
                throw new Exception(exception);
        }

        /// <summary>
        /// Makes a DOCX for the PSO's current XML when CanCreateDocx allows it and attaches it to
        /// that XML inside the caller's transaction; errors are swallowed so Create can still
        /// commit without a DOCX, and the finally block always deletes the PSO's check-in through
        /// CheckIn.DeleteCheckIn.
        /// </summary>
        private static void CreateDocx(IPOContext db, int psoId)
        {
            try
            {
                // ActualXml is loaded with its DOCX and XML files, which the create check and the
                // DOCX builder use.
                var psoListItem = db.PSO_LIST_ITEMS.Include("ActualXml.DocxFile").Include("ActualXml.IpoFile").FirstOrDefault(x => x.Id == psoId);
                if (ObjectsCreator.CanCreateDocx(psoListItem, out string message))
                {
                    var docxFile = ObjectsCreator.CreateDocxForPSO(db, psoListItem.ActualXml);
                    psoListItem.ActualXml.DocxFile = docxFile;
                    db.SaveChanges();
                }
            }
            catch
            {

            }
            finally
            {
                CheckIn.DeleteCheckIn(psoId, CheckInTargetType.PsoId);
            }
        }


    }
}
