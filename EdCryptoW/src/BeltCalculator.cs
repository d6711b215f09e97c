using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using EdExtensions;

namespace EdCryptoW
{
    /// <summary>
    /// Класс, содержащий в себе метод, вычисляющий BELT для переданных данных
    /// </summary>
    public static class BeltCalculator
    {
        /// <summary> 
        /// Строковый OID для определения BELT 
        /// </summary> 
        public const string BeltOid = "1.2.112.0.2.0.34.101.31.81";

        /// <summary> 
        /// Идентификатор провайдера
        /// </summary> 
        private const uint AvestProvType = 422;

        /// <summary> 
        /// Номер алгоритма для BELT 
        /// </summary> 
        private static uint BeltAlgId;

        /// <summary> 
        /// Статический конструктор, производит поиск алгоритма BELT, в случае успеха записывает его номер  в статическую  переменную
        /// </summary> 
        static BeltCalculator()
        {
            // Runs once per process; if the OID lookup fails, BeltAlgId stays 0 and every later
            // hash call passes 0 as the algorithm.
            FindBeltId();
        }

        /// <summary> 
        /// Метод, определяющий номер  алгоритма  BELTt 
        /// </summary> 
        private static void FindBeltId()
        {
            // ищем алгоритм 'BELT по его Oid 
            IntPtr pInfoBelt = Crypt32_dll.CryptFindOIDInfo((uint)CryptOidInfoKeyType.CRYPT_OID_INFO_OID_KEY, BeltOid, 0); // если успешно, то преобразуем  полученные данные в структуру 'CRYPT_OID_INFO' и получаем значение 'Algid' для алгоритма 'BELT'  
            if (pInfoBelt != IntPtr.Zero)
            {
                // Only Algid is taken from the structure; the pointer is not freed here.
                BeltAlgId = ((CRYPT_OID_INFO)System.Runtime.InteropServices.Marshal.PtrToStructure(pInfoBelt, typeof(CRYPT_OID_INFO))).Algid;
            }
        }

        /// <summary>
        /// Метод, вычисляющий BELT для переданной строки
        /// </summary>
        /// <param name="text">Строка, для которой вычисляется BELT</param>
        /// <returns>BELT для переданной строки</returns>
        public static string CalcBeltOfContent(string text)
        {
            // A GUID file name keeps concurrent calls from writing to the same file.
            string tempFilePath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.txt");
            // WriteAllText uses UTF-8 without BOM, so the hash covers the UTF-8 bytes of the text,
            // not its UTF-16 form.
            File.WriteAllText(tempFilePath, text);
            string res = CalcBeltOfFile(tempFilePath);
            try
            {
                // Delete failures are ignored because the hash is already computed.
                File.Delete(tempFilePath);
            }
            catch
            {
            }
            return res;
        }

        /// <summary>
        /// Метод, вычисляющий BELT для переданных строк
        /// </summary>
        /// <param name="strings">Строки, для которых вычисляется BELT</param>
        /// <returns>BELT для переданных строк</returns>
        public static string CalcBeltOfContent(IEnumerable<string> strings)
        {
            // A fixed file name is used, so any existing file with that name is removed first.
            string tempFilePath = Path.Combine(Path.GetTempPath(), "hashes.txt");
            if (File.Exists(tempFilePath))
            {
                File.Delete(tempFilePath);
            }
            // Strings are joined with no separator, so "ab","c" and "a","bc" give the same hash.
            File.WriteAllText(tempFilePath, string.Concat(strings));
            string res = CalcBeltOfFile(tempFilePath);
            File.Delete(tempFilePath);
            return res;
        }

        /// <summary> 
        /// Получение BELT для заданного файла 
        /// </summary> 
        /// <param name="filePath">Путь к файлу для которого надо посчитать BELT</param> 
        /// <returns>BELT для файла</returns> 
        public static string CalcBeltOfFile(string filePath)
        {
            if (!File.Exists(filePath))
                throw new FileNotFoundException("Файл '" + filePath + "'  не найден.");
            string result = string.Empty;
            IntPtr hProv = IntPtr.Zero;
            IntPtr hHash = IntPtr.Zero;
            try
            {
                // CRYPT_VERIFYCONTEXT needs no key container, which is enough for hashing.
                if (!Advapi32_dll.CryptAcquireContext(ref hProv, string.Empty, string.Empty, AvestProvType, (uint)DwFlags.CRYPT_VERIFYCONTEXT))
                {
                    // Every provider failure returns an empty string; the value returned is fixed
                    // before the finally block runs.
                    return result;
                }
                // создает объект Hash и инициализирует его 
                if (!Advapi32_dll.CryptCreateHash(hProv, BeltAlgId, IntPtr.Zero, 0, ref hHash))
                {
                    return result;
                }
                // создает поток из файла 
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                using (BinaryReader br = new BinaryReader(fs, new ASCIIEncoding()))
                {
                    // буфер в котором будут записываться значения 
                    const int read_block_size = 32768;   // 32 Kb 
                    // читаем функцией ReadBytes поток попросту в байты 
                    byte[] b = br.ReadBytes(read_block_size); // читаем блоками по read_block_size и обрабатываем 
                    // ReadBytes returns an empty array at end of stream, which ends the loop; an
                    // empty file hashes no data.
                    while (b.Length > 0)
                    {
                        // обновляет состояния объекта Hash так, как будто это данные 
                        if (!Advapi32_dll.CryptHashData(hHash, b, (uint)b.Length, 0))
                        {
                            return result;
                        }
                        // читаем следующую порцию данных 
                        b = br.ReadBytes(read_block_size);
                    }
                } // создаем буфер под лист байт 
                // BELT produces a 32-byte hash, printed as 64 uppercase hex characters with dashes
                // removed.
                byte[] bHash = new byte[32];
                uint dwHash = 32; // получаем значение вычисленного хэша
                if (!Advapi32_dll.CryptGetHashParam(hHash, (uint)ProvParam.HP_HASHVAL, bHash, ref dwHash, 0))
                {
                    return result;
                }
                //преобразуем результат в строку
                result = BitConverter.ToString(bHash)?.Replace("-", "").ToUpper();
                return result;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                // The last Win32 error is read before the release calls below can change it.
                string e = ProcessLastError();
                if (!string.IsNullOrEmpty(e) && string.IsNullOrEmpty(result))
                    result = e;
                //освобождаем ресурсы
                if (hHash != IntPtr.Zero)
                {
                    // The hash object is destroyed before the context that created it is released.
                    Advapi32_dll.CryptDestroyHash(hHash);
                }
                //освобождение криптопровайдеру
                if (hProv != IntPtr.Zero)
                {
                    Advapi32_dll.CryptReleaseContext(hProv, 0);
                }
            }
        }

        /// <summary> 
        /// Получение BELT для байтового представления данных 
        /// </summary> 
        /// <param name="buff">Байты данных</param> 
        /// <returns>BELT для байтового представления данных</returns> 
        public static string CalcBeltOfBytes(byte[] buff)
        {
            string result = string.Empty;
            IntPtr hProv = IntPtr.Zero;
            IntPtr hHash = IntPtr.Zero;
            try
            {
                if (!Advapi32_dll.CryptAcquireContext(ref hProv, string.Empty, string.Empty, AvestProvType, (uint)DwFlags.CRYPT_VERIFYCONTEXT))
                {
                    return result;
                }
                // создает объект Hash и инициализирует его 
                if (!Advapi32_dll.CryptCreateHash(hProv, BeltAlgId, IntPtr.Zero, 0, ref hHash))
                {
                    return result;
                }
                // обновляет состояния объекта Hash так, как будто это данные 
                if (!Advapi32_dll.CryptHashData(hHash, buff, (uint)buff.Length, 0))
                {
                    return result;
                }
                // создаем буфер под лист байт 
                byte[] bHash = new byte[32];
                uint dwHash = 32; // получаем значение вычисленного хэша
                // Same 32-byte buffer as for files, giving 64 hex characters.
                if (!Advapi32_dll.CryptGetHashParam(hHash, (uint)ProvParam.HP_HASHVAL, bHash, ref dwHash, 0))
                {
                    return result;
                }
                //преобразуем результат в строку
                result = BitConverter.ToString(bHash)?.Replace("-", "").ToUpper();
                return result;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                string e = ProcessLastError();
                if (!string.IsNullOrEmpty(e) && string.IsNullOrEmpty(result))
                    result = e;
                //освобождаем ресурсы
                if (hHash != IntPtr.Zero)
                {
                    Advapi32_dll.CryptDestroyHash(hHash);
                }
                //освобождение криптопровайдеру
                if (hProv != IntPtr.Zero)
                {
                    Advapi32_dll.CryptReleaseContext(hProv, 0);
                }
            }
        }

        /// <summary>  
        /// Получение последней ошибки криптопровайдера  
        /// </summary>  
        /// <returns>Получение последней ошибки криптопровайдера</returns>  
        private static string ProcessLastError()
        {
            try
            {
                int LastErr = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                // Zero means no error was recorded, and null is returned so callers keep their own
                // result.
                if (LastErr == 0)
                    return null;
                StringBuilder sb = new StringBuilder(256);
                Kernel32_dll.FormatMessage(FormatMessageFlag.FORMAT_MESSAGE_ALLOCATE_BUFFER | FormatMessageFlag.FORMAT_MESSAGE_FROM_SYSTEM | FormatMessageFlag.FORMAT_MESSAGE_IGNORE_INSERTS, IntPtr.Zero, LastErr, 0, out sb, sb.Capacity, IntPtr.Zero);
                return sb.ToString().Trim();
            }
            catch (Exception e)
            {
                // Formatting errors are turned into text so this method never throws from a
                // finally block.
                return e.Message;
            }
        }

        /// <summary>
        /// Проверка BELT файла с предоставленным BELT
        /// </summary>
        /// <param name="filePath">Путь к файлу файла</param>
        /// <param name="hashForCompare">BELT для проверки</param>
        /// <returns>true, если BELT файла равен предоставленному BELT, иначе false</returns>
        public static bool CheckHashOfFile(string filePath, string hashForCompare)
        {
            // Ordinal, case-sensitive comparison: the computed hash is uppercase, so a lowercase
            // expected hash gives false.
            if (CalcBeltOfFile(filePath).Equals(hashForCompare))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Проверка BELT строки с предоставленным BELT
        /// </summary>
        /// <param name="content">Строка строки</param>
        /// <param name="hashForCompare">BELT для проверки</param>
        /// <returns>true, если BELT строки равен предоставленному BELT, иначе false</returns>
        public static bool CheckHashContent(string content, string hashForCompare)
        {
            // The text is hashed through a temporary UTF-8 file, so the expected hash must be of
            // those bytes.
            if (CalcBeltOfContent(content).Equals(hashForCompare))
            {
                return true;
            }
            return false;
        }
    }
}
