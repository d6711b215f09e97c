using SolteTia.Enums;

namespace SolteTia
{
    /// <summary>
    /// Orders two versions by Maj first and Min second; any other fields of VersionModel do not
    /// affect the result.
    /// </summary>
    public static class VersionComparer
    {
        /// <summary>
        /// Возвращает результат проверки одного номера версии с другим. 
        /// </summary>
        /// <param name="trg">целевая версия НОВАЯ</param>
        /// <param name="cur">версия с которой сравнивают НОВАЯ</param>
        /// <returns></returns>
        public static VersionCompareResult TargetVersionIs(VersionModel trg, VersionModel cur)
        {
            // Min only matters when Maj is equal: 2.3 against 2.5 gives LowerProgram, while 3.0
            // against 2.9 gives HigherProgram on Maj alone.
            if (trg.Maj == cur.Maj)
            {
                if (trg.Min == cur.Min)
                {
                    return VersionCompareResult.Equal;
                }
                else
                {
                    if (trg.Min < cur.Min) return VersionCompareResult.LowerProgram;
                    if (trg.Min > cur.Min) return VersionCompareResult.HigherProgram;
                }
            }
            else
            {
                if (trg.Maj < cur.Maj) return VersionCompareResult.LowerProgram;
                if (trg.Maj > cur.Maj) return VersionCompareResult.HigherProgram;
            }
            // Reached only if none of the comparisons above returned.
            return VersionCompareResult.HigherProgram;
        }
    }
}
