/*
 * Adds log entries at the top of the AP_NzeyDocument additional property of registration cards to
 * record exchanges with AIS: a documents packet sent, the AIS response to it, and a PSO being
 * accepted or rejected. Each new entry is a tag-like line placed above the previous value, so the
 * newest entry comes first. Most failures are written to SenderLogger instead of being thrown.
 */
using EdDelo;
using EdExtensions;
using SolteTia.Database;
using SolteTia.TelleNor;
using SolteTia.Enums;
using SolteTia.Loggers;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace SolteTia
{
    public static class NzeyArLogic
    {
        /// <summary>
        /// Reads the current value through the Delo provider, puts a "sent" entry with timestamp
        /// and packet id above it, and writes it back. When the previous value is empty, the text
        /// ends in a line break, which Trim removes.
        /// </summary>
        public static async Task FillAfterRequestAsync(int rcIsn, DateTime sentTs, string packetId)
        {
            try
            {
                var arValue = await DeloProviderHolder.CurrentProvider.GetRcArValueAsync(rcIsn, AddPropsUtils.AP_NzeyDocument);
                var newValue = $"<ИПО_АИС: пакет 'Документы', {sentTs}, отправлен в АИС (ID пакета: {packetId})/>\r\n{arValue}";
                await AddPropsUtils.SetApValueAsync(rcIsn, AddPropsUtils.AP_NzeyDocument, newValue.Trim(), DataTypeKind.String);
            }
            catch (Exception ex)
            {
                SenderLogger.Instance.Write(ex, nameof(FillAfterRequestAsync));
            }
        }

        /// <summary>
        /// Unlike FillAfterRequestAsync, this takes the previous value from the rc object already
        /// in memory, and writes nothing when rc has no AP_NzeyDocument property.
        /// </summary>
        public static async Task FillAfterResponseAsync(EdRcOut rc, DateTime receiveTs, string packetId,
            string akIndex, string eoIndex, string errorCode, string errorText, string extIndex, string dn, int dy)
        {
            try
            {
                var addProp = rc.AddProps.FirstOrDefault(x => x.APIName.EqualsIgnoreCase(AddPropsUtils.AP_NzeyDocument));
                if (addProp != null)
                {
                    var newValue = $"<АИС: ответ на пакет 'Документы' дела № {dn} за {dy} год, {receiveTs}, " +
                                    "akIndex='" + akIndex + "', eoIndex='" + eoIndex + "', errorCode='" + errorCode + "', " +
                                    "errorText='" + errorText + "', extIndex='" + extIndex + "'/>\r\n" + addProp.ValueAsStr;
                    await AddPropsUtils.SetApValueAsync(rc.Isn, AddPropsUtils.AP_NzeyDocument, newValue.Trim(), DataTypeKind.String);
                }
            }
            catch (Exception ex)
            {
                SenderLogger.Instance.Write(ex, nameof(FillAfterResponseAsync));
            }
        }

        public static async Task FillOnAcceptedOrRejectedAsync(PSO_LIST_ITEM pso, PsoAisStatusKind status, string receiveTs, string packetId)
        {
            // Returns without doing anything when the AP_NzeyIdDocument property definition is not
            // in the database. This check and the loop over cases are outside the try blocks, so
            // their exceptions reach the caller.
            var isArExists = await AddPropsUtils.IsDpExistsInDbAsync(AddPropsUtils.AP_NzeyIdDocument);

            if (isArExists == false) return;

            if (pso?.Delos == null)
            {
                SenderLogger.Instance.Write("Отсутствуют дела", nameof(FillOnAcceptedOrRejectedAsync));
                return;
            }

            foreach (var delo in pso.Delos)
            {
                // Cases with no actual inventory, or no document list on it, are skipped.
                if (delo?.ActualInnInv?.DocXmls == null) continue;

                foreach (var doc in delo.ActualInnInv.DocXmls)
                {
                    try
                    {
                        EdRcOut rc;
                        // A failed card lookup is logged with its root message and skips only that
                        // document.
                        try
                        {
                            rc = await DeloProviderHolder.CurrentProvider.GetEdRcOutAsync(doc.SedIsn);
                        }
                        catch (Exception rex)
                        {
                            var mes = $"Поиск РК по isn {doc.SedIsn}: {rex.GetRootMessage()}";
                            SenderLogger.Instance.Write(mes, nameof(FillOnAcceptedOrRejectedAsync));
                            continue;
                        }

                        var addProp = rc.AddProps?.FirstOrDefault(x => x.APIName.EqualsIgnoreCase(AddPropsUtils.AP_NzeyDocument));
                        if (addProp != null)
                        {
                            // A status entry is added only for Accepted or Phase21_Rejected. On
                            // rejection, the AP_NzeyIdDocument property on the card given by
                            // doc.SedIsn is also set to an empty string.
                            if (status == PsoAisStatusKind.Phase21_Rejected || status == PsoAisStatusKind.Accepted)
                            {
                                var newValue = "<АИС: ответ на пакет 'Статус ПСО', " + receiveTs + ", " +
                                    "№ ПСО в АИС: '" + pso.AIS_invIndex + "', " +
                                    "статус: '" + status.GetCaption() + "' " +
                                    "(ID пакета: " + packetId + ")/>\r\n" + addProp.ValueAsStr;
                                await AddPropsUtils.SetApValueAsync(rc.Isn, AddPropsUtils.AP_NzeyDocument, newValue.Trim(), DataTypeKind.String);
                            }

                            if (status == PsoAisStatusKind.Phase21_Rejected)
                            {
                                await AddPropsUtils.SetApValueAsync(doc.SedIsn, AddPropsUtils.AP_NzeyIdDocument, string.Empty, DataTypeKind.String);
                            };
                        }
                        else
                        {
                            SenderLogger.Instance.Write($"РК c isn {doc.SedIsn} не найден доп. реквизит {AddPropsUtils.AP_NzeyDocument}", nameof(FillOnAcceptedOrRejectedAsync));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any other failure for one document is logged, and the loop goes on to
                        // the next document.
                        SenderLogger.Instance.Write(ex, nameof(FillOnAcceptedOrRejectedAsync));
                    }
                }
            }
        }
    }
}
