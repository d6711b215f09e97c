/*
 * Holds details of the certificate that signed a file: signing time, serial, validity range,
 * issuer text, and a display string of owner and organisation. CertOwnerAndCompany can be changed
 * only through SetSubj, which builds it from subject items in key=value form. The other properties
 * are plain setters that the caller fills in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MELVILIA.AIS.App.ViewModels;

namespace MELVILIA.AIS.App
{
    public sealed class SignInfoNew
    {
        public string CertOwnerAndCompany { get; private set; } = "";
        public SignInfoNew()
        {
        }
        /// <summary>
        /// Nullable because a signature may carry no signing-time attribute; GetSignInfoBySigFile
        /// leaves it null in that case.
        /// </summary>
        public DateTime? SignTime { get; set; }
        public string CertSerial { get; set; }
        public DateTime CertValidFrom { get; set; }
        public DateTime CertValidTo { get; set; }
        public string CertIssuer { get; set; }
        /// <summary>
        /// Builds CertOwnerAndCompany anew, so a second call replaces the text of the first.
        /// Items must have the form "key=value": an item without '=' throws IndexOutOfRange,
        /// a repeated key keeps its first value, and text after a second '=' is lost.
        /// </summary>
        public void SetSubj(String[] items)
        {
            Dictionary<String, String> parts = new Dictionary<string, string>();
            CertOwnerAndCompany = "";
            foreach (string item in items)
            {
                string[] detparts = item.Split('=');
                // Keys are lower-cased so that "SN" and "sn" both match the lookups below; values
                // are kept untrimmed.
                if (!parts.ContainsKey(detparts[0].ToLower())) parts.Add(detparts[0].ToLower(), detparts[1]);
            }
            if (parts.ContainsKey("sn")) CertOwnerAndCompany += parts["sn"];
            if (parts.ContainsKey("имя, отчество")) CertOwnerAndCompany += " " + parts["имя, отчество"];
            if (parts.ContainsKey("g")) CertOwnerAndCompany += " " + parts["g"];
            // Organisation and description are joined with ", " after any earlier text; for
            // example sn=A, g=B, o=C gives "A B, C".
            if (parts.ContainsKey("o")) if (CertOwnerAndCompany.Length > 0) CertOwnerAndCompany += ", " + parts["o"]; else CertOwnerAndCompany += " " + parts["o"];
            if (parts.ContainsKey("description")) if (CertOwnerAndCompany.Length > 0) CertOwnerAndCompany += ", " + parts["description"]; else CertOwnerAndCompany += " " + parts["description"];
            if (CertOwnerAndCompany.Contains("\"\"\"") || CertOwnerAndCompany.Contains("\"\""))
            {
                StringBuilder sb = new StringBuilder(CertOwnerAndCompany);
                // Triple quotes are replaced before double ones; in the other order a run of three
                // quotes would end up as two instead of one.
                sb.Replace("\"\"\"", "\"");
                sb.Replace("\"\"", "\"");
                CertOwnerAndCompany = sb.ToString();
            }
        }

    }
}
