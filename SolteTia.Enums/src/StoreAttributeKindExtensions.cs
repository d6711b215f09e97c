/*
 * Gives each StoreAttributeKind two strings, a caption and a short storage code. Both come from
 * dictionaries the static constructor fills once, and GetCaption and GetStorageCodeV2 each read
 * one of them.
 */
using System.Collections.Generic;

namespace SolteTia.Enums
{
    public static class StoreAttributeKindExtensions
    {
        /// <summary>
        /// Like _storageCodes, this field is public and writable, so outside code can change
        /// entries that the getters later return.
        /// </summary>
        public static Dictionary<StoreAttributeKind, string> _captions;
        public static Dictionary<StoreAttributeKind, string> _storageCodes;


        static StoreAttributeKindExtensions()
        {
            _captions = new Dictionary<StoreAttributeKind, string>(4);

            // These captions repeat the Description texts on StoreAttributeKind as separate
            // literals.
            _captions.Add(StoreAttributeKind.PERMANENT, "Постоянное хранение");
            _captions.Add(StoreAttributeKind.TEMPORARY, "Временное (> 10 лет)");
            _captions.Add(StoreAttributeKind.END_OF_NEED, "Временное (≤ 10 лет)");
            _captions.Add(StoreAttributeKind.BY_STAFF, "По личному составу");
            
            _storageCodes = new Dictionary<StoreAttributeKind, string>(4);

            // Short codes, e.g. PERMANENT gives ПХ and END_OF_NEED gives ≤10.
            _storageCodes.Add(StoreAttributeKind.PERMANENT, "ПХ");
            _storageCodes.Add(StoreAttributeKind.TEMPORARY, ">10");
            _storageCodes.Add(StoreAttributeKind.END_OF_NEED, "≤10");
            _storageCodes.Add(StoreAttributeKind.BY_STAFF, "ЛС");
        }

        public static string GetCaption(this StoreAttributeKind source)
        {
            return _captions[source];
        }

        public static string GetStorageCodeV2(this StoreAttributeKind source)
        {
            // A value with no entry in _storageCodes throws KeyNotFoundException.
            return _storageCodes[source];
        }
    }
}
