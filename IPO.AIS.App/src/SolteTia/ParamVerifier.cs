/*
 * Validates parameter values for a named target, with one rule per method: string length and
 * digits, digit counts of integers, minimum values, non-empty lists, GUID format and non-empty
 * strings. A failing check passes a Russian message to ThrowException. That method shows a warning
 * dialog prefixed with the target name in brackets and then returns. So the caller gets no
 * exception and no result, and any later checks still run.
 */
using System;
using System.Collections;
using System.Linq;
using SolteTia.CommonUI;

namespace SolteTia
{
    public sealed class ParamVerifier
    {
        private readonly string _targetName;
        /// <summary>
        /// Only the ASCII digits 0–9 count as numeric, so other Unicode digits fail
        /// Check_Str_IsNumeric.
        /// </summary>
        private readonly char[] _numerics = {'0','1','2','3','4','5','6','7','8','9'};

        public ParamVerifier(string targetName)
        {
            _targetName = targetName;
        }

        public void Check_Str_MaxLength(string paramName, string value, int maxLength)
        {
            // A null value passes, because the lifted comparison null > maxLength is false.
            if (value?.Length > maxLength)
                ThrowException($"Длина значения '{paramName}' ({value.Length}) больше чем {maxLength}.");
        }

        public void Check_Str_IsNumeric(string paramName, string value)
        {
            // An empty string passes because Any finds no character; "12a" fails on the 'a'.
            if (value.ToArray().Any(x => !_numerics.Contains(x)))
                ThrowException($"Значение '{paramName}' ({value}) может содержать только цифры.");
        }

        public void Check_Int_MaxNumCount(string paramName, int value, int maxNumbers)
        {
            // Digits are counted as characters of ToString, so a minus sign counts: -123 has
            // length 4 and fails with maxNumbers 3.
            if (value.ToString().Length > maxNumbers)
                ThrowException($"Количество цифр '{paramName}' ({value.ToString().Length}) больше чем {maxNumbers}.");
        }
        public void Check_Int_MaxNumCount(string paramName, uint value, int maxNumbers)
        {
            if (value.ToString().Length > maxNumbers)
                ThrowException($"Количество цифр '{paramName}' ({value.ToString().Length}) больше чем {maxNumbers}.");
        }

        public void Check_Str_RangeLength(string paramName, string value, int minLength, int maxLength)
        {
            // Both bounds are inclusive: with 2 and 5, lengths 2 through 5 pass.
            if (value.Length < minLength || value.Length > maxLength)
                ThrowException($"Длина значения '{paramName}' ({value.Length}) вне диапазона от {minLength} до {maxLength}.");
        }

        public void Check_Int_MinNumbers(string paramName, int value, int minLength)
        {
            // Uses the same character count as Check_Int_MaxNumCount: 7 with minLength 2 gives
            // length 1 and fails.
            if (value.ToString().Length < minLength)
                ThrowException($"Количество цифр '{paramName}' ({value.ToString().Length}) меньше чем {minLength}.");
        }

        public void Check_List_HasItems(string paramName, IList value)
        {
            // A null list passes, since null < 1 is false; only a list with Count 0 warns.
            if (value?.Count < 1)
                ThrowException($"Список '{paramName}' не содержит элементов.");
        }

        public void Check_Int_MinValue(string paramName, int value, int minValue)
        {
            if (value < minValue)
                ThrowException($"Значение '{paramName}' ({value}) меньше чем {minValue}.");
        }
        public void Check_Int_MinValue(string paramName, long value, int minValue)
        {
            if (value < minValue)
                ThrowException($"Значение '{paramName}' ({value}) меньше чем {minValue}.");
        }
        public void Check_Str_EqualLength(string paramName, string value, int length)
        {
            if (value.Length != length)
                ThrowException($"Количество символов '{paramName}' ({value}) не равно {length}.");
        }

        public void IsProperGuid(string paramName, string value)
        {
            Guid result;
            // Guid.TryParse accepts the usual formats, with or without hyphens and braces, and
            // fails on null.
            if (!Guid.TryParse(value, out result))
                ThrowException($"Значение '{paramName}' не является Guid.");
        }

        public void Check_IsNullOrEmpty(string paramName, string value)
        {
            if (string.IsNullOrEmpty(value))
                ThrowException($"Значение '{paramName}' не должно быть пустым.");
        }

        void ThrowException(string msg)
        {
            DialogFactory.ShowWarning($"[{_targetName}] {msg}.", "Предупреждение");
        }
    }
}
