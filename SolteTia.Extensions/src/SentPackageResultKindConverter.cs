/*
 * Exposes the captions of SentPackageResultKind, taken from
 * SentPackageResultKindExtensions._captions, as a read-only dictionary and a read-only caption
 * list, and maps a caption back to its enum value.
 */
using EdExtensions;
using SolteTia.Enums;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SolteTia.Extensions
{
    #region SentPackageResultKindConverter

    /// <summary>
    /// Преобразователь для SentPackageResultKind
    /// </summary>
    public static class SentPackageResultKindConverter
    {
        /// <summary>
        /// The static constructor runs before the first use of Pairs, Descriptions or ValueToKey,
        /// so both properties are always set when they are read.
        /// </summary>
        static SentPackageResultKindConverter()
        {
            Pairs = new ReadOnlyDictionary<SentPackageResultKind, string>(SentPackageResultKindExtensions._captions);
            Descriptions = SentPackageResultKindExtensions._captions.Select(x => x.Value).ToList().AsReadOnly();
        }

        /// <summary>
        /// Словарь возможных значений
        /// </summary>
        public static ReadOnlyDictionary<SentPackageResultKind, string> Pairs
        {
            get;
        }

        /// <summary>
        /// Возможные значения
        /// </summary>
        public static ReadOnlyCollection<string> Descriptions
        {
            get;
        }

        /// <summary>
        /// Получить по наименованию
        /// </summary>
        public static SentPackageResultKind ValueToKey(string value)
        {
            // Matching uses EqualsIgnoreCase. First throws InvalidOperationException when no
            // caption matches, and when captions repeat, the first pair in enumeration order wins.
            return Pairs.First(x => x.Value.EqualsIgnoreCase(value)).Key;
        }
    }

    #endregion
}
