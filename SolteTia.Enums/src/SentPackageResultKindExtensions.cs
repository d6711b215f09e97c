/*
 * Maps each SentPackageResultKind to a caption through a dictionary that the static constructor
 * builds once and GetCaption reads.
 */
using System.Collections.Generic;

namespace SolteTia.Enums
{
    public static class SentPackageResultKindExtensions
    {
        /// <summary>
        /// The field is public and not readonly, so outside code can read or change its entries,
        /// and GetCaption returns whatever it holds at that moment.
        /// </summary>
        public static Dictionary<SentPackageResultKind, string> _captions;

        static SentPackageResultKindExtensions()
        {
            _captions = new Dictionary<SentPackageResultKind, string>(4);

            _captions.Add(SentPackageResultKind.Принят_без_ошибок, "Пакет принят");
            _captions.Add(SentPackageResultKind.Принят_с_ошибками, "Пакет не принят (ошибка)");
            _captions.Add(SentPackageResultKind.Отклонён_системой, "Пакет не принят (нарушена структура)");
            _captions.Add(SentPackageResultKind.Пакет_не_отправлен, "Не удалось отправить пакет");
        }

        public static string GetCaption(this SentPackageResultKind source)
        {
            // The captions match the Description texts on the enum; a value with no entry throws
            // KeyNotFoundException.
            return _captions[source];
        }
    }
}
