/*
 * Copies the fields of one DOC_XML_ITEM record into flat, display-named properties and casts the
 * stored document kind to RcType. The copy is taken once in the constructor, so later changes to
 * the record do not show up here. OpenDocInSED passes the stored ISN on to EosLogic.ViewRc.
 */
using EdDelo;
using SolteTia.Database;
using System;

namespace MELVILIA.AIS.App.ViewModels
{
    public class DocXmlVM
    {
        public DocXmlVM(DOC_XML_ITEM document)
        {
            DocumentId = document.Id;
            DocumentIsn = document.SedIsn;
            // The stored kind is cast directly, so any number the record holds becomes an RcType
            // value, even one the enum does not name.
            DocKind = (RcType)document.DocKind;
            NumberInKeeping = document.NumberInKeeping;
            RegistrationNumber = document.IdentificationCode;
            DocumentDate = document.CreateTs;
            DocumentTitle = document.Title;
            FilesCount = document.FileCount;
            FilesVolume = document.VolumeFileDocument;
            HashCode = document.HashED;
            Note = document.NoteED;
        }

        public int DocumentId { get; set; }
        public int DocumentIsn { get; set; }
        public RcType DocKind { get; set; }
        public int NumberInKeeping { get; set; }
        public string RegistrationNumber { get; set; }
        public DateTime DocumentDate { get; set; }
        public string DocumentTitle { get; set; }
        public int FilesCount { get; set; }
        public long FilesVolume { get; set; }
        public string HashCode { get; set; }
        public string Note { get; set; }

        public void OpenDocInSED()
        {
           // Uses DocumentIsn, which comes from the record's SedIsn, not DocumentId, which comes
           // from its Id.
           EosLogic.ViewRc(DocumentIsn);
        }
    }
}
