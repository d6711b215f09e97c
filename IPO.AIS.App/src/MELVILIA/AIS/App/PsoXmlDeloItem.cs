/*
 * Display row built from a DELO_XML_ITEM. It copies the record's inventory number, index, AIS id,
 * title, dates, counts, storage time and note into read-only properties, and turns the status and
 * timestamps into text.
 */
using System;
using SolteTia.Database;
using EdExtensions;
using SolteTia.Enums;
using MELVILIA.AIS.App.ViewModels;

namespace MELVILIA.AIS.App
{
    public sealed class PsoXmlDeloItem : BaseViewModel
    {
        public PsoXmlDeloItem(DELO_XML_ITEM dx)
        {
            Number = dx.IndexInInventory;
            Index = dx.NumberIndex;
            IdInAis = dx.AIS_akIndex;
            Title = dx.Title;
            Status = dx.Status.GetDescription();
            // Timestamps are formatted as day.month.year hours:minutes:seconds in 24-hour form.
            StatusTs = dx.StatusDate.ToString("dd.MM.yyyy HH:mm:ss");

            MinDate = dx.BeginAkDocsTs;
            MaxDate = dx.EndAkDocsTs;
            AmountED = dx.AmountED;
            VolumeED = dx.VolumeED;
            StorageTime = dx.StorageTime;
            Note = dx.Note;

            // VoDate stays null when the record has no XmlInInv; otherwise it holds that XML's
            // CREATE_DATE in the same format.
            VoDate = dx.XmlInInv != null ? dx.XmlInInv.CREATE_DATE.ToString("dd.MM.yyyy HH:mm:ss") : null;
        }

        public int Number { get; }

        public string Index { get; }

        public string IdInAis { get; }

        public string Title { get; }

        public string Status { get; }

        public string StatusTs { get; }

        public DateTime MinDate { get; }

        public DateTime MaxDate { get; }

        public int AmountED { get; }

        public long VolumeED { get; }

        public int? StorageTime { get; }

        public string Note { get; }

        public string VoDate { get; }
    }
}
