/*
 * Detects and drives the locally installed client application used for ID-card signing.
 * KpProcessLogic finds its process, install directory (through the Uninstall registry entries) and
 * ini settings to build a KpDetails. KpChecker turns that snapshot plus the smart-card terminal
 * state into KpNotReadyException messages. KpSigner reads a data file, asks KpClient for a CMS
 * signature, writes it to the signature path and re-parses it to compare certificates with the one
 * the user picked, while KpErrorsExtensions supplies texts for error codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EdExtensions;
using Microsoft.Win32;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net.Http;
using System.Windows.Forms;
using EdCryptoW.CryptAPI.Avest;

namespace EdCryptoW.CryptAPI.KP
{
    /// <summary>
    /// возвращается при ошибке
    /// </summary>
    public sealed class ErrorResponse
    {
        /// <summary>
        /// Read from a failed reply body; KpClient treats 804 as "no result" and turns any other
        /// value into an exception.
        /// </summary>
        public int error { get; set; }
    }

    public static class KpChecker
    {
        /// <summary>
        /// Checks run in a fixed order and stop at the first failure: client found, device set to
        /// IdCard, configured reader among the connected readers, then a card in that reader. It
        /// returns normally only when all of them pass.
        /// </summary>
        public static void CheckKP()
        {
            var kpDetails = KpProcessLogic.GetDetails();

            if (!kpDetails.IsRunning)
                throw new KpNotReadyException("Необходимо запустить NT Client Software.");

            if (kpDetails.Device != KpDeviceKind.IdCard)
                throw new KpNotReadyException("Необходимо настроить NT Client Software на использование ID-карты.");
            else
            {
                using (var terminal = new EdSmartTerminal())
                {
                    // ReaderName is the text from the [IdCard] section of the client's ini file,
                    // matched against the terminal's reader list as written.
                    if (terminal.ConnectedReaders.Contains(kpDetails.ReaderName) == false)
                        throw new KpNotReadyException("Считыватель ID-карт " + kpDetails.ReaderName + " не подключен.");
                    else
                    {
                        if (terminal.IsCardInReader(kpDetails.ReaderName) == false)
                            throw new KpNotReadyException("Вставьте ID-карту в считыватель.");
                    }

                    terminal.ReleaseContext();
                }
            }
        }
    }

    /// <summary>
    /// Has an internal constructor, so only this assembly raises it; callers can catch this type to
    /// separate readiness problems from signing errors.
    /// </summary>
    public sealed class KpNotReadyException : Exception
    {
        internal KpNotReadyException(string text) : base(text) { }
    }

    /// <summary>
    /// общие ошибки касающиеся КП
    /// </summary>
    public static class KpErrorsExtensions
    {
        #region errors 
        /// <summary>
        /// словарик с текстами ошибок
        /// </summary>
        private static readonly Dictionary<KpErrors, string> _descriptions;

        /// <summary>
        /// Runs once before first use and fills the description table for every lookup below.
        /// </summary>
        static KpErrorsExtensions()
        {
            EdEnumExtensions.FillPairs<KpErrors>(ref _descriptions);
        }
        #endregion

        /// <summary>
        /// строка с описанием
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static string GetDescriptionV2(this KpErrors source)
        {
            // Any failure of the lookup, such as a value with no entry, falls back to the
            // unknown-error text with the value formatted by name or number.
            try
            {
                return _descriptions[source];
            }
            catch
            {
                return string.Format("Неизвестная ошибка {0}", source);
            }
        }
    }

    public static class KpProcessLogic
    {
        #region private

        /// <summary>
        /// Searches the current-user hive first and the local machine only when that returns null.
        /// Only a non-empty path to an existing directory is returned, otherwise null; a user-hive
        /// match without InstallLocation gives an empty string, which is not null, so the machine
        /// hive is then not searched.
        /// </summary>
        private static string FindNtClientDirectory()
        {
            string directory;
            directory = FindInBrach(Registry.CurrentUser);
            if (directory == null)
                directory = FindInBrach(Registry.LocalMachine);

            if (string.IsNullOrEmpty(directory) == false && Directory.Exists(directory))
                return directory;
            else
                return null;


        }

        /// <summary>
        /// Scans the Uninstall subkeys of the given hive for a DisplayName matching the client name
        /// through EqualsIgnoreCase and returns its InstallLocation, or an empty string when that
        /// value is absent. It returns null when the key is missing or nothing matches, and any
        /// exception is shown in an error box before returning what was found so far.
        /// </summary>
        private static string FindInBrach(RegistryKey rk)
        {
            string directory = null;
            try
            {
                const string sk = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

                using (var key = rk.OpenSubKey(sk))
                {
                    // A missing Uninstall key becomes an empty array, so the loop does not run and
                    // null is returned.
                    foreach (var innerKey in key?.GetSubKeyNames() ?? new string[0])
                    {
                        using (var k2 = key.OpenSubKey(innerKey))
                        {
                            if ((k2.GetValue("DisplayName")?.ToString() ?? string.Empty).EqualsIgnoreCase("nt client software"))
                            {
                                directory = k2.GetValue("InstallLocation")?.ToString() ?? string.Empty;
                                // Stops at the first matching entry, so later duplicates are
                                // ignored.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EdMessageBox.ShowError(ex.Message, "Поиск NTClientSoftware");
            }
            return directory;
        }

        #endregion private

        /// <summary>
        /// Builds the snapshot CheckKP relies on: process present, install directory, then the
        /// device and reader from the ini file.
        /// </summary>
        public static KpDetails GetDetails()
        {
            // The first process with this name is used; with none, the details report not running.
            var clientApp = System.Diagnostics.Process.GetProcessesByName("ntclientsoftware")?.FirstOrDefault();
            
            if (clientApp == null)
                return new KpDetails(false, KpDeviceKind.Unknoun, string.Empty);


            var appDir = FindNtClientDirectory();

            // Even with the process running, no install directory gives IsRunning false, so
            // CheckKP reports that the client must be started.
            if (string.IsNullOrEmpty(appDir))
                return new KpDetails(false, KpDeviceKind.Unknoun, string.Empty);

            var iniPath = Path.Combine(appDir, @"config", "NTClientSoftware.ini");
            var iniFile = EdExtensions.IniParser.Parse(iniPath);

            // LINQ First throws InvalidOperationException when no section matches, so an ini file
            // without [last_token] or [IdCard] fails here instead of yielding Unknoun.
            var ltSection = iniFile.Sections.First(x => x.Caption.EqualsIgnoreCase("[last_token]"));
            var ltDevice = ltSection.Values["name"];

            var device = KpDeviceKind.Unknoun;
            // The name is trimmed and lower-cased before matching, so " ID_Card " maps to IdCard;
            // any other name stays Unknoun.
            switch (ltDevice.Trim().ToLower())
            {
                case "avpass":
                    device = KpDeviceKind.AvPass;
                    break;
                case "id_card":
                    device = KpDeviceKind.IdCard;
                    break;
            }

            var idcSection = iniFile.Sections.First(x => x.Caption.EqualsIgnoreCase("[IdCard]"));
            var idReader = idcSection.Values["reader"];

            // IsRunning is true here even when the device stays Unknoun; CheckKP rejects that
            // through the device check.
            return new KpDetails(true, device, idReader);
        }
    }

    /// <summary>
    /// Value snapshot returned by GetDetails; its fields are public and can be changed by holders
    /// of a copy.
    /// </summary>
    public struct KpDetails
    {
        public bool IsRunning;
        public KpDeviceKind Device;
        public string ReaderName;

        internal KpDetails(bool isRunning, KpDeviceKind device, string readerName)
        {
            this.IsRunning = isRunning;
            this.Device = device;
            this.ReaderName = readerName;
        }
    }

    public static class KpSigner
    {
        /// <summary>
        /// A null or empty signature (NO_ERROR_0 without sig, or a cancelled password entry) leaves
        /// any existing signature file untouched and returns quietly. When attribute certificates
        /// are given, only atrCerts[0] is sent.
        /// </summary>
        public static async Task CreateSignAsync(string datFilePath, string sigFilePath, StdCert sok, AtrCert[] atrCerts)
        {
            string signResponseStr;
            if (atrCerts.Length == 0)//без атрибутных сертификатов
            {
                signResponseStr = await CreateSignInternalAsync(datFilePath);
            }
            else//с атрибутными сертификатами
            {
                signResponseStr = await CreateSignWithACsInternalAsync(datFilePath, atrCerts[0]);
            }


            // The previous signature is removed and replaced only once a new one exists.
            if(string.IsNullOrEmpty(signResponseStr) == false)
            {
                //удаляем предыдущую подпись
                if (File.Exists(sigFilePath))
                    File.Delete(sigFilePath);

                //записываем новою
                File.WriteAllBytes(sigFilePath, Convert.FromBase64String(signResponseStr));




                // Re-reads the written file together with the data to learn which certificate and
                // attribute certificates actually signed; only the first signer's first
                // certificate is examined.
                var parsed = CryptAPI.Avest.PkcsMessageParser.ParseFromFile(datFilePath, sigFilePath, AvCmVerifySignFlag.DEFAULT);

                //проверка СЕРИЙНОГО номера
                foreach(var acCert in parsed.Signs[0].Certs[0].AttribCertificates)
                {
                    // Each attribute certificate must name the chosen certificate's serial as its
                    // base; the first mismatch deletes the signature and ends without asking the
                    // user.
                    if(acCert.BaseSerial != sok.SerialNumber)
                    {
                        EdMessageBox.ShowError("При подписании были использованы атрибутные сертификаты не предназначенные для сертификата ID-карты", "Ошибка");
                        File.Delete(sigFilePath);
                        return;
                    }
                }


                //проверка всего сертификата
                if (sok.SerialNumber.Equals(parsed.Signs[0].Certs[0].SerialNumber) == false)
                {
                    // The card's certificate differs from the chosen one, so the user decides:
                    // declining deletes the file, agreeing keeps it.
                    if (EdMessageBox.IsAgree("Сертификат на ID-карте:\r\n\r\n'" + parsed.Signs[0].Certs[0].HolderName + "'\r\n\r\nне соответствует сертификату, выбранному для подписания:\r\n\r\n'" + sok.HolderName + "'\r\n\r\nСохранить подпись, созданную с использованием сертификата с ID-карты?", "Запрос", MessageBoxIcon.Question) == false)
                    {
                        File.Delete(sigFilePath);
                    }
                }
                
            } 
        }

        /// <summary>
        /// Returns the base64 signature string without writing a file or comparing certificates, or
        /// null when nothing was produced.
        /// </summary>
        public static async Task<string> CreateSignDirectAsync(string datFilePath)
        {
            return await CreateSignInternalAsync(datFilePath);
        }

        private static async Task<string> CreateSignInternalAsync(string datFilePath)
        {
            // The whole file is read into memory and sent base64-encoded; ProcessResponse picks
            // the result out of the reply.
            var resp = await KpClient.sign_kta_cms_async(Convert.ToBase64String(File.ReadAllBytes(datFilePath)), isDetached: false);
            string final = null;
            final = ProcessResponse(resp);
            return final;
        }




        private static async Task<string> CreateSignWithACsInternalAsync(string datFilePath, AtrCert atrCert)
        {
            var dataToSignBase64 = Convert.ToBase64String(File.ReadAllBytes(datFilePath));
            // The attribute certificate's raw bytes are base64-encoded and sent as the AC field.
            var atrCertB64 = Convert.ToBase64String(atrCert.Blob);

            var resp = await KpClient.sign_kta_cms_ac_async(dataToSignBase64, atrCertB64, isDetached: false);
            string final = null;
            final = ProcessResponse(resp);
            return final;
        }

        /// <summary>
        /// A non-empty sig is returned whatever the error code. Without one, NO_ERROR_0 and
        /// PASSWORD_ENTRY_CANCELED give null, so the caller writes nothing. Any other code throws
        /// with the description and numeric code from GetErrorStr.
        /// </summary>
        private static string ProcessResponse(Sign_Kta_Cms_Response signResponse)
        {
            if (signResponse == null)
            {
                return null;
            }
            else
            {
                if (string.IsNullOrEmpty(signResponse.sig) == false)
                {
                    return signResponse.sig;
                }
                else
                {
                    switch (signResponse.error)
                    {
                        case KpErrors.NO_ERROR_0:
                            return null;
                        case KpErrors.PASSWORD_ENTRY_CANCELED:
                            return null;
                        default:
                            throw new Exception(signResponse.GetErrorStr());
                    }


                }                
            }            
        }
    }
}
