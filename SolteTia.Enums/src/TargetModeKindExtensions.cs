/*
 * Maps every TargetModeKind member, mode_null included, to a caption through a dictionary that the
 * static constructor fills once and GetCaption reads.
 */
using System.Collections.Generic;

namespace SolteTia.Enums
{
    public static class TargetModeKindExtensions
    {
        private static Dictionary<TargetModeKind, string> _captions;

        static TargetModeKindExtensions()
        {
            // No capacity is given, so the dictionary grows as the eleven entries are added.
            _captions = new Dictionary<TargetModeKind, string>();

            // mode_null has no Description, so it gets its own name as its caption; the other
            // captions repeat the Description texts.
            _captions.Add(TargetModeKind.mode_null, "mode_null");
            _captions.Add(TargetModeKind.tm_000_INFOR, "О программе");
            _captions.Add(TargetModeKind.tm_010_NASTR, "Настройки");
            _captions.Add(TargetModeKind.tm_020_DELOS, "Подготовка дел");
            _captions.Add(TargetModeKind.tm_030_VNOPS, "Внутренние описи");
            _captions.Add(TargetModeKind.tm_040_PSOPS, "Приёмо-сдаточные описи");
            _captions.Add(TargetModeKind.tm_050_UPLOD, "Передача в АИС");
            _captions.Add(TargetModeKind.tm_060_HISTR, "Мониторинг передачи в АИС");
            _captions.Add(TargetModeKind.tm_070_SYSPR, "Системные параметры");
            _captions.Add(TargetModeKind.tm_080_USERS, "Управление пользователями");
            _captions.Add(TargetModeKind.tm_090_SPRAV, "Справочники");
        }

        public static string GetCaption(this TargetModeKind source)
        {
            // All eleven members resolve; a value cast from outside -1 to 9 throws
            // KeyNotFoundException.
            return _captions[source];
        }
    }
}
