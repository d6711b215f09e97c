/*
 * Builds an inventory XML document: store kind, title, description, index, fund number and case
 * count, followed by one ArchiveKeeping element per ArchiveKeepingItem carrying its document data
 * and hash. Create checks a few arguments with a ParamVerifier before writing. ArchiveKeepingItem
 * is an immutable pair set in its constructor.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using SolteTia.Enums;

namespace SolteTia
{
    /// <summary>
    /// Класс для сериализации/десерилизации описи.
    /// </summary>
    public sealed class XDocForInventory : BaseXmlDocument
    {
        public XDocument Create(
            StoreAttributeKind storeKind,
            string title,
            string inDesc,
            string index,
            string fundNumber,
            int numKeeping,
            List<ArchiveKeepingItem> akItems)
        {
            ParamVerifier verifier = new ParamVerifier("XDocForInventory");
            // index and fundNumber are not checked and are written even when null, as empty
            // elements.
            verifier.Check_Str_MaxLength("title", title, 500);
            verifier.Check_Str_MaxLength("inDesc", inDesc, 500);
            verifier.Check_Int_MinNumbers("numKeeping", numKeeping, 1);
            verifier.Check_List_HasItems("akItems", akItems);

            XDocument xDoc = new XDocument(_xdeclaration);
            XElement xNode = new XElement("Inventory");
            xDoc.Add(xNode);
            // The store kind is written by its enum name.
            xNode.Add(new XElement("StoreAttribute", storeKind));
            xNode.Add(new XElement("Title", title));
            xNode.Add(new XElement("InDescription", inDesc));
            xNode.Add(new XElement("Index", index));
            xNode.Add(new XElement("FundNumber", fundNumber));
            xNode.Add(new XElement("NumberKeeping", numKeeping));
            XElement xItemList = new XElement("ListItems");
            xNode.Add(xItemList);

            // Items keep the order of akItems. Nothing is sorted or deduplicated, so two equal
            // items produce two identical ArchiveKeeping elements.
            foreach (ArchiveKeepingItem caInventoryItem in akItems)
            {
                var xElem = new XElement("ArchiveKeeping");
                xItemList.Add(xElem);
                xElem.Add(new XElement("Document", caInventoryItem.Document));
                xElem.Add(new XElement("Hash", caInventoryItem.Hash));
            }
            return xDoc;
        }
    }

    /// <summary>
    /// Описание структуры данных для элемента описи.
    /// </summary>
    public sealed class ArchiveKeepingItem
    {
        /// <summary>
        /// Neither value is checked, so null data or a null hash gives an empty child element.
        /// </summary>
        public ArchiveKeepingItem(string docData, string hash)
        {
            Document = docData;
            Hash = hash;
        }

        /// <summary>
        /// Данные об архивном документе.
        /// </summary>
        public string Document { get; }

        /// <summary>
        /// Хэш-код страницы архивного документа.
        /// </summary>
        public string Hash { get; }
    }
}
