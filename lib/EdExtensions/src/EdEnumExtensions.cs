/*
 * Maps every value of an enum type to its description text, filling a caller's dictionary or a new
 * one when null is passed.
 */
using System;
using System.Collections.Generic;

namespace EdExtensions
{
    public static class EdEnumExtensions
    {
        /// <summary>
        /// Заполняет словарь всеми значениями перечисления и их описаниями ([Description])
        /// </summary>
        public static void FillPairs<TEnum>(ref Dictionary<TEnum, string> pairs) where TEnum : struct, Enum
        {
            if (pairs == null)
                pairs = new Dictionary<TEnum, string>();

            // Indexer assignment overwrites existing keys instead of throwing, so entries already
            // present are kept or refreshed.
            foreach (TEnum value in Enum.GetValues(typeof(TEnum)))
                pairs[value] = ((Enum)(object)value).GetDescription();
        }
    }
}
