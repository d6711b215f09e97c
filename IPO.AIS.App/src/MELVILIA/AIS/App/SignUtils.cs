/*
 * Creates signatures through AvcmWrapper and reads them back with SignedCms. SignFile writes the
 * signature to the data path plus ".p7s" and then takes the signing time from it;
 * GetSignInfoBySigFile fills a SignInfoNew with certificate and time details. Other helpers move a
 * signature file between binary and Base64 text, stripping the PKCS7 armor lines.
 * ExtractSignDateFromSig and GetSignInfoBySigFile decode the raw file bytes, so a Base64 text file
 * must first go back through ConvertSigContentFromBase64String.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using EdCryptoW.CryptAPI.Avest;
using EdExtensions;
using SolteTia.Loggers;

namespace MELVILIA.AIS.App
{
    public static class SignUtils
    {
        private const string CONST_Pkcs9SigningTime_Oid = "1.2.840.113549.1.9.5";
        public static string SignFile(string serial, string datFilePath, out DateTime signTs, out AvCmResultModel acrResult)
        {
            signTs = DateTime.MinValue;

            TraceLogger.Instance.Write(string.Format("Создание ЭЦП для '{0}' сертификатом '{1}'", datFilePath, serial));
            // Path.Combine with a single argument returns it unchanged, so the signature is
            // written next to the data file as name.ext.p7s.
            var sigFile = Path.Combine(datFilePath + ".p7s");
            if (File.Exists(sigFile)) File.Delete(sigFile);
            acrResult = AvcmWrapper.CreateSign(datFilePath, sigFile, serial);
            // Only AVCMR_OK counts as success; any other code returns null with signTs left at
            // MinValue, and the caller learns the reason from acrResult.
            if (acrResult.Code == AvCmResult.AVCMR_OK)
            {
                signTs = ExtractSignDateFromSig(sigFile);
                return sigFile;
            }
            return null;
        }

        /// <summary>
        /// Returns the first signing-time attribute found across all signers, converted to local
        /// time, and throws when none has one. ContentInfo built from a byte array keeps those
        /// bytes as Content, so Decode reads the file bytes as DER.
        /// </summary>
        private static DateTime ExtractSignDateFromSig(string sigPath)
        {
            byte[] bytes = File.ReadAllBytes(sigPath);
            ContentInfo ci = new ContentInfo(bytes);
            var signedData = new SignedCms();
            signedData.Decode(ci.Content);
            foreach (var signerInfo in signedData.SignerInfos)
            {
                foreach (var attr in signerInfo.SignedAttributes)
                {
                    if (attr.Oid.Value == CONST_Pkcs9SigningTime_Oid)
                    {
                        if (attr.Values.Count > 0 && attr.Values[0] is Pkcs9SigningTime st)
                        {
                            return st.SigningTime.ToLocalTime();
                        }
                    }
                }
            }
            throw new Exception("Дата/время не определены.");
        }

        //Если файл сигнатуры содержит pkcs7 данные
        public static bool IsSigContainsPkcs7Data(string pathToSig)
        {
            // Called with saveInBase64 false, so the file is only read here and never rewritten;
            // a binary or a text-form signature both come back as bare Base64.
            var fileContent = CheckSigContentAndConvertToBase64(pathToSig, false);
            var decodedContent = Convert.FromBase64String(fileContent);
            if (decodedContent == null) throw new Exception("Не удалось извлечь содержимое ЭЦП из файла.");
            ContentInfo ci = new ContentInfo(decodedContent);
            var signedData = new SignedCms();
            signedData.Decode(ci.Content);

            // Returns true as soon as any signer has a signed attribute with that OID; a signature
            // whose signers carry no signed attributes yields false.
            if (signedData.SignerInfos != null)
                foreach (var signerInfo in signedData.SignerInfos)
                {
                    if (signerInfo.SignedAttributes != null)
                        foreach (var attr in signerInfo.SignedAttributes)
                            if (attr.Oid.Value == "1.2.840.113549.1.7.1")//pkcs7-data OID
                                return true;
                }
            return false;
        }

        //Проверка содержимого файла сигнатуры.
        public static string CheckSigContentAndConvertToBase64(string sigPath, bool saveInBase64 = true)
        {
            byte[] bytes = File.ReadAllBytes(sigPath);
            var content = Convert.ToBase64String(bytes, 0, bytes.Length);
            // Chooses between binary and text: if the Base64 of the bytes contains neither '+' nor
            // "//", the file is re-read as text and that text is used instead.
            if (content.IndexOf("+") < 0 && content.IndexOf("//") < 0)
            {
                content = File.ReadAllText(sigPath);
            }
            content = content.Replace("----- BEGIN PKCS7 SIGNED -----", String.Empty);
            content = content.Replace("----- END PKCS7 SIGNED -----", String.Empty);
            content = content.Replace("\r\n", String.Empty);
            content = content.Replace("\r", String.Empty);
            // With the default true, the signature file is overwritten by the Base64 text, so
            // byte-level readers then need ConvertSigContentFromBase64String first.
            if (saveInBase64) File.WriteAllText(sigPath, content, Encoding.UTF8);
            return content;
        }

        /// <summary>
        /// Reverses the save above: strips the same armor and line breaks, and writes the decoded
        /// bytes back only if what remains passes IsBase64String.
        /// </summary>
        public static void ConvertSigContentFromBase64String(string sigPath)
        {
            string content = File.ReadAllText(sigPath);
            content = content.Replace("----- BEGIN PKCS7 SIGNED -----", String.Empty);
            content = content.Replace("----- END PKCS7 SIGNED -----", String.Empty);
            content = content.Replace("\r\n", String.Empty);
            content = content.Replace("\r", String.Empty);
            if (content.IsBase64String())
            {
                byte[] bytes = Convert.FromBase64String(content);
                File.WriteAllBytes(sigPath, bytes);
            }
        }

        public static SignInfoNew GetSignInfoBySigFile(string sigFilePath)
        {
            var result = new SignInfoNew();
            byte[] bytes = File.ReadAllBytes(sigFilePath);
            // Decode the message.
            ContentInfo contentInfo = new ContentInfo(bytes);
            SignedCms signedData = new SignedCms();
            signedData.Decode(contentInfo.Content);

            string ss = String.Empty;

            // Every signer writes into the same result, so with several signers the last one's
            // certificate data wins; SignTime stays null if no signer has a signing time.
            foreach (var signerInfo in signedData.SignerInfos)
            {
                // UseNewLines puts each subject part on its own line, so splitting on "\r\n"
                // yields the key=value items that SetSubj expects.
                string s = signerInfo.Certificate.SubjectName.Decode(X500DistinguishedNameFlags.UseNewLines);
                result.SetSubj(s.Split(new String[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries));
                result.CertSerial = signerInfo.Certificate.SerialNumber;
                result.CertValidFrom = signerInfo.Certificate.NotBefore;
                result.CertValidTo = signerInfo.Certificate.NotAfter;
                string[] ii = signerInfo.Certificate.IssuerName.Name.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                ss = GetCertIssuer(ii);
                result.CertIssuer = ss;

                foreach (var attr in signerInfo.SignedAttributes)
                {
                    if (attr.Oid.Value == CONST_Pkcs9SigningTime_Oid)
                    {
                        if (attr.Values.Count > 0 && attr.Values[0] is Pkcs9SigningTime st)
                        {
                            result.SignTime = st.SigningTime.ToLocalTime();
                        }
                    }
                }
            }
            return result;
        }


        public static string GetCertIssuer(string[] issuerStrings)
        {
            List<string> l = new List<string>(issuerStrings);
            StringBuilder sb = new StringBuilder();
            // Takes the first item whose lower-cased text contains "cn=" and appends the part
            // after its last '='. For example, "CN=Test CA, O=Org" splits into "CN=Test CA" and "
            // O=Org", which gives "Test CA, Org".
            string s1 = issuerStrings.FirstOrDefault(x => x.ToLower().Contains("cn="));
            if (s1 != null)
            {
                l.Remove(s1);
                sb.Append(s1.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault()+", ");
            }
            string s2 = issuerStrings.FirstOrDefault(x => x.ToLower().Contains("o="));
            if (s2 != null)
            {
                l.Remove(s2);
                sb.Append(s2.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault()+", ");
            }
            // Drops the ", " left after the last appended part.
            sb.Remove(sb.Length - 2, 2);
            sb.Replace("\"\"\"", "\"");
            sb.Replace("\"\"", "\"");
            return sb.ToString();
        }
    }
}
