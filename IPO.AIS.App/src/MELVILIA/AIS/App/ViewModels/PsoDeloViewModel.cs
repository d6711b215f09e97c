/*
 * Read-only row model for one delo. It is filled once through the constructor, and every stored
 * property is get-only, so a changed delo needs a new instance. The parameterless constructor
 * leaves all properties at their defaults, with strings null and dates DateTime.MinValue.
 */
using SolteTia.Enums;
using System;
using EdExtensions;

namespace MELVILIA.AIS.App.ViewModels
{
    public sealed class PsoDeloViewModel : BaseViewModel
    {
        public PsoDeloViewModel()
        {
        }

        public PsoDeloViewModel(int id,
                                int? indexInInv,
                                string index,
                                string title,
                                DateTime yearOpened,
                                DateTime yearClosed,
                                DeloItemStatusKind status,
                                DateTime statusDate,
                                int docsCount,
                                long volume,
                                int? storageYears,
                                string notes,
                                string idFromAis,
                                DateTime minDocDate,
                                DateTime maxDocDate,
                                string storageComment,
                                string storageArticle,
                                string subDivCode,
                                string deloCharacter,
                                string[] languages)
        {
            Id = id;
            // IndexInInv and StorageYears are nullable and passed through unchanged, so a missing
            // value stays null.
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
            // The array is joined with "; ", so {"rus", "eng"} becomes "rus; eng" and an empty
            // array gives an empty string; a null array makes string.Join throw.
            Languages = string.Join("; ", languages);
        }

        public int Id { get; }
        public int? IndexInInv { get; }
        public string Index { get; }
        public string Title { get; }
        /// <summary>
        /// YearOpened and YearClosed are kept as full DateTime values, not as year numbers.
        /// </summary>
        public DateTime YearOpened { get; }
        public DateTime YearClosed { get; }
        public DeloItemStatusKind Status { get; }
        /// <summary>
        /// Computed on every read from Status, so it always matches the stored status.
        /// </summary>
        public string StatusStr => Status.GetDescription();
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
        public string SubDivCode { get; }
        public string DeloCharacter { get; }
        public string Languages { get; }
    }
}
