/*
 * Builds an in-memory XML description of one archive case from plain parameters, under an
 * ArchiveKeeping root. Create first passes the string lengths and the document count to a
 * ParamVerifier, then appends one child element per value in a fixed order, using the declaration
 * and the language helper inherited from the base classes. Some elements are written only when
 * they carry data.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using SolteTia.Enums;

namespace SolteTia
{
    /// <summary>
    /// Сера класса для сериализации/десериализации данных архивного дела в xml. 
    /// </summary>
    public sealed class ArchiveKeeping_XmlDoc : BaseXmlDocument
    {
        /// <summary>
        /// Returns a new XDocument on each call and stores nothing on the instance. Date-only
        /// values are written as year-month-day with no time part.
        /// </summary>
        public XDocument Create(
            int indexInInventory,
            string index,
            string title,
            DateTime beginAkDocsTs,
            DateTime endAkDocsTs,
            int amountED,
            long volumeED,
            List<string> languages,
            StoreAttributeKind storeKind,
            int? storageTime,
            string indexSED,
            string fundNumber,
            bool epk,
            string sComment,
            string sArticle,
            DateTime openTs,
            DateTime closeTs,
            int amountFile,
            string subDivCode,
            int rkkCount,
            string description,
            string note)
        {
            // These limits are the only checks made here; fundNumber, indexInInventory, volumeED,
            // amountFile, rkkCount and the dates pass through unchecked.
            ParamVerifier verifier = new ParamVerifier("ArchiveKeeping_XmlDoc");
            verifier.Check_Str_MaxLength("index", index, 300);
            verifier.Check_Str_MaxLength("title", title, 500);
            verifier.Check_Int_MinValue("amountED", amountED, 1);
            verifier.Check_Str_MaxLength("indexSED", indexSED, 300);
            verifier.Check_Str_MaxLength("sComment", sComment, 2000);
            verifier.Check_Str_MaxLength("sArticle", sArticle, 2000);
            verifier.Check_Str_MaxLength("subDivCode", subDivCode, 50);
            verifier.Check_Str_MaxLength("description", description, 2000);
            verifier.Check_Str_MaxLength("note", note, 2000);

            string strFormatDateOnly = "yyyy-MM-dd";
            XDocument xDoc = new XDocument(_xdeclaration);
            XElement xNode = new XElement("ArchiveKeeping");
            xDoc.Add(xNode);
            xNode.Add(new XElement("IndexInInventory", indexInInventory));
            xNode.Add(new XElement("Index", index));
            xNode.Add(new XElement("Title", title));
            xNode.Add(new XElement("BeginAkDocsTs", beginAkDocsTs.ToString(strFormatDateOnly)));
            xNode.Add(new XElement("EndAkDocsTs", endAkDocsTs.ToString(strFormatDateOnly)));
            xNode.Add(new XElement("AmountED", amountED));
            xNode.Add(new XElement("VolumeED", volumeED));
            // Languages sit between VolumeED and StoreAttribute. A null list, or one whose first
            // item is null, becomes a single default language.
            FillXElementByLanguages(xNode, languages);
            // The enum value is written by its name, for example PERMANENT.
            xNode.Add(new XElement("StoreAttribute", storeKind));
            // A permanent store kind discards any storage time. With storageTime 10 and PERMANENT,
            // no StorageTime element appears; with another kind it appears as 10. A null
            // storageTime omits the element either way.
            if (storeKind == StoreAttributeKind.PERMANENT) 
                storageTime = null;
            if (storageTime.HasValue)
                xNode.Add(new XElement("StorageTime", storageTime.Value));
            xNode.Add(new XElement("IndexSED", indexSED));
            xNode.Add(new XElement("FundNumber", fundNumber));
            xNode.Add(new XElement("EPK", epk));
            // A null or empty comment, article, description or note is left out entirely. A null
            // IndexSED, FundNumber or SubdivisionCode still yields an empty element.
            if (!string.IsNullOrEmpty(sComment))
                xNode.Add(new XElement("StorageComment", sComment));
            if (!string.IsNullOrEmpty(sArticle))
                xNode.Add(new XElement("StorageArticle", sArticle));
            xNode.Add(new XElement("OpenTs", openTs.ToString(strFormatDateOnly)));
            xNode.Add(new XElement("ClosedTs", closeTs.ToString(strFormatDateOnly)));
            xNode.Add(new XElement("AmountFile", amountFile));
            xNode.Add(new XElement("SubdivisionCode", subDivCode));
            xNode.Add(new XElement("RkkCount", rkkCount));
            if (!string.IsNullOrEmpty(description))
                xNode.Add(new XElement("Description", description));
            if (!string.IsNullOrEmpty(note))
                xNode.Add(new XElement("Note", note));
            return xDoc;
        }
    }
}
