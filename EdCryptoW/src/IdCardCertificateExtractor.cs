/*
 * Gets a certificate by signing a test string through the KP client, then imports it into the
 * Avest store, writes it to a .cer file, or both. ExtractAsync shows the import dialog and passes
 * its two checkbox states to ImportInternalAsync. Exceptions during the import are caught and
 * shown in message boxes instead of propagating.
 */
using EdCryptoW.CryptAPI.Avest;
using EdCryptoW.CryptAPI.KP;
using EdExtensions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EdCryptoW
{
    public static class IdCardCertificateExtractor
    {
        public static async Task ExtractAsync ()
        {
            var dlg = new CertificateImportDialog();
            var r = dlg.ShowDialog();
            // ShowDialog returns a nullable bool; both null and false skip the import.
            if (r.GetValueOrDefault())
            {
                await ImportInternalAsync(dlg.c1.IsChecked, dlg.c2.IsChecked);
            }
        }

        private static async Task ImportInternalAsync (bool? impCertToAvest, bool? impCertToFile)
        {
            try
            {
                KpChecker.CheckKP();
                // The signature is discarded; the call serves to get the certificate returned
                // alongside it in cokX509.
                var r = await KpClient.sign_kta_cms_async("test data string", false);
                // Success with an empty cok means no certificate came back, so the method returns
                // without any message.
                if (r.error == KpErrors.NO_ERROR_0 && string.IsNullOrEmpty(r.cok))
                {
                    return;
                }
                else if (r.error == KpErrors.PASSWORD_FIAL_25537)
                {
                    EdMessageBox.ShowWarning("Неверный пароль.", "Внимание");
                    return;
                }
                else if (r.error != KpErrors.NO_ERROR_0)
                {
                    EdMessageBox.ShowError(r.GetErrorStr(), "Ошибка");
                    return;
                }
                // Each checked target runs independently: Avest import first, then file export.
                if (impCertToAvest.Value)
                {
                    var ir = AvCertificates.ImportToAvest(r.cokX509.RawData);
                    if (ir == AvCmResult.AVCMR_OK)
                    {
                        EdMessageBox.ShowInfo("Импорт сертификата в хранилище текущего пользователя завершен успешно.", "Информация");
                    }
                    else if (ir == AvCmResult.AVCMR_ALREADY_EXISTS)
                    {
                        EdMessageBox.ShowWarning("Сертификат не добавлен, уже существует.", "Внимание");
                    }
                    else
                    {
                        EdMessageBox.ShowError(ir.ToString(), "Ошибка");
                    }
                }
                if (impCertToFile.Value)
                {
                    using (var dlg = new FolderBrowserDialog())
                    {
                        if (dlg.ShowDialog() == DialogResult.OK)
                        {
                            // The file is named by serial number, e.g. folder D:\out and serial
                            // 1A2B give D:\out\1A2B.cer; an existing file is overwritten.
                            var path = dlg.SelectedPath + "\\" + r.cokX509.SerialNumber + ".cer";
                            File.WriteAllBytes(path,  r.cokX509.RawData);
                            Process.Start(path);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The task still completes normally, so the caller never sees the exception.
                EdMessageBox.ShowError(ex.GetRootMessage(), "Ошибка");
                return;
            }
        }
    }
}
