/*
 * Turns the text lines of an Avest signature check into a display model of signer, signing time
 * and two result strings. CreateModelFromAvestAnswer scans the lines by substring in a fixed order
 * of cases. It sets IsHaveErrors for every outcome except a valid signature with a valid
 * certificate. GetCertificateFioAndDateFromAnswer pulls out the signing time and the owner's name
 * parts, falling back to the current time and an empty owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EdDelo;
using SolteTia.Constants;
using SolteTia.Enums;
using SolteTia.Extensions;

namespace SolteTia.TelleNor
{
    public sealed class CheckSignatureModel
    {
        public EdsTypeKind EdsTypeKind { get; set; } = EdsTypeKind.Avest;
        /// <summary>
        /// Evaluated for each instance at construction, so a date that was not parsed shows the
        /// creation time.
        /// </summary>
        public DateTime Date { get; set; } = (DateTime.Now);
        public string EDSowner { get; set; } = "";
        public string EDSCheckResult { get; set; } = "";
        public string CertificateCheckResult { get; set; } = "";
        public bool IsHaveErrors { get; set; } = false;

#region AVEST
        public static CheckSignatureModel CreateModelFromAvestAnswer(List<string> answer)
        {
            var model = new CheckSignatureModel();
            model.EdsTypeKind = EdsTypeKind.Avest;
            GetCertificateFioAndDateFromAnswer(answer, out string owner, out DateTime date);
            model.Date = date;
            model.EDSowner = owner;
            // The checks run in order and the first match wins. A format error outranks
            // everything, and when both certificate phrases are present the invalid-certificate
            // branch is taken before the valid one.
            if (SearchAttribute(answer, "Неверный формат") != null)
            {
                model.EDSCheckResult = ("Неверный формат");
                model.CertificateCheckResult = ("Неверный формат");
                model.IsHaveErrors = true;
            }
            else if (SearchAttribute(answer, "Подпись под сообщением неверна") != null)
            {
                model.EDSCheckResult = ("Подпись неверна");
                model.CertificateCheckResult = ("Не проверялась");
                model.IsHaveErrors = true;
            }
            else if (SearchAttribute(answer, "ЭЦП сообщения верна") != null &&
                SearchAttribute(answer, "Сертификат не действителен") != null)
            {
                model.EDSCheckResult = ("Подпись верна");
                model.CertificateCheckResult = ("Сертификат не действителен");
                model.IsHaveErrors = true;
            }
            else if (SearchAttribute(answer, "ЭЦП сообщения верна") != null &&
                SearchAttribute(answer, "Сертификат действителен") != null)
            {
                model.EDSCheckResult = ("Подпись верна");
                model.CertificateCheckResult = ("Сертификат действителен");
                model.IsHaveErrors = false;
            }
            else
            {
                // An answer that matches none of the known phrases, including an empty list, is
                // reported as a check error.
                model.EDSCheckResult = ("Ошибка проверки");
                model.CertificateCheckResult = ("Ошибка проверки");
                model.IsHaveErrors = true;
            }
            return model;
        }

        private static string SearchAttribute(List<string> answer, string attribute)
        {
            // Matches the phrase anywhere in a line and returns the first matching line, or null.
            return answer.Where(x => x.Contains(attribute)).FirstOrDefault();
        }

        public static void GetCertificateFioAndDateFromAnswer(List<string> avestAnswer, out string owner, out DateTime date)
        {
            string dateStr = avestAnswer.Where(x => x.Contains("Дата/время подписи:")).FirstOrDefault();
            if (dateStr != null)
            {
                try
                {
                    // Cuts the prefix length from the start of the line, so the label must open
                    // the line. Any text in front of it makes the conversion fail, and the catch
                    // then uses the current time.
                    dateStr = dateStr.Substring("Дата/время подписи: ".Length);
                    // Convert.ToDateTime parses with the current culture, so the accepted date
                    // format depends on the machine's settings.
                    date = Convert.ToDateTime(dateStr);
                }
                catch
                {
                    date = DateTime.Now;
                }
            }
            else date = DateTime.Now;
            string str = avestAnswer.Where(x => x.Contains("Субъект:")).FirstOrDefault();
            if (str != null)
            {
                // Example: "Субъект: CN=X, OID.1=A, OID.2=B" keeps the two OID pieces and gives
                // the owner "A B " with a trailing space; pieces without "OID", such as CN, are
                // skipped.
                IEnumerable<string> words = str.Split(',').Where(x => x.Contains("OID"));
                var sb = new StringBuilder();
                foreach (string w in words)
                {
                    // Only the text between the first and second '=' is kept, and a piece with no
                    // '=' adds nothing.
                    string[] s = w.Split('=');
                    if (s.Length > 1)
                    {
                        sb.Append(s[1] + " ");
                    }
                }

                owner = sb.ToString();
            }
            else owner = "";
        }

#endregion
    }
}
