/*
 * Describes one signature on a stored file: ids, signature kind, signer text, date and content
 * fields, filled from loosely typed values.
 */
using EdExtensions;
using System;

namespace EdDelo
{
    public sealed class RkFileSign
    {
        public int Isn { get; internal set; }
        public int FileIsn { get; internal set; }
        public int SignKindIsn { get; }
        public string SignKindName { get; }
        public string FullSignerStr { get; }
        public string Content { get; internal set; }
        public string ContentRaw { get; internal set; }
        public bool SO_ReadyToSend { get; set; }
        public DateTime? SignDate { get; internal set; }
        public const string NOT_DEFINED_SK = "Не определен";

        /// <summary>
        /// Ids arrive as dynamic values and are converted with Convert.ToInt32. A null signKindIsn
        /// gives kind 0 named NOT_DEFINED_SK, and signKindName is then ignored. The content fields
        /// are not set here.
        /// </summary>
        internal RkFileSign(dynamic isn, dynamic fileIsn, dynamic signKindIsn, dynamic signKindName,
            string fullSignerStr, DateTime? signDate)
        {
            Isn = Convert.ToInt32(isn);
            FileIsn = Convert.ToInt32(fileIsn);
            if (signKindIsn != null)
            {
                SignKindIsn = Convert.ToInt32(signKindIsn);
                SignKindName = Convert.ToString(signKindName);
            }
            else
            {
                SignKindIsn = 0;
                SignKindName = NOT_DEFINED_SK;
            }
            FullSignerStr = Convert.ToString(fullSignerStr);
            SignDate = signDate;
        }
    }
}
