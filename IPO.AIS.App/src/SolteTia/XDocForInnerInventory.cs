/*
 * Builds the inner inventory of an archive case as XML: totals for documents, files and bytes,
 * then one ElectronicDocument element per ElectronicDocument_Element. Create checks the totals and
 * the list, then writes the items sorted by their number in the case. The class also exposes
 * properties with XmlSerializer attributes whose element names match the ones Create writes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace SolteTia
{
    /// <summary>
    /// Класс для сериализации/десерилизации внутренней описи архивного дела.
    /// </summary>
    public sealed class XDocForInnerInventory : BaseXmlDocument
    {
        public XDocument Create(
            int countDoc,
            int countFile,
            long countVolumeDoc,
            List<ElectronicDocument_Element> edItems)
        {
            // The totals are never compared with edItems. A caller passing countDoc 3 with two
            // items gets both values written as given.
            ParamVerifier verifier = new ParamVerifier("XDocForInnerInventory");
            verifier.Check_Int_MinValue("countDoc", countDoc, 1);
            verifier.Check_Int_MinValue("countFile", countFile, 1);
            verifier.Check_Int_MinValue("countVolumeDoc", countVolumeDoc, 1);
            verifier.Check_List_HasItems("edItems", edItems);

            XDocument xDoc = new XDocument(_xdeclaration);
            XElement xNode = new XElement("InnerInventory");
            xDoc.Add(xNode);
            xNode.Add(new XElement("CountDoc", countDoc));
            xNode.Add(new XElement("CountFile", countFile));
            xNode.Add(new XElement("CountVolumeDoc", countVolumeDoc));
            XElement xEdList = new XElement("ListElectronicDocuments");
            xNode.Add(xEdList);

            // Sorting by NumEDinArch makes the output order independent of the input order: items
            // numbered 3, 1, 2 come out as 1, 2, 3. OrderBy is stable, so equal numbers keep their
            // input order.
            foreach (ElectronicDocument_Element edItem in edItems.OrderBy(x => x.NumEDinArch).ToList())
            {
                var xElem = new XElement("ElectronicDocument");
                xEdList.Add(xElem);
                xElem.Add(new XElement("NumEDinArch", edItem.NumEDinArch));
                // CreateTs is already a formatted string from ElectronicDocument_Element, so it is
                // written verbatim.
                xElem.Add(new XElement("CreateTs", edItem.CreateTs));
                xElem.Add(new XElement("Title", edItem.Title));
                xElem.Add(new XElement("CountFileED", edItem.CountFileED));
                xElem.Add(new XElement("VolumeFileDocument", edItem.VolumeFileDocument));
                // The two previous-hash values are optional and are dropped when empty. NoteED is
                // always written, as an empty element when null.
                if (!string.IsNullOrEmpty(edItem.PrevEDHashFiles))
                    xElem.Add(new XElement("PrevEDHashFiles", edItem.PrevEDHashFiles));
                if (!string.IsNullOrEmpty(edItem.PrevEDHash))
                    xElem.Add(new XElement("PrevEDHash", edItem.PrevEDHash));
                xElem.Add(new XElement("HashED", edItem.HashED));
                xElem.Add(new XElement("HashEDMetadata", edItem.HashEDMetadata));
                xElem.Add(new XElement("NoteED", edItem.NoteED));
            }
            return xDoc;
        }
        public int CountDoc { get; set; }         // Количество электронных документов в деле.
        public int CountFile { get; set; }        // Количество файлов всех электронных документов в деле.
        public long CountVolumeDoc { get; set; }  // Объём файлов всех электронных документов в деле (байт).

        [XmlArray("ListElectronicDocuments"), XmlArrayItem("ElectronicDocument")]
        public List<ElectronicDocument_Element> ListElectronicDocuments { get; set; }
    }
}
