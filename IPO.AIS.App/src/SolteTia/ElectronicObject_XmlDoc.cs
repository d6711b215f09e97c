/*
 * Turns the metadata of one electronic document and its file list into an ElectronicObject XML
 * tree. Create checks the arguments with a ParamVerifier, then appends elements in a fixed order,
 * skipping optional ones when they are empty. It ends with a FileList that holds one File element
 * per ElectronicObjectFile. ElectronicObjectFile is a mutable carrier whose Encoding starts as
 * UTF-8.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SolteTia
{
    /// <summary>
    /// Класс для сериализации/десериализации данных ЭД.
    /// </summary>
    public sealed class ElectronicObject_XmlDoc : BaseXmlDocument
    {
        public XDocument Create(
            string akIndexSED,         // Номер архивного дела
            uint numberInKeeping,      // Номер ЭД в архивном деле
            string identificationCode, // Регистрационный номер документа (входящий, исходящий...)
            string title,              // Заголовок ЭД
            string heading,            
            string ownerName,          // Организация (сторона) 
            string classDoc,           // Гриф
            List<string> languages,    // Языки ЭД
            bool hasRkk,              
            bool needSanction,
            string keywords,
            string objectType,
            string note,
            DateTime createTs,         // Дата создания ЭД 
            DateTime sourceApproveTs,  // Дата подписания ЭД
            List<ElectronicObjectFile> files)
        {
            ParamVerifier verifier = new ParamVerifier("ElectronicObject_XmlDoc");
            // The case index must be between 1 and 300 characters, whereas the other strings only
            // have a maximum length.
            verifier.Check_Str_RangeLength("akIndexSED", akIndexSED, 1, 300);
            verifier.Check_Int_MinValue("numberInKeeping", numberInKeeping, 1);
            verifier.Check_Str_MaxLength("identificationCode", identificationCode, 300);
            verifier.Check_Str_MaxLength("title", title, 1500);
            verifier.Check_Str_MaxLength("heading", heading, 1500);
            verifier.Check_Str_MaxLength("ownerName", ownerName, 300);
            // classDoc and objectType are checked only when not null. classDoc goes through a
            // maximum length of 4 and a numeric check; objectType goes through an exact length of
            // 3 and the same numeric check.
            if (classDoc != null)
            {
                verifier.Check_Str_MaxLength("classDoc", classDoc, 4);
                verifier.Check_Str_IsNumeric("classDoc", classDoc);
            }
            // languages and files both go through Check_List_HasItems, and files.Count is later
            // written as FileCount.
            verifier.Check_List_HasItems("languages", languages);
            verifier.Check_Str_MaxLength("keywords", keywords, 2000);
            if (objectType != null)
            {
                verifier.Check_Str_EqualLength("objectType", objectType, 3);
                verifier.Check_Str_IsNumeric("objectType", objectType);
            }
            verifier.Check_Str_MaxLength("note", note, 2000);
            verifier.Check_List_HasItems("files", files);

            
            XDocument xDoc = new XDocument(_xdeclaration);
            XElement xNode = new XElement("ElectronicObject");
            xDoc.Add(xNode);
            xNode.Add(new XElement("AkIndexSED", akIndexSED));
            xNode.Add(new XElement("NumberInKeeping", numberInKeeping));
            xNode.Add(new XElement("IdentificationCode", identificationCode));
            xNode.Add(new XElement("Title", title));
            xNode.Add(new XElement("Heading", heading));
            xNode.Add(new XElement("OwnerName", ownerName));
            // An empty classDoc passes the null guard above but is still omitted here, as are an
            // empty objectType and an empty note.
            if (!string.IsNullOrEmpty(classDoc))
                xNode.Add(new XElement("ClassDoc", classDoc));
            FillXElementByLanguages(xNode, languages);
            xNode.Add(new XElement("HasRkk", hasRkk));
            xNode.Add(new XElement("NeedSanction", needSanction));
            xNode.Add(new XElement("Keywords", keywords));
            if (!string.IsNullOrEmpty(objectType))
                xNode.Add(new XElement("ObjectType", objectType));
            if (!string.IsNullOrEmpty(note))
                xNode.Add(new XElement("Note", note));
            // Both timestamps use the full date-and-time format from BaseXmlEntity, unlike the
            // date-only values in the archive case document.
            xNode.Add(new XElement("CreateTs", createTs.ToString(FORMAT_DATE_AND_TIME)));
            xNode.Add(new XElement("SourceApproveTs", sourceApproveTs.ToString(FORMAT_DATE_AND_TIME)));
            // FileCount always equals the number of File children written below, because both come
            // from the same list.
            xNode.Add(new XElement("FileCount", files.Count));
            XElement xFileList = new XElement("FileList");
            xNode.Add(xFileList);

            foreach (ElectronicObjectFile eoFile in files)
            {
                XElement xFile = new XElement("File");
                xFileList.Add(xFile);
                xFile.Add(new XElement("Name", eoFile.FileName));
                xFile.Add(new XElement("Volume", eoFile.Volume));
                xFile.Add(new XElement("HashCode", eoFile.HashCode));
                xFile.Add(new XElement("CreateTs", eoFile.CreateTs.ToString(FORMAT_DATE_AND_TIME)));
                // Encoding is omitted only when a caller has set it to null or empty, because the
                // constructor defaults it to UTF-8.
                if (!string.IsNullOrEmpty(eoFile.Encoding))
                    xFile.Add(new XElement("Encoding", eoFile.Encoding));
            }
            return xDoc;
        }
    }

    /// <summary>
    /// Описание структуры данных сведений о файле.
    /// </summary>
    public sealed class ElectronicObjectFile
    {
        /// <summary>
        /// Because of this default, a file built without setting Encoding still gets an Encoding
        /// element.
        /// </summary>
        public ElectronicObjectFile()
        {
            Encoding = "UTF-8";
        }
        public string FileName { get; set; }
        public long Volume { get; set; }
        public string HashCode { get; set; }
        public DateTime CreateTs { get; set; }
        public string Encoding { get; set; }
    }
}
