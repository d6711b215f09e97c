/*
 * Reads signer details from a CMS signature given as base64. ExtractSignerInfoAndSigningTime
 * decodes it, takes each signer's certificate subject, and looks for the signingTime signed
 * attribute. ExtractSigner turns the subject into a display string through GetCertDictionary,
 * which parses the X.500 distinguished name into key/value pairs.
 */
namespace MELVILIA.AIS.App
{
    using System;
    using System.Collections.Generic;
    using System.Security.Cryptography.Pkcs;
    using System.Security.Cryptography.X509Certificates;

    public static class PkcsUtils
    {
        /// <summary>
        /// Subject keys read by ExtractSigner: the SN value is placed first, the value under this
        /// key follows it, and CN is appended as the organization part.
        /// </summary>
        private const string CONST_FFN_KEY = "Имя, Отчество";
        private const string CONST_FML_KEY = "SN";
        private const string CONST_ORG_KEY = "CN";

        /// <summary>
        /// Определение из отсоединенной подписи (в виде строки base64) ФИО\организации подписавшего и дату\время подписания 
        /// ВНИМАНИЕ!!! Дата\время подписания определяются из атрибутов подписанта,
        /// эти данные генерируются на стороне рабочего места, а не проставлены
        /// из независимого серверного источника, в отличие от баз данных
        /// («Реестра сертификатов открытых ключей» и «Реестра доверенных СОС»), 
        /// содержащих сведения об открытом ключе проверки и статусах сертификата.
        /// </summary>
        public static bool ExtractSignerInfoAndSigningTime(string sigContentInBase64, out string signerFioOrg, out DateTime? signDateTime, out string errCode)
        {
            signerFioOrg = null;
            signDateTime = null;
            errCode = null;
            try
            {
                // Bad base64 or an undecodable signature throws here and ends in the catch, which
                // returns false with the exception message in errCode.
                byte[] content = Convert.FromBase64String(sigContentInBase64);
                var contentInfo = new ContentInfo(content);
                var signedCms = new SignedCms();
                signedCms.Decode(contentInfo.Content);

                var signerInfoEnumerator = signedCms.SignerInfos.GetEnumerator();
                // Stops at the first signer that has a signing time, with signerFioOrg describing
                // that signer. If no signer has one, signerFioOrg holds the last signer's text and
                // the method still returns true with signDateTime null.
                while (signerInfoEnumerator.MoveNext())
                {
                    SignerInfo signerInfo = signerInfoEnumerator.Current;
                    signerFioOrg = ExtractSigner(signerInfo.Certificate.Subject);
                    var attribsEnumerator = signerInfo.SignedAttributes.GetEnumerator();
                    while (attribsEnumerator.MoveNext())
                    {
                        System.Security.Cryptography.CryptographicAttributeObject atrObj = attribsEnumerator.Current;
                        // 1.2.840.113549.1.9.5 - signingTime
                        if (atrObj.Oid.Value == "1.2.840.113549.1.9.5" && atrObj.Values.Count > 0 && atrObj.Values[0] is Pkcs9SigningTime st)
                        {
                            DateTime signDateTimeUtc = st.SigningTime;
                            // The attribute's time is converted with ToLocalTime to the machine's
                            // local time.
                            signDateTime = signDateTimeUtc.ToLocalTime();
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errCode = ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Joins "SN value + name value", then the organization, with ", ". For example, SN A, name
        /// key B C and CN D give "A B C, D"; only CN D gives "D"; no keys give an empty string.
        /// </summary>
        private static string ExtractSigner(string subjectName)
        {
            var result = new List<string>();
            Dictionary<string, string> certDict = GetCertDictionary(subjectName);
            string firstName = "";
            string middleName = "";
            string organization = "";
            if (certDict.ContainsKey(CONST_FML_KEY)) firstName = certDict[CONST_FML_KEY].Trim();
            if (certDict.ContainsKey(CONST_FFN_KEY)) middleName = certDict[CONST_FFN_KEY].Trim();
            if (certDict.ContainsKey(CONST_ORG_KEY)) organization = certDict[CONST_ORG_KEY].Trim();
            if (!string.IsNullOrEmpty(firstName) && !string.IsNullOrEmpty(middleName))
            {
                result.Add(firstName + " " + middleName);
            }
            else
            {
                if (!string.IsNullOrEmpty(firstName)) result.Add(firstName);
                if (!string.IsNullOrEmpty(middleName)) result.Add(middleName);
            }
            if (!string.IsNullOrEmpty(organization)) result.Add(organization);
            return string.Join(", ", result);
        }

        public static Dictionary<string, string> GetCertDictionary(string subjectName)
        {
            var d = new Dictionary<string, string>();
            try
            {
                // Two fixed replacements turn the C= entry shown here into C=BY before parsing,
                // with and without a following comma.
                string resString = subjectName.
                    Replace("C=ÐÁ, ", "C=BY, ").
                    Replace("C=ÐÁ", "C=BY").
                    Trim();
                var x500 = new X500DistinguishedName(resString);
                // UseNewLines puts each attribute on its own line as key=value, so splitting on
                // the newline characters yields one field per attribute.
                string decoded = x500.Decode(X500DistinguishedNameFlags.UseNewLines);
                string[] fields = decoded.Split(
                            System.Environment.NewLine.ToCharArray(),
                    StringSplitOptions.RemoveEmptyEntries);
                foreach (string s in fields)
                {
                    // Only the text between the first and second '=' becomes the value; lines
                    // without '=' are skipped.
                    string[] rows = s.Split(new[] { '=' });
                    if (rows.Length < 2) continue;
                    string key = rows[0];
                    string value = rows[1];
                    // One leading and one trailing quote are removed, and any inner quotes become
                    // apostrophes.
                    if (value.StartsWith("\"")) value = value.Substring(1);
                    if (value.EndsWith("\"")) value = value.Substring(0, value.Length - 1);
                    value = value.Replace("\"", "'");
                    // A repeated key keeps its first value.
                    if (!d.ContainsKey(key)) d.Add(key, value.Trim());
                }
            }
            catch
            {
            }
            // Any parsing exception is swallowed, so the caller gets the entries added so far,
            // possibly none.
            return d;
        }
    }
}
