/*
 * Exercises the builders behind the inner inventory of a case and the PSO inventory. These are the
 * XML builders (XDocForInnerInventory, ElectronicObject_XmlDoc, ArchiveKeeping_XmlDoc,
 * XDocForInventory), the DOCX from ObjectsCreator, file export by FileUnloader, and XsdValidator
 * with the schema copied beside the test binaries. The asserts cover which elements are present,
 * the date format yyyy-MM-dd HH:mm:ss, the order of items and the refusal cases. Generated Word
 * files are read back through the Open XML SDK.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using MELVILIA.AIS.App;
using SolteTia.Database;
using SolteTia.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace SolteTia.Tests
{
    // Tab 030: the inner inventory of a case, as XML and as DOCX, built by the program's own builders
    public class InnerInventoryTests
    {
        /// <summary>
        /// Doc(n) is dated 2024-02-n at 09:30, has volume 100·n and hash "HASH" + n; for example,
        /// Doc(2) has volume 200. prevHash defaults to null, meaning no previous hash.
        /// </summary>
        private static ElectronicDocument_Element Doc(int number, string prevHash = null) =>
            new ElectronicDocument_Element(number, new DateTime(2024, 2, number, 9, 30, 0), "Документ " + number, 1, 100 * number,
                null, prevHash, "HASH" + number, "META" + number, "");

        [Fact]
        public void InnerInventoryXml_ListsDocumentsByNumber_WithThePreviousHashOnlyWhenGiven()
        {
            // The documents are passed out of order (2, then 1); the output must list them by
            // number.
            var xml = new XDocForInnerInventory().Create(2, 2, 300, new List<ElectronicDocument_Element> { Doc(2, "OLD"), Doc(1) });

            var docs = xml.Root.Element("ListElectronicDocuments").Elements("ElectronicDocument").ToList();
            Assert.Equal("InnerInventory", xml.Root.Name.LocalName);
            Assert.Equal("300", xml.Root.Element("CountVolumeDoc").Value);
            Assert.Equal(new[] { "1", "2" }, docs.Select(x => x.Element("NumEDinArch").Value));
            Assert.Equal("2024-02-01 09:30:00", docs[0].Element("CreateTs").Value);
            // A null previous hash leaves out PrevEDHash entirely instead of writing an empty
            // element.
            Assert.Null(docs[0].Element("PrevEDHash"));
            Assert.Equal("OLD", docs[1].Element("PrevEDHash").Value);
            // NoteED is written even when it is an empty string.
            Assert.Equal("", docs[0].Element("NoteED").Value);
        }

        [Fact]
        public void DocumentXml_AsTheInventoryBuildsIt_CarriesTheCardAndItsFiles()
        {
            var file = new ElectronicObjectFile { FileName = "Письмо.pdf", Volume = 2048, HashCode = "AB01", CreateTs = new DateTime(2024, 1, 10, 9, 30, 0) };
            // Among the positional arguments, the null and empty ones are expected to leave
            // ClassDoc and Note out, as asserted below.
            var xml = new ElectronicObject_XmlDoc().Create("123", 2, "12/3", "Письмо о поставке", "Наименование документа", "ООО Ромашка", null,
                new List<string> { "eng" }, true, false, "", "020", "", new DateTime(2024, 1, 10), new DateTime(2024, 1, 11), new List<ElectronicObjectFile> { file });

            var root = xml.Root;
            Assert.Equal("ElectronicObject", root.Name.LocalName);
            Assert.Equal("2", root.Element("NumberInKeeping").Value);
            Assert.Null(root.Element("ClassDoc"));
            Assert.Null(root.Element("Note"));
            Assert.Equal("020", root.Element("ObjectType").Value);
            Assert.Equal("eng", root.Element("Languages").Element("Language").Value);
            // SourceApproveTs takes the second date, 2024-01-11, and writes it with a midnight
            // time.
            Assert.Equal("2024-01-11 00:00:00", root.Element("SourceApproveTs").Value);
            // FileCount is the size of the file list: one file gives "1". Each file is expected to
            // report UTF-8 as its encoding.
            Assert.Equal("1", root.Element("FileCount").Value);
            var xFile = root.Element("FileList").Element("File");
            Assert.Equal("AB01", xFile.Element("HashCode").Value);
            Assert.Equal("2024-01-10 09:30:00", xFile.Element("CreateTs").Value);
            Assert.Equal("UTF-8", xFile.Element("Encoding").Value);
        }

        [Fact]
        public void InventoryFiles_AreUnloadedWithTheirNumberedSignatures()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // Stored makes an IPO_FILE with one-byte content and one signature for each byte
            // passed.
            IPO_FILE Stored(string name, params byte[] edses) => new IPO_FILE
            {
                FullFileName = name, FileContent = new IPO_FILE_CONTENT { Content = new byte[] { 1 } },
                Edses = edses.Select(x => new IPO_FILE_EDS { EdsContent = new[] { x } }).ToList()
            };
            // The XML file has two signatures (bytes 2 and 3), and the DOCX has one (byte 4).
            var inventory = new INNINV_XML_ITEM { GeneratedIpoFile = Stored("опись.xml", 2, 3), DocxReport = Stored("опись.docx", 4) };

            // Five files are written, but the return value is 2, the count of main files;
            // signature files are not counted.
            Assert.Equal(2, FileUnloader.UnloadData(inventory, dir, true, true, true));
            // Signatures are named file + ".[n].sig", numbered from 1. Ordinal sorting makes the
            // expected order independent of culture.
            Assert.Equal(new[] { "опись.docx", "опись.docx.[1].sig", "опись.xml", "опись.xml.[1].sig", "опись.xml.[2].sig" },
                Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
            // The second XML signature holds byte 3, so the numbering follows the order of Edses.
            Assert.Equal(new byte[] { 3 }, File.ReadAllBytes(Path.Combine(dir, "опись.xml.[2].sig")));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void InnerInventoryDocx_ForACase_HoldsOneRowPerDocument()
        {
            var inventory = new INNINV_XML_ITEM
            {
                IndexInDelo = 1,
                DocXmls = new List<DOC_XML_ITEM>
                {
                    new DOC_XML_ITEM { Title = "Письмо о поставке", CreateTs = new DateTime(2024, 1, 10), FileCount = 2, VolumeFileDocument = 2048, HashED = "AB01", NoteED = "" },
                    new DOC_XML_ITEM { Title = "Ответ на письмо", CreateTs = new DateTime(2024, 1, 20), FileCount = 1, VolumeFileDocument = 1024, HashED = "CD02", NoteED = "копия" }
                }
            };
            var delo = new DELO_LIST_ITEM
            {
                NumberIndex = "01-05", OpenTs = new DateTime(2024, 1, 1), ClosedTs = new DateTime(2024, 12, 31),
                AmountED = 2, AmountFile = 3, VolumeED = 3072, CreatorFio = "Петров П.П.", CreatorPos = "Архивист"
            };

            // The DOCX bytes are returned in memory inside the IPO_FILE's content; nothing is read
            // from disk.
            IPO_FILE file = ObjectsCreator.CreateDocxForDelo(delo, inventory);

            Assert.Equal(IpoFileTypeKind.InnInvDocx, file.FileType);
            // The name is built from the case index, the years of the open and closed dates, and
            // IndexInDelo: "01-05", 2024-2024, [1].
            Assert.Equal("Вн_опись [01-05] за [2024-2024] [1].docx", file.FullFileName);
            using (var doc = WordprocessingDocument.Open(new MemoryStream(file.FileContent.Content), false))
            {
                var body = doc.MainDocumentPart.Document.Body;
                var text = string.Join("\n", body.Elements<Paragraph>().Select(p => p.InnerText));
                var rows = body.Descendants<Table>().First().Elements<TableRow>().Select(r => r.Elements<TableCell>().Select(c => c.InnerText).ToArray()).ToList();
                // The first table holds a header row plus one row for each document, three rows in
                // all.
                Assert.Equal(3, rows.Count);
                // The date cell uses the current culture's short date, so the expected value is
                // formatted the same way. An empty NoteED gives an empty cell.
                Assert.Equal(new[] { "1", new DateTime(2024, 1, 10).ToShortDateString(), "Письмо о поставке", "2", "2048", "AB01", "" }, rows[1]);
                Assert.Equal(new[] { "2", new DateTime(2024, 1, 20).ToShortDateString(), "Ответ на письмо", "1", "1024", "CD02", "копия" }, rows[2]);
                Assert.Contains("электронных документов дела № 01-05", text);
                Assert.Contains("Итого документов: 2, файлов: 3, объем, байт: 3072", text);
                Assert.Contains("Архивист Петров П.П.", text);
            }
        }

        [Fact]
        public void Docx_IsRefused_ForAMissingCase_AnInventoryDeleted_OrOneThatHasItsDocx()
        {
            // A null case is refused with a message about deletion, and a case with no current
            // inventory is refused as logically deleted.
            Assert.False(ObjectsCreator.CanCreateDocx(null, out var error));
            Assert.Contains("удален", error);

            Assert.False(ObjectsCreator.CanCreateDocx(new DELO_LIST_ITEM(), out error));
            Assert.Contains("логически удалена", error);

            // An inventory that already has its DocxReport is refused. One without a DOCX is
            // accepted.
            var withDocx = new DELO_LIST_ITEM { ActualInnInv = new INNINV_XML_ITEM { DocxReport = new IPO_FILE() } };
            Assert.False(ObjectsCreator.CanCreateDocx(withDocx, out error));
            Assert.True(ObjectsCreator.CanCreateDocx(new DELO_LIST_ITEM { ActualInnInv = new INNINV_XML_ITEM() }, out error));
        }
    }

    // Tab 040: the case record and the inventory of a PSO, checked against the schema the program ships
    public class PsoInventoryTests
    {
        /// <summary>
        /// CaseXml fixes every case value except the storage kind, the term and the index.
        /// </summary>
        private static XDocument CaseXml(StoreAttributeKind kind, int? storageTime, string index = "01-05") =>
            new ArchiveKeeping_XmlDoc().Create(3, index, "Переписка с поставщиками", new DateTime(2024, 1, 10), new DateTime(2024, 12, 20),
                2, 3072, new List<string>(), kind, storageTime, "ISN-123", "45", false, null, "Ст. 12", new DateTime(2024, 1, 1),
                new DateTime(2024, 12, 31), 3, "05", 2, null, "");

        /// <summary>
        /// The schema is read from the XSD folder under the test base directory, so it must be
        /// copied to the build output.
        /// </summary>
        private static string SchemaPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XSD", "ArchiveKeeping_XmlDoc_schema.xsd");

        /// <summary>
        /// The XML is saved to a temporary file because IsXmlValidated takes file paths.
        /// </summary>
        private static bool Validate(XDocument xml, out string error)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
            xml.Save(path);
            return XsdValidator.IsXmlValidated(path, SchemaPath, out error);
        }

        [Fact]
        public void CaseXml_ValidatesAgainstTheShippedSchema_AndAPermanentCaseHasNoStorageTime()
        {
            // The permanent case is given term 75 yet must have no StorageTime element; the
            // temporary case keeps its 15.
            var permanent = CaseXml(StoreAttributeKind.PERMANENT, 75);
            var temporary = CaseXml(StoreAttributeKind.TEMPORARY, 15);

            Assert.True(Validate(permanent, out var error), error);
            Assert.True(Validate(temporary, out error), error);
            Assert.Null(permanent.Root.Element("StorageTime"));
            Assert.Equal("15", temporary.Root.Element("StorageTime").Value);
            // With an empty language list, the builder still writes one Language, "рус".
            Assert.Equal("рус", permanent.Root.Element("Languages").Element("Language").Value);
            Assert.Null(permanent.Root.Element("Note"));
        }

        [Fact]
        public void CaseXml_BreakingTheSchema_IsReported()
        {
            var xml = CaseXml(StoreAttributeKind.TEMPORARY, 15);
            // A StoreAttribute value outside the schema must fail validation, with the element
            // named in the error.
            xml.Root.Element("StoreAttribute").Value = "FOREVER";

            Assert.False(Validate(xml, out var error));
            Assert.Contains("StoreAttribute", error);
        }

        [Fact]
        public void PsoInventoryXml_ListsTheCasesWithTheirHashes()
        {
            // The kind is written as its enum name, and the hashes of the items follow the order
            // of the given list.
            var xml = new XDocForInventory().Create(StoreAttributeKind.TEMPORARY, "Опись дел", "Описание", "7", "45", 2024,
                new List<ArchiveKeepingItem> { new ArchiveKeepingItem("<ArchiveKeeping/>", "H1"), new ArchiveKeepingItem("<ArchiveKeeping/>", "H2") });

            Assert.Equal("TEMPORARY", xml.Root.Element("StoreAttribute").Value);
            Assert.Equal(new[] { "H1", "H2" }, xml.Root.Element("ListItems").Elements("ArchiveKeeping").Select(x => x.Element("Hash").Value));
        }

        [Fact]
        public void MissingPso_IsReportedAsDeletedByAnotherUser()
        {
            // A null PSO throws, and the message quotes its number in single quotes; a non-null
            // PSO passes without an exception.
            var ex = Assert.Throws<PsoPhysicallyDeletedException>(() => PsoBaseLogic.CheckPsoPhysicallyDeleted(null, "7", "Временное"));
            Assert.Contains("'7'", ex.Message);
            PsoBaseLogic.CheckPsoPhysicallyDeleted(new PSO_LIST_ITEM(), "7", "Временное");
        }
    }
}
