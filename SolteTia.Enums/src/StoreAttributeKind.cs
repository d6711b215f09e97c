/*
 * Storage periods with explicit values 0 to 3: permanent, temporary over ten years, temporary up
 * to ten years, and by personnel. Each has a Description with its display text.
 */
using System.ComponentModel;

namespace SolteTia.Enums
{
    public enum StoreAttributeKind
    {
        /// <summary>Постоянное хранение</summary>
        [Description("Постоянное хранение")]
        PERMANENT = 0,
        /// <summary>Временное (>10)</summary>
        [Description("Временное (> 10 лет)")]
        TEMPORARY = 1,
        /// <summary>Временное (&lt;10)</summary>
        [Description("Временное (≤ 10 лет)")]
        END_OF_NEED = 2,
        /// <summary>По личному составу</summary>
        [Description("По личному составу")]
        BY_STAFF = 3
    }
}
