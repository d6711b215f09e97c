/*
 * Signs files and reads data back out of PKCS#7 (CMS) signatures. SignFileAsync chooses the Avest
 * or the KP signer by the certificate kind and writes the signature to the data path plus ".p7s".
 * On success it decodes that file with SignedCms to get its PKCS#9 signing time. The other methods
 * also decode with SignedCms: one looks for the PKCS#7 data attribute, and one collects signer
 * certificate details into SignInfoNew. Two more rewrite a signature file between binary bytes and
 * armored Base64 text. SignedCms.Decode needs the binary encoding, so a file holding Base64 text
 * must be converted back before the byte-based readers see it.
 */
using EdCryptoW;
using EdCryptoW.CryptAPI.Avest;
using EdCryptoW.CryptAPI.KP;
using EdExtensions;
using SolteTia.Loggers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace SolteTia
{
    public static class SignUtils
    {
        /// <summary>
        /// Well-known PKCS#9 signingTime attribute OID; both readers of the signing time match
        /// signed attributes against it.
        /// </summary>
        private const string CONST_Pkcs9SigningTime_Oid = "1.2.840.113549.1.9.5";

        #region ПОДПИСАНИЕ

        /// <summary>
        /// Создать ЭЦП для файла.
        /// </summary>
        /// <param name="sok"></param>
        /// <param name="acs"></param>
        /// <param name="datFilePath"></param>
        /// <returns>путь к создынной подписи</returns>
        public static async Task<Tuple<string, DateTime, AvCmResultModel>> SignFileAsync(StdCert sok, AtrCert[] acs, string datFilePath)
        {
            // Stays DateTime.MinValue on every path except a successful sign.
            DateTime signTs = DateTime.MinValue;
            if (sok == null)
                throw new ArgumentNullException("sok");

            TraceLogger.Instance.Write($"Создание ЭЦП для '{datFilePath}' сертификатом '{sok.SerialNumber}'", "SignFileAsync");
            // Attribute certificates are only logged here and passed unchanged to the signer. acs
            // itself must not be null, because only sok is checked.
            if (acs.Length > 0)
            {
                foreach (AtrCert ac in acs)
                {
                    TraceLogger.Instance.Write($"Выбран атрибутный сертификат: '{ac.SerialNumber}'", "SignFileAsync");
                }
            }

            // Path.Combine with one argument returns it as is, so "report.xml" gives
            // "report.xml.p7s" beside the data file.
            string sigFilePath = Path.Combine(datFilePath + ".p7s");
            AvCmResultModel signResult;
            if (sok.Kind == StdCertKind.Avest)
            {
                // The Avest signer reports failure through its result code rather than by
                // throwing, so its outcome goes to the common check below.
                signResult = AvSigner.CreateSign4(datFilePath, sigFilePath, sok, acs);
            }
            else
            {
                try
                {
                    await KpSigner.CreateSignAsync(datFilePath, sigFilePath, sok, acs);
                    // The KP signer has no result code of its own, so a run that does not throw is
                    // turned into an acrOK result to share the success path.
                    signResult = new AvCmResultModel(AvCmResult.acrOK, IntPtr.Zero);
                }
                catch (Exception ex)
                {
                    ex.ShowError("Ошибка при подписании");
                    signResult = new AvCmResultModel(AvCmResult.acrPareslibNotAvailable, ex.GetRootMessage());
                    // Unlike the failure return at the end, this one carries the .p7s path, not
                    // null. Callers must therefore judge success by the result code, not by the
                    // path.
                    return new Tuple<string, DateTime, AvCmResultModel>(sigFilePath, signTs, signResult);    
                }
            }

            AvCmResultModel acrResult = signResult;
            if (signResult.Code == AvCmResult.acrOK)
            {
                // Reads the time back from the file just written. It throws if the signature has
                // no signing-time attribute, so a successful sign can still end in an exception.
                signTs = ExtractSignDateFromSig(sigFilePath);
                return new Tuple<string, DateTime, AvCmResultModel>(sigFilePath, signTs, acrResult);
            }
            return new Tuple<string, DateTime, AvCmResultModel>(null, DateTime.MinValue, acrResult);  
        }

        /// <summary>
        /// Получить в НАШЕ время дату формирования подписи из .sig файла
        /// </summary>
        /// <param name="sigPath"></param>
        /// <returns></returns>
        private static DateTime ExtractSignDateFromSig(string sigPath)
        {
            // ContentInfo built from bytes holds those same bytes as Content, so Decode gets the
            // raw file. A file already rewritten as Base64 text fails to decode here.
            byte[] bSigContent = File.ReadAllBytes(sigPath);
            ContentInfo ci = new ContentInfo(bSigContent);
            SignedCms signedCms = new SignedCms();
            signedCms.Decode(ci.Content);
            // Returns at the first signing-time attribute found, in signer order, converted from
            // the UTC value to the machine's local time.
            foreach (SignerInfo signerInfo in signedCms.SignerInfos)
            {
                foreach (CryptographicAttributeObject attribute in signerInfo.SignedAttributes)
                {
                    if (attribute.Oid.Value == CONST_Pkcs9SigningTime_Oid)
                    {
                        if (attribute.Values.Count > 0 && attribute.Values[0] is Pkcs9SigningTime dateTime)
                        {
                            return dateTime.SigningTime.ToLocalTime();
                        }
                    }
                }
            }

            throw new Exception("Дата/время не определены.");
        }

        #endregion ПОДПИСАНИЕ

        /// <summary>
        /// Проверяет, что ЭЦП содержит данные в формате PKCS7. Если в ЭЦП нет PKCS7 данных, то было произведено только внешнее подписание.
        /// </summary>
        /// <param name="pathToSig">Путь к ЭЦП</param>
        /// <returns></returns>
        public static bool IsSigContainsPkcs7Data(string pathToSig)
        {
            // Called with saveInBase64 false, so it changes nothing on disk; a binary or a
            // text-form signature both come back as bare Base64.
            string rText = CheckSigContentAndConvertToBase64(pathToSig, false);
            // Invalid Base64 makes FromBase64String throw a FormatException before any decoding
            // happens.
            byte[] bContent = Convert.FromBase64String(rText);
            if (bContent == null) throw new Exception("Не удалось извлечь содержимое ЭЦП из файла.");

            ContentInfo contentInfo = new ContentInfo(bContent);
            SignedCms signedCms = new SignedCms();
            signedCms.Decode(contentInfo.Content);

            if (signedCms.SignerInfos != null)
            {
                foreach (SignerInfo signerInfo in signedCms.SignerInfos)
                {
                    if (signerInfo.SignedAttributes != null)
                    {
                        foreach (CryptographicAttributeObject attribute in signerInfo.SignedAttributes)
                        {
                            // Well-known PKCS#7 "data" content type OID. A match in any signer's
                            // signed attributes is enough for true.
                            if (attribute.Oid.Value == "1.2.840.113549.1.7.1")
                                return true;                            
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same attribute search as the path overload, but on bytes that must already be binary
        /// DER. Base64 text is not accepted here.
        /// </summary>
        public static bool IsSigContainsPkcs7Data(byte[] sigBytes)
        {
            if (sigBytes == null) throw new Exception("Не удалось извлечь содержимое ЭЦП из файла.");

            ContentInfo contentInfo = new ContentInfo(sigBytes);
            SignedCms signedCms = new SignedCms();
            signedCms.Decode(contentInfo.Content);

            if (signedCms.SignerInfos != null)
            {
                foreach (SignerInfo signerInfo in signedCms.SignerInfos)
                {
                    if (signerInfo.SignedAttributes != null)
                    {
                        foreach (CryptographicAttributeObject attribute in signerInfo.SignedAttributes)
                        {
                            if (attribute.Oid.Value == "1.2.840.113549.1.7.1")
                                return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Проверять содержимое ЭЦП и конвертировать в Base64.
        /// </summary>
        /// <param name="sigPath"></param>
        public static string CheckSigContentAndConvertToBase64(string sigPath, bool saveInBase64 = true)
        {
            //конвертирование не обходимо для того, чтобы посмотреть в файле есть ли строка ----- BEGIN PKCS7 SIGNED -----
            //> в таком случаи было произведено только внешнее подписание
            byte[] outFile = File.ReadAllBytes(sigPath);  
            // Heuristic for the file's form: the raw bytes are Base64-encoded first. If that
            // string has neither '+' nor "//", the file is taken to be text already and is read as
            // text instead of the encoding.
            string base64 = Convert.ToBase64String(outFile, 0, outFile.Length, Base64FormattingOptions.None);
            if (base64.IndexOf("+") < 0 && base64.IndexOf("//") < 0)
                base64 = File.ReadAllText(sigPath);

            //обрабатываем результат:
            base64 = base64.Replace("----- BEGIN PKCS7 SIGNED -----", string.Empty);
            // Strips the armor lines and carriage returns. Bare "\n" characters stay in the
            // string.
            base64 = base64.Replace("----- END PKCS7 SIGNED -----", string.Empty);
            base64 = base64.Replace("\r\n", string.Empty);
            base64 = base64.Replace("\r", string.Empty); //для старых версий ключей-носителей, для ЭЦП сформированной ИПО БУ, но отправленной в ГК СОД Отчетность после доработки. Осталось 2 \r. pattern = "\r"
            
            //сохраняем результат. теперь в этом файле содержится строка формата Base64
            if (saveInBase64)
                File.WriteAllText(sigPath, base64, Encoding.UTF8);
            // With saveInBase64 true the file now holds this text, written by Encoding.UTF8, which
            // adds a byte order mark. Byte-based readers such as GetSignInfoBySigFile cannot
            // decode it until ConvertSigContentFromBase64String runs.
            return base64;
        }

        /// <summary>
        /// Reverse of the conversion above: it strips the armor and carriage returns, then
        /// overwrites the file with the decoded binary bytes. When the cleaned text fails
        /// IsBase64String, the file is left exactly as it was.
        /// </summary>
        public static void ConvertSigContentFromBase64String(string sigPath)
        {
            string base64 = File.ReadAllText(sigPath);

            //обрабатываем результат:
            base64 = base64.Replace("----- BEGIN PKCS7 SIGNED -----", string.Empty);
            base64 = base64.Replace("----- END PKCS7 SIGNED -----", string.Empty);
            base64 = base64.Replace("\r\n", string.Empty);
            base64 = base64.Replace("\r", string.Empty); //для старых версий ключей-носителей, для ЭЦП сформированной ИПО БУ, но отправленной в ГК СОД Отчетность после доработки. Осталось 2 \r. pattern = "\r"

            if (base64.IsBase64String())
            {
                byte[] bBase64 = Convert.FromBase64String(base64);
                File.WriteAllBytes(sigPath, bBase64);
            }
        }

        /// <summary>
        /// Expects a binary signature file, as the byte overload decodes it directly.
        /// </summary>
        public static SignInfoNew GetSignInfoBySigFile(string sigFilePath)
        {
            byte[] bSigContent = File.ReadAllBytes(sigFilePath);
            return GetSignInfoBySigFile(bSigContent);
        }

        /// <summary>
        /// Every signer in turn writes into the same result object, so with several signers the
        /// last one's certificate and time remain. Each signer's certificate must be embedded in
        /// the CMS, because its fields are read without a null check.
        /// </summary>
        public static SignInfoNew GetSignInfoBySigFile(byte[] sigContent)
        {
            SignInfoNew rResult = new SignInfoNew();
            ContentInfo contentInfo = new ContentInfo(sigContent);
            SignedCms signCms = new SignedCms();
            signCms.Decode(contentInfo.Content);

            string CertIssuer = string.Empty;
            foreach (SignerInfo signerInfo in signCms.SignerInfos)
            {
                string subj = signerInfo.Certificate.SubjectName.Decode(X500DistinguishedNameFlags.UseNewLines);
                // The subject is decoded one RDN per line, and those lines go to SetSubj as
                // separate parts.
                rResult.SetSubj(subj.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries));
                rResult.CertSerial = signerInfo.Certificate.SerialNumber;
                rResult.CertValidFrom = signerInfo.Certificate.NotBefore;
                rResult.CertValidTo = signerInfo.Certificate.NotAfter;
                // The issuer name is split on commas into parts such as "CN=…" and " O=…", which
                // GetCertIssuer reduces to a display string.
                string[] issuerStrings = signerInfo.Certificate.IssuerName.Name.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                CertIssuer = GetCertIssuer(issuerStrings);
                rResult.CertIssuer = CertIssuer;
                foreach (CryptographicAttributeObject attribute in signerInfo.SignedAttributes)
                {
                    if (attribute.Oid.Value == CONST_Pkcs9SigningTime_Oid) 
                    {
                        // Without a signing-time attribute, SignTime keeps whatever SignInfoNew
                        // sets by default.
                        if (attribute.Values.Count > 0 && attribute.Values[0] is Pkcs9SigningTime dateTime) 
                        {
                            DateTime utcTime = dateTime.SigningTime;
                            rResult.SignTime = utcTime.ToLocalTime();
                        }
                    }
                }
            }
            return rResult;
        }

        /// <summary>
        /// Builds "CN value, O value" from the issuer's comma-separated parts. For example
        /// {"CN=Test CA", " O=""Org""", " C=BY"} appends "Test CA, " and ""Org"", " and then trims
        /// the last ", ". Folding the doubled quotes gives Test CA, "Org". At least one CN or O
        /// part is required: with neither, the builder is empty and Remove throws.
        /// </summary>
        public static string GetCertIssuer(string[] issuerStrings)
        {
            List<string> list = new List<string>(issuerStrings);
            StringBuilder builder = new StringBuilder();
            string result;

            #region CN

            // The match is case-insensitive and takes the first part containing "cn=". Only the
            // text after the last '=' is kept, so a value that contains '=' is cut short.
            string сn = issuerStrings.FirstOrDefault(x => x.ToLower().Contains("cn="));
            if (сn != null)
            {
                list.Remove(сn);
                builder.Append(сn.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() + ", ");
            }

            #endregion CN

            #region O

            string o = issuerStrings.FirstOrDefault(x => x.ToLower().Contains("o="));
            if (o != null)
            {
                list.Remove(o);
                builder.Append(o.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() + ", ");
            }

            #endregion O

            #region Remove last trailing chars

            // Drops the ", " appended after the last value found.
            builder.Remove(builder.Length - 2, 2);
            // Triple quotes are folded before double quotes, so three quotes become one instead of
            // two.
            builder.Replace("\"\"\"", "\"");
            builder.Replace("\"\"", "\"");

            result = builder.ToString();

            #endregion Remove last trailing chars

            return result;
        }

    }
}
