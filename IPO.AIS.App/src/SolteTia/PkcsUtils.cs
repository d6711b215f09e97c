/*
 * Reads signer and signing-time details from a Base64 CMS signature.
 * ExtractSignerInfoAndSigningTime decodes the signature and walks its signers. For each signer it
 * builds a display string from the certificate subject via ExtractSigner, which relies on
 * GetCertDictionary to split the subject into key/value pairs. Failures are reported through the
 * bool result and errCode rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using EdExtensions;

namespace SolteTia
{
    public static class PkcsUtils
    {
        // имя и отчество
        private const string CONST_FFN_KEY = "Имя, Отчество";

        // 2.5.4.4 surname – фамилия
        private const string CONST_FML_KEY = "SN";

        // 2.5.4.3 commonName – общепринятое имя  - Организация
        private const string CONST_ORG_KEY = "CN";

        /// <summary>
        /// Получить информацию о субьекте и дате ЭЦП
        /// </summary>
        public static bool ExtractSignerInfoAndSigningTime(string sigContentInBase64, out string signerFioOrg, out DateTime? signDateTime, out string errCode)
        {
            // Every out value is cleared first, so each return path leaves them defined.
            signerFioOrg = null;
            signDateTime = null;
            errCode = null;
            try
            {
                // Invalid Base64 or malformed CMS data throws here or in Decode. The exception is
                // caught below and its root message is returned in errCode.
                var byts = Convert.FromBase64String(sigContentInBase64);
                var edsContent = new ContentInfo(byts);
                var signedCms = new SignedCms();
                signedCms.Decode(edsContent.Content);

                var signerEnumerator = signedCms.SignerInfos.GetEnumerator();
                // Each signer overwrites signerFioOrg. The method returns at the first signing
                // time found, so the name then belongs to that signer.
                while (signerEnumerator.MoveNext())
                {
                    var current = signerEnumerator.Current;

                    signerFioOrg = ExtractSigner(current.Certificate.Subject);

                    var attrEnumerator = current.SignedAttributes.GetEnumerator();
                    while (attrEnumerator.MoveNext())
                    {
                        var signAttr = attrEnumerator.Current;
                        // Only the attribute with this OID is read, and only when its first value
                        // is a Pkcs9SigningTime.
                        if (signAttr.Oid.Value == "1.2.840.113549.1.9.5")
                        {
                            if (signAttr.Values.Count > 0 && signAttr.Values[0] is Pkcs9SigningTime tsVal)
                            {
                                // The signing time is converted to local time before it is
                                // returned.
                                signDateTime = tsVal.SigningTime.ToLocalTime();
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errCode = ex.GetRootMessage();
                return false;
            }
            // If no signer has a signing time, the result is still true. signDateTime stays null,
            // and the last signer's name is kept, or null when there are no signers.
            return true;
        }

        /// <summary>
        /// extract first name, last name and organization from cert subject
        /// </summary>
        private static string ExtractSigner(string subjectName)
        {
            var signerFio = new List<string>();

            var certDictionary = GetCertDictionary(subjectName);

            var signerLastName = "";
            var signerFirstAndMidName = "";
            var signerOrg = "";
            if (certDictionary.ContainsKey(CONST_FML_KEY)) signerLastName = certDictionary[CONST_FML_KEY].Trim();
            if (certDictionary.ContainsKey(CONST_FFN_KEY)) signerFirstAndMidName = certDictionary[CONST_FFN_KEY].Trim();
            if (certDictionary.ContainsKey(CONST_ORG_KEY)) signerOrg = certDictionary[CONST_ORG_KEY].Trim();
            // Surname and first/middle names are joined with a space only when both are present.
            // Otherwise each non-empty one becomes a separate part.
            if (!string.IsNullOrEmpty(signerLastName) && !string.IsNullOrEmpty(signerFirstAndMidName))
            {
                signerFio.Add(signerLastName + " " + signerFirstAndMidName);
            }
            else
            {
                if (!string.IsNullOrEmpty(signerLastName)) signerFio.Add(signerLastName);
                if (!string.IsNullOrEmpty(signerFirstAndMidName)) signerFio.Add(signerFirstAndMidName);
            }

            if (!string.IsNullOrEmpty(signerOrg)) signerFio.Add(signerOrg);

            // Example: surname "X", names "Y Z" and organisation "Q" give "X Y Z, Q". With only
            // the organisation the result is "Q", and with none of the three it is an empty
            // string.
            return string.Join(", ", signerFio);
        }

        public static Dictionary<string, string> GetCertDictionary(string subjectName)
        {
            var certDictionary = new Dictionary<string, string>();
            try
            {
                // One specific country component is rewritten to C=BY before the subject is
                // parsed.
                var subjectNameFixed = subjectName.Replace("C=ÐÁ, ", "C=BY, ").Replace("C=ÐÁ", "C=BY").Trim();
                var X500DN = new X500DistinguishedName(subjectNameFixed);
                // With UseNewLines the decoded name has one component per line, which the split
                // below separates.
                var DNData = X500DN.Decode(X500DistinguishedNameFlags.UseNewLines);
                var pairs = DNData.Split(Environment.NewLine.ToCharArray(),
                    StringSplitOptions.RemoveEmptyEntries);
                foreach (var pair in pairs)
                {
                    var keyVal = pair.Split('=');
                    if (keyVal.Length < 2) continue;
                    var key = keyVal[0];
                    var val = keyVal[1];
                    // One leading and one trailing double quote are removed, and inner double
                    // quotes become single quotes. For example, "Org" becomes Org.
                    if (val.StartsWith("\"")) val = val.Substring(1);
                    if (val.EndsWith("\"")) val = val.Substring(0, val.Length - 1);
                    val = val.Replace("\"", "'");
                    // A repeated key keeps its first value, and parsing goes on with the later
                    // pairs.
                    if (!certDictionary.ContainsKey(key)) certDictionary.Add(key, val.Trim());
                }
            }
            catch
            {
                // ignored
            }

            // Any parse error is swallowed, so the caller gets the pairs added before the failure,
            // possibly none.
            return certDictionary;
        }
    }
}
