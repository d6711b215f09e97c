/*
 * Holds one read-only row describing a case file: the constructor copies every value once, and the
 * get-only properties keep them for display. Only `StoreAttributeStr` and `StoreKindMismatch` can
 * change later, and they are set from outside after construction.
 */
using SolteTia.Database;
using SolteTia.Enums;
using System;
using System.Linq;

namespace SolteTia
{
    public sealed class PsoDeloViewModel : EdWpfPack.EdBaseViewModel
    {
        public PsoDeloViewModel(int id, int? indexInInv, string index, string title,
            DateTime yearOpened, DateTime yearClosed, Enums.DeloItemStatusKind status,
            DateTime statusDate, int docsCount, long volume, int? storageYears,
            string notes, string idFromAis, DateTime minDocDate, DateTime maxDocDate,
            string storageComment, string storageArticle, string subDivCode, string deloCharacter,
            string[] languages)
        {
            Id = id;
            IndexInInv = indexInInv;
            Index = index;
            Title = title;
            YearOpened = yearOpened;
            YearClosed = yearClosed;
            Status = status;
            StatusDate = statusDate;
            DocsCount = docsCount;
            Volume = volume;
            StorageYears = storageYears;
            Notes = notes;
            IdFromAis = idFromAis;
            MinDocDate = minDocDate;
            MaxDocDate = maxDocDate;
            StorageComment = storageComment;
            StorageArticle = storageArticle;
            SubDivCode = subDivCode;
            DeloCharacter = deloCharacter;
            // `string.Join` throws if `languages` is null. An empty array gives an empty string,
            // and `["rus","eng"]` becomes "rus; eng".
            Languages = string.Join("; ", languages);
        }

        /// <summary>
        /// Leaves every get-only property at its default: null strings, zero counts and
        /// `DateTime.MinValue` dates.
        /// </summary>
        public PsoDeloViewModel() { }

        public int Id { get; }
        public int? IndexInInv { get; }
        public string Index { get; }
        public string Title { get; }
        public DateTime YearOpened { get; }
        public DateTime YearClosed { get; }
        public Enums.DeloItemStatusKind Status { get; }
        /// <summary>
        /// Recomputed from `Status` on every read, so it always matches the stored status.
        /// </summary>
        public string StatusStr => Status.GetCaption();
        public DateTime StatusDate { get; }
        public int DocsCount { get; }
        public long Volume { get; }
        public int? StorageYears { get; }
        public string Notes { get; }
        public string IdFromAis { get; }
        public DateTime MinDocDate { get; }
        public DateTime MaxDocDate { get; }
        public string StorageComment { get; }
        public string StorageArticle { get; }
        /// <summary>
        /// A plain auto-property, so assigning it raises no change notification from this class.
        /// </summary>
        public string StoreAttributeStr { get; set; }
        public string SubDivCode { get; }
        public string DeloCharacter { get; }
        public string Languages { get; }
        /// <summary>
        /// Also a plain auto-property, set by outside code, with no notification on change.
        /// </summary>
        public bool StoreKindMismatch { get; set; }

    }



}
