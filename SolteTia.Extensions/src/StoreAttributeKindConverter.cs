/*
 * Converts between StoreAttributeKind and its captions from
 * StoreAttributeKindExtensions._captions, and parses a storage-term string into a kind and a term.
 * TryParse checks keywords before digits, so a keyword decides the kind even when the string also
 * contains a number.
 */
using SolteTia.Enums;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace SolteTia.Extensions
{
    /// <summary>
    /// Преобразователь для <see cref="StoreAttributeKind"/>
    /// </summary>
    public static class StoreAttributeKindConverter
    {
        /// <summary>
        /// Возвращает все возможные варианты
        /// </summary>
        public static string[] GetCaptions()
        {
            return StoreAttributeKindExtensions._captions.Values.ToArray();
        }

        /// <summary>
        /// Получить по наименованию
        /// </summary>
        public static StoreAttributeKind GetByCaption(string caption)
        {
            // The comparison is exact and case-sensitive, and First throws
            // InvalidOperationException when no caption matches.
            return StoreAttributeKindExtensions._captions.First(x => x.Value == caption).Key;
        }

        /// <summary>
        /// At most nine digits fit below int.MaxValue, so the match converts to an int without
        /// overflow. A longer run is split, so for "1234567890" the first match is "123456789".
        /// </summary>
        private static Regex num = new Regex(@"\d{1,9}");

        /// <summary>
        /// Попытаться распарсить время хранения
        /// </summary>
        /// <param name="deloStorageString">Строчка с временем хранения</param>
        /// <param name="storeAttribute">Тип хранения</param>
        /// <param name="storeTime">Время хранения</param>
        public static bool TryParse(string deloStorageString, out StoreAttributeKind? storeAttribute, out int? storeTime)
        {
            // Both outputs are cleared first, so every false return leaves them null.
            storeAttribute = null;
            storeTime = null;
            if (string.IsNullOrEmpty(deloStorageString))
                return false;

            try
            {
                // Permanent keywords are tested before personnel ones, so a string containing both
                // gives PERMANENT with a term of 0.
                if (deloStorageString.ToLower().Contains("пост") || deloStorageString.ToLower().Contains("пх"))
                {
                    storeAttribute = StoreAttributeKind.PERMANENT;
                    storeTime = 0;
                    return true;
                }

                // Personnel-file strings get BY_STAFF with a fixed term of 75.
                if (deloStorageString.ToLower().Contains("лич") || deloStorageString.ToLower().Contains("сост") || deloStorageString.ToLower().Contains("лс"))
                {
                    storeAttribute = StoreAttributeKind.BY_STAFF;
                    storeTime = 75;
                    return true;
                }

                if (num.IsMatch(deloStorageString))
                {
                    // Only the first digit run counts, so "3 or 5" gives 3 and then END_OF_NEED.
                    var res = TryGetStorageTime(deloStorageString);
                    if (res.HasValue)
                    {
                        // Terms are capped at 99, so "150" gives 99 with TEMPORARY; "10" gives
                        // END_OF_NEED, "11" gives TEMPORARY.
                        storeTime = res > 99 ? 99 : res;
                        storeAttribute = storeTime.Value <= 10 ? StoreAttributeKind.END_OF_NEED : StoreAttributeKind.TEMPORARY;
                        return true;
                    }
                }
                return false;
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }
        private static int? TryGetStorageTime(string deloStorageString)
        {
            if (!num.IsMatch(deloStorageString))
                return null;

            var matches = num.Matches(deloStorageString);

            // The match is taken as the term, so for "10 лет" this returns 10.
            return Convert.ToInt32(matches[0].Value);
        }
    }
}
