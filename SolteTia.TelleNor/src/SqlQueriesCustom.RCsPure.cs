/*
 * Fetches the registration cards filed under one nomenclature entry and turns them into a sorted
 * list of DocRcModel objects. A query template is filled in with the optional additional-property
 * names and the nomenclature ISN, then sent through the current provider while TimeSpy measures
 * the call. Each returned journal item is read from the dynamic response. An item that fails to
 * parse is logged and skipped rather than aborting the whole list. The result is ordered by
 * document date, then kind, then free number.
 */
using EdDelo;
using SolteTia.Enums;
using SolteTia.Extensions;
using SolteTia.Loggers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace SolteTia.TelleNor
{
    public static partial class SqlQueriesCustom
    {
        private static async Task<List<DocRcModel>> GetRCsPureAsync(int nomIsn)
        {
            List<DocRcModel> result = new List<DocRcModel>();

            string queryTemplate = @"
{
    journalsPg(
        filter:{
            and:[
                {ownerFlag:{equal:{value:1}}}
                {isnNomenc:{equal:{value:NOM_ISN_PAR}}}
            ]
        }
    )
    {
        totalCount
        items
        {
            isnNomenc
            ownerFlag
            docRc
            {
                isnDoc
                freeNum
                docDate
                eDocument
                kindDoc
                annotat
                note
                securityCl{grifName}
                docSignsPg(first:1){items{person{surname}}}
                refLettersPg(first:1,filter:{ordernum:{equal:{value:1}}}){items{citizen{citizenSurname}}}
                refCorrespsPg(first:1,filter:{
                    and:[
                        {ordernum:{equal:{value:1}}}    
                        {correspKind:{equal:{value:Correspondent}}}
                    ]
                    })
                    {items{organizCl{classifName}}
                }
        
                refLinks{isnLinkedDoc}        
                refFiles{edsCnt}
        
                _AR_value_mark           
            }
        }
    }
}";

            // Only configured (non-blank) additional-property names are collected, so the
            // arRcValue block lists just the properties that exist.
            System.Text.StringBuilder arAddProps = new System.Text.StringBuilder();
            if (!string.IsNullOrWhiteSpace(AddPropsUtils.AP_NumInKeep))
                arAddProps.AppendLine(AddPropsUtils.AP_NumInKeep);
            if (!string.IsNullOrWhiteSpace(AddPropsUtils.AP_NoteInInven))
                arAddProps.AppendLine(AddPropsUtils.AP_NoteInInven);

            // If only AP_NumInKeep is set, the marker becomes "arRcValue{" plus that name and a
            // newline plus "}". If neither is set, the marker is removed and the query asks for no
            // arRcValue at all.
            if (arAddProps.Length > 0)
                queryTemplate = queryTemplate.Replace("_AR_value_mark", "arRcValue{" + arAddProps.ToString() + "}");
            else
                queryTemplate = queryTemplate.Replace("_AR_value_mark", "");

            // The ISN is an int, so it is inserted as plain digits. For example, 42 yields
            // {value:42} in the filter.
            string queryGraf = queryTemplate.Replace("NOM_ISN_PAR", nomIsn.ToString());

            dynamic qrsp;
            // Only the provider call is timed, so the parsing below is not included in the
            // measurement.
            using (var ts = new TimeSpy(nameof(GetRCsPureAsync)))
            {
                qrsp = await DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(queryGraf);
            }
            // With no journal items, the empty list is returned before any parsing or sorting.
            if (qrsp.data.journalsPg.items.Count == 0)
                return result;

            foreach (var journal in qrsp.data.journalsPg.items)
            {                
                // The value stays -1 if isnDoc itself cannot be converted, and the error log then
                // reports -1.
                int isn_doc = -1;
                try
                {
                    isn_doc = Convert.ToInt32(journal.docRc.isnDoc);
                    int? e_document = null;
                    // A missing or unconvertible eDocument leaves null instead of dropping the
                    // whole document.
                    try
                    {
                        e_document = Convert.ToInt32(journal.docRc.eDocument);
                    }
                    catch
                    {
                    }

                    int numinkeep = 0; //порядковый номер в деле
                    // Any failure reading the additional property is swallowed here. Likewise for
                    // the note below, so numinkeep stays 0 and noteInInvenStr stays null.
                    try
                    {
                        if (journal.docRc.arRcValue != null)
                            numinkeep = JsonExtensions.GetTokenValueInt(journal.docRc.arRcValue, AddPropsUtils.AP_NumInKeep);

                    }
                    catch { }
                    string noteInInvenStr = null;
                    try
                    {
                        if (journal.docRc.arRcValue != null)
                            noteInInvenStr = JsonExtensions.GetTokenValueStr(journal.docRc.arRcValue, AddPropsUtils.AP_NoteInInven);

                    }
                    catch { }

                    // These linked-document ISNs are used twice: their count goes to the
                    // constructor, and the list itself is assigned to LinkedRcsIsns afterwards.
                    List<int> refLinksRcIsns = new List<int>();
                    foreach (var refl in journal.docRc.refLinks)
                        refLinksRcIsns.Add(Convert.ToInt32(refl.isnLinkedDoc));


                    // For example, three files with edsCnt 2, 0 and 0 give refFilesCnt 3 and
                    // refFilesNoEdsCnt 2. A null refFiles leaves both at 0.
                    int refFilesCnt = 0;
                    int refFilesNoEdsCnt = 0;
                    if (journal.docRc.refFiles != null)
                        foreach (var item in journal.docRc.refFiles)
                        {
                            refFilesCnt++;
                            if ((int)item.edsCnt == 0)
                                refFilesNoEdsCnt++;
                        }

                    #region numgroup

                    int? numgroup = null;
                    // kindDoc selects which sub-list supplies the correspondent. For Исходящий it
                    // is the first signer's surname, for Письмо the first citizen surname, and for
                    // Входящий the first correspondent organization name. Any other kind leaves it
                    // null. The query requests first:1, with ordernum 1 for letters and
                    // correspondents, so index 0 is that entry.
                    int kind_docInt = Convert.ToInt32(journal.docRc.kindDoc);

                    RcType kind_doc = (RcType)kind_docInt;
                    string correspondent = null;

                    switch (kind_doc)
                    {
                        case RcType.Исходящий:
                            if (journal.docRc.docSignsPg.items.Count > 0)
                            {
                                var dog3 = journal.docRc.docSignsPg.items[0].person;
                                correspondent = dog3 == null ? null : dog3.surname;
                            }

                            break;
                        case RcType.Письмо:
                            if (journal.docRc.refLettersPg.items.Count > 0)
                            {
                                var dog3 = journal.docRc.refLettersPg.items[0].citizen;
                                correspondent = dog3 == null ? null : dog3.citizenSurname;
                            }

                            break;
                        case RcType.Входящий:
                            if (journal.docRc.refCorrespsPg.items.Count > 0)
                            {
                                var dog3 = journal.docRc.refCorrespsPg.items[0].organizCl;
                                correspondent = dog3 == null ? null : dog3.classifName;
                            }

                            break;
                    }

                    #endregion numgroup

                    // An exception from any conversion or member access in these arguments sends
                    // the item to the catch below, so it is not added to the result.
                    var doc = new DocRcModel(isn_doc, kind_doc, numinkeep, Convert.ToString(journal.docRc.freeNum), Convert.ToDateTime(journal.docRc.docDate),
                        Convert.ToString(journal.docRc.annotat), correspondent, Convert.ToString(journal.docRc.securityCl.grifName),
                        e_document, refLinksRcIsns.Count, refFilesCnt, refFilesNoEdsCnt,
                        noteInInvenStr, numgroup, Convert.ToString(journal.docRc.note));
                    doc.LinkedRcsIsns = refLinksRcIsns;
                    result.Add(doc);
                    noteInInvenStr = null;
                    correspondent = null;
                }
                catch (Exception ex)
                {
                    // The ISN and the exception are written separately, and then the loop moves on
                    // to the next journal item.
                    LoggerBase<TraceLogger>.Instance.Write($"Parse error with isn {isn_doc}", nameof(GetRCsPureAsync));
                    LoggerBase<TraceLogger>.Instance.Write(ex, nameof(GetRCsPureAsync));
                    continue;
                }

            }

            // Items with the same date are ordered by DocKind, and then by FREE_NUM when both date
            // and kind match.
            result = result.OrderBy(x => x.DOC_DATE).ThenBy(x => x.DocKind).ThenBy(x => x.FREE_NUM).ToList();

            return result;
        }
    }
}
