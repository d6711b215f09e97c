/*
 * Reports whether a base64-encoded CMS signed message carries a particular signed attribute. The
 * string is decoded and passed to SignedCms.Decode, and every signer's signed attributes are
 * scanned for an OID equal to the constant; the first hit returns true.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace EdCryptoW.CryptAPI.CAPI
{
    public sealed class EdsContentParser
    {
        /// <summary>
        /// Invalid base64 throws FormatException and bytes that are not a CMS message throw
        /// CryptographicException before any scan; a message with no signers or no signed
        /// attributes returns false.
        /// </summary>
        public static bool IsEdsContainsEosMultiAttr(string sigInBase64)
        {
            var bytesOfSignature = Convert.FromBase64String(sigInBase64);
            
            // Error checking.
            if (bytesOfSignature == null)
            {
                throw new Exception("Не удалось извлечь содержимое ЭЦП из файла.");
            }

            // Construct a ContentInfo class, then use it to create the SignedCms object
            // that we will analyze.
            ContentInfo signedCmsAsContentInfo = new ContentInfo(bytesOfSignature);

            SignedCms signedCms = new SignedCms();

            signedCms.Decode(signedCmsAsContentInfo.Content);

            if (signedCms.SignerInfos != null)
            {
                SignerInfoEnumerator signerInfoEnumerator = signedCms.SignerInfos.GetEnumerator();
                while (signerInfoEnumerator.MoveNext())
                {
                    SignerInfo signerInfo = signerInfoEnumerator.Current;
                    if (signerInfo.SignedAttributes != null)
                    {
                        CryptographicAttributeObjectEnumerator attrib = signerInfo.SignedAttributes.GetEnumerator();
                        while (attrib.MoveNext())
                        {
                            // Compares the dotted OID text exactly, so only this one attribute
                            // type counts.
                            if (attrib.Current.Oid.Value == "1.2.840.113549.1.7.1")
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
    }
}
