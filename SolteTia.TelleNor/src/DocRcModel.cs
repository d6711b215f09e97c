/*
 * Row model for a registration card in a document list, with helper properties that turn numbers
 * and flags into short display strings. The long constructor copies database columns. The short
 * one sets only the ISN and kind and leaves the rest at their defaults.
 */
using EdDelo;
using System.Collections.Generic;
using System;
using SolteTia.Extensions;

namespace SolteTia.TelleNor
{
    public sealed class DocRcModel
    {
        /// <summary>
        /// Leaves Correspondent as string.Empty and every other property at its default.
        /// </summary>
        public DocRcModel(int isn, EdDelo.RcType docKind) { Isn = isn; DocKind = docKind; }
        public DocRcModel(
            int isn,
            RcType docKind,
            int numinkeep,
            string free_num,
            DateTime doc_date,
            string annotat,
            string correspondent,
            string grif_name,
            int? e_document,
            int refdocnum,
            int reffilenum,
            int nonecpfilecount,
            string ininvannotation,
            int? numgroup,
            string note)
        {
            Isn = isn;
            DocKind = docKind;
            NumInKeep = numinkeep;
            FREE_NUM = free_num;
            DOC_DATE = doc_date;
            ANNOTAT = annotat;

            // For Исходящий cards the correspondent argument is ignored, and Correspondent keeps
            // string.Empty from its initializer.
            if (docKind != RcType.Исходящий)
                Correspondent = correspondent;

            GRIF_NAME = grif_name;
            E_DOCUMENT = e_document;
            RefDocNum = refdocnum;
            RefFileNum = reffilenum;
            NonECPFileCount = nonecpfilecount;
            InInvAnnotation = ininvannotation;
            NumGroup = numgroup;
            Note = note;
        }

        #region props

        public int Isn { get; set; }
        public RcType DocKind { get; set; }
        public int NumInKeep { get; set; }
        public string FREE_NUM { get; set; }
        public DateTime DOC_DATE { get; set; }
        public string ANNOTAT { get; set; }
        public string Correspondent { get; set; } = string.Empty;
        public string GRIF_NAME { get; set; }
        public int? E_DOCUMENT { get; set; }
        /// <summary>
        /// Only a value of 1 shows "Да"; null, 0 or any other number shows a single space.
        /// </summary>
        public string E_Symbol { get => E_DOCUMENT == 1 ? "Да" : " "; }
        public int RefDocNum { get; set; }
        public List<int> LinkedRcsIsns { get; set; }
        public string RefDocNum_Symbol
        {
            get
            {
                // Based on the RefDocNum count, while HasRefDoc below uses the LinkedRcsIsns list.
                // The two are set separately and need not agree.
                if (RefDocNum > 0)
                {
                    return "+";
                }
                return " ";
            }
        }

        public bool HasRefDoc { get => LinkedRcsIsns.Count > 0; }
        public int RefFileNum { get; set; }
        public int NonECPFileCount { get; set; }
        public bool HasNonECPFile { get => NonECPFileCount > 0; }
        /// <summary>
        /// Gives an empty string rather than "Нет" when there are no such files, so the column
        /// stays blank.
        /// </summary>
        public string HasNonECPFileStr { get => NonECPFileCount > 0 ? "Да" : ""; }
        public string InInvAnnotation { get; set; }
        public int? NumGroup { get; set; }
        public string Note { get; set; }

#endregion
        public override string ToString()
        {
            return ANNOTAT;
        }
    }
}
