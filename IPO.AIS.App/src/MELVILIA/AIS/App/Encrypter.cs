/*
 * Turns a password into a Base64 string and back with AES, using a 32-byte key derived from fixed
 * text by PBKDF2, so the program can read what it wrote. Encrypt puts a fresh random vector in
 * front of the cipher text, and Decript reads that prefix back before decrypting the rest.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SolteTia.LG
{
    /// <summary>
    /// Шифрование паролей, хранимых в INI-файле программы (AES-256, ключ программы, случайный вектор в начале результата)
    /// </summary>
    public static class Encrypter
    {
        private static readonly byte[] _salt = Encoding.UTF8.GetBytes("IPO.AIS.App.IniSettings");

        /// <summary>
        /// Each call builds a new Rfc2898DeriveBytes with 10000 iterations. With fixed inputs it
        /// yields the same 32 bytes every time, which is the key size AES-256 needs.
        /// </summary>
        private static byte[] Key()
        {
            using (var derive = new Rfc2898DeriveBytes("IPO.AIS.App", _salt, 10000))
                return derive.GetBytes(32);
        }

        /// <summary>
        /// Зашифрованная строка в Base64
        /// </summary>
        public static string Encrypt(string text)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key();
                aes.GenerateIV();
                using (var output = new MemoryStream())
                {
                    // The vector is written before the CryptoStream opens, so it lands unencrypted
                    // as the first 16 bytes. For a 5-byte password, padding adds one 16-byte
                    // block, giving 32 bytes before Base64.
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
                        crypto.Write(bytes, 0, bytes.Length);
                    }
                    return Convert.ToBase64String(output.ToArray());
                }
            }
        }

        /// <summary>
        /// Расшифровка строки, полученной Encrypt; пустая строка - пустой пароль. Чужие данные - исключение
        /// </summary>
        public static string Decript(string encrypted)
        {
            if (string.IsNullOrEmpty(encrypted))
                return string.Empty;
            // Text that is not valid Base64 makes FromBase64String throw FormatException.
            byte[] data = Convert.FromBase64String(encrypted);
            using (var aes = Aes.Create())
            {
                if (data.Length <= aes.IV.Length)
                    throw new CryptographicException("Строка не является зашифрованным паролем.");
                aes.Key = Key();
                var iv = new byte[aes.IV.Length];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    byte[] plain = decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }
    }
}
