/*
 * Records exchange events with the АИС as notes in the Nzey_Document additional property of
 * registration cards. Each method builds a one-line note, places the property's current text after
 * it and writes the result through AddPropsUtils.SetApValueAsync, so the newest note comes first.
 * FillAfterRequest and FillAfterResponse handle the 'Документы' packet for one card.
 * FillOnAcceptedOrRejected walks every card of a PSO's cases and, for a rejected PSO, also clears
 * Nzey_Id_Document. Failures inside each write are logged through SenderLogger rather than thrown.
 */
using EdDelo;
using System.Threading.Tasks;
using System;
using EdExtensions;
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.Loggers;
using System.Linq;
using SolteTia.TelleNor;

namespace MELVILIA.AIS.App
{
    public static class NzeyArLogic
    {
        /// <summary>
        /// Информация о пакете 'Документы' в службу заказа единиц хранения
        /// </summary>
        /// <param name="rcIsn">ISN_HIGH_RECORD РК с описью</param>
        /// <param name="sentTs">Дата-время отправки пакета</param>
        /// <param name="packetId">Уникальный идентификатор пакета, сгенерированный АИС</param>
        public static void FillAfterRequest(int rcIsn, DateTime sentTs, string packetId)
        {
            try
            {
                var rc = EosLogic.GetEdRcOut(rcIsn);
                // Nothing is written unless the card has the field named by AP_NzeyDocument, whose
                // current value is placed after the new note.
                var apField = rc.AddProps.FirstOrDefault(x => x.APIName.EqualsIgnoreCase(AddPropsUtils.AP_NzeyDocument));
                if (apField != null)
                {
                    var s = string.Format(@"<ИПО_АИС: пакет 'Документы', {0}, отправлен в АИС (ID пакета: {1})/>" + Environment.NewLine +
                                           "{2}", sentTs, packetId, apField.ValueAsStr);
                    // Trim removes the trailing line break when the existing value is empty, so a
                    // blank field ends up holding just the new note.
                    Task.Run(() => AddPropsUtils.SetApValueAsync(rc.Isn, "Nzey_Document", s.Trim(), DataTypeKind.String)).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                // A failure while loading the card or writing the note is only logged, and the
                // caller gets no indication of it.
                SenderLogger.Instance.Write(ex, "FillAfterRequest");
            }
        }

        /// <summary>
        /// Информация об ответе на пакет 'Документы' из АИС
        /// </summary>
        /// <param name="packetId">Уникальный идентификатор пакета, сгенерированный АИС</param>
        public static void FillAfterResponse(EdRcOut rc, DateTime receiveTs,
                                    string packetId, string akIndex, string eoIndex, string errorCode,
                                    string errorText, string extIndex, string dn, int dy)
        {
            // Unlike FillAfterRequest, the card is passed in rather than loaded. dn and dy fill
            // the case-number and year slots of the note, and the response fields are quoted as
            // name='value' pairs.
            try
            {
                var apField = rc.AddProps.FirstOrDefault(x => x.APIName.EqualsIgnoreCase(AddPropsUtils.AP_NzeyDocument));
                if (apField != null)
                {
                    var s = string.Format(@"<АИС: ответ на пакет 'Документы' дела № {0} за {1} год, {2}, ",
                                          dn, dy, receiveTs)
                            + "akIndex='" + akIndex + "', "
                            + "eoIndex='" + eoIndex + "', "
                            + "errorCode='" + errorCode + "', "
                            + "errorText='" + errorText + "', "
                            + "extIndex='" + extIndex + "'/>" + Environment.NewLine
                            + apField.ValueAsStr;
                    Task.Run(() => AddPropsUtils.SetApValueAsync(rc.Isn, "Nzey_Document", s.Trim(), DataTypeKind.String)).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                SenderLogger.Instance.Write(ex, "FillAfterResponse");
            }
        }

        /// <summary>
        /// Информация об ответе на пакет 'Статус ПСО' из АИС
        /// </summary>
        public static void FillOnAcceptedOrRejected(PSO_LIST_ITEM pso, PsoAisStatusKind status, string receiveTs,
                                                    string packetId)
        {
            // Returns before doing any work unless the Nzey_Id_Document property exists in the
            // database. This check and the loops are outside the try, so only per-XML failures are
            // caught.
            if (!Task.Run(() => AddPropsUtils.IsDpExistsInDbAsync("Nzey_Id_Document")).GetAwaiter().GetResult()) return;

            if (pso?.Delos == null)
            {
                SenderLogger.Instance.Write("Отсутствуют дела", "FillOnAcceptedOrRejected");
                return;
            }

            foreach (var delo in pso.Delos)
            {
                // Cases without an actual inventory or without its doc XMLs are skipped, and each
                // doc XML's SedIsn identifies the card to update.
                if (delo?.ActualInnInv?.DocXmls == null) continue;

                foreach (var xml in delo.ActualInnInv.DocXmls)
                {
                    try
                    {
                        var rc = EosLogic.GetEdRcOut(xml.SedIsn);
                        if (rc == null)
                        {
                            SenderLogger.Instance.Write($"РК c isn {xml.SedIsn} не найдена", "FillOnAcceptedOrRejected");
                            continue;
                        }

                        var apField = rc.AddProps?.FirstOrDefault(x => x.APIName.EqualsIgnoreCase(AddPropsUtils.AP_NzeyDocument));
                        if (apField != null)
                        {
                            // The note is written for an accepted or rejected PSO; other statuses
                            // change nothing here.
                            if (status == PsoAisStatusKind.ACCEPTED || status == PsoAisStatusKind.REJECTED)
                            {
                                var s = $@"<АИС: ответ на пакет 'Статус ПСО', {receiveTs}, № ПСО в АИС: '{pso.AIS_invIndex}', статус: '{status.GetDescription()}' (ID пакета: {packetId})/>" + Environment.NewLine +
                                        apField.ValueAsStr;
                                Task.Run(() => AddPropsUtils.SetApValueAsync(rc.Isn, "Nzey_Document", s.Trim(), DataTypeKind.String)).GetAwaiter().GetResult();
                            }
                            // The document ID field is cleared only for a rejected PSO and only
                            // on cards that have this field.
                            if (AddPropsUtils.IsRcContainsAddProp(rc, AddPropsUtils.AP_NzeyIdDocument) && status == PsoAisStatusKind.REJECTED)
                            {
                                // A false result from EDIT_AR becomes an exception carrying
                                // StoredProcs.LastError, which the catch below logs before moving
                                // on to the next XML.
                                if (!StoredProcs.EDIT_AR(xml.SedIsn, "Nzey_Id_Document", null, String.Empty))
                                    throw new Exception(StoredProcs.LastError);
                            }
                        }
                        else SenderLogger.Instance.Write($"РК c isn {xml.SedIsn} не найден доп. реквизит {"Nzey_Document"}", "FillOnAcceptedOrRejected");
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged per doc XML, so one failing card does not stop the
                        // others.
                        SenderLogger.Instance.Write(ex, "FillOnAcceptedOrRejected");
                    }
                }
            }
        }
    }
}
