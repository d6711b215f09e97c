/*
 * Represents one XML entry of a sent packet, with a command that opens its content. When the
 * command runs, `Kind` chooses which table is searched by `Id`. The stored bytes are loaded into
 * an `XmlDocument`, saved to a new temp file and passed to `Process.Start`. Nothing is written or
 * started when the record, file or content is missing.
 */
using SolteTia.Database;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Input;
using System.Xml;

namespace SolteTia
{
    public sealed class SentPacketSubItem : EdWpfPack.EdBaseViewModel
    {
        public ICommand OpenXmlCommand { get; }

        public SentPacketSubItem(Enums.SentPacketSubItemKind kind, int id, string info, string title)
        {
            Kind = kind;
            Id = id;
            Info = info;
            Title = title;


            // The command parameter is ignored; every run opens this item's own XML.
            OpenXmlCommand = new EdWpfPack.EdRelayCommand((x) => OpenXml());

        }

        public int _id;
        public string _info;
        public string _title;
        /// <summary>
        /// Fixed at construction; it picks the table that `OpenXml` queries.
        /// </summary>
        private Enums.SentPacketSubItemKind Kind { get; }
        public int Id { get => _id; set => this.SetPropertyCustom(ref _id, value); }
        public string Info { get => _info; set => this.SetPropertyCustom(ref _info, value); }
        public string Title { get => _title; set => this.SetPropertyCustom(ref _title, value); }

        private void OpenXml()
        {
            // A new GUID name each time, so repeated opens never overwrite an earlier temp file.
            var filePath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.xml");

            using (var db = new IPOContextA())
            {
                byte[] data = null;
                switch (this.Kind)
                {
                    case Enums.SentPacketSubItemKind.DeloXmlItem:
                        {
                            var item = db.DELO_XML_ITEMS.FirstOrDefault(x => x.Id == this.Id);
                            // Any missing link in the chain leaves `data` null, which ends the
                            // method before any file is written.
                            data = item?.AssociatedIpoFile?.FileContent?.Content;
                        }
                        break;
                    case Enums.SentPacketSubItemKind.InnInvXmlItem:
                        {
                            var item = db.INNINV_XML_ITEMS.FirstOrDefault(x => x.Id == this.Id);
                            data = item?.GeneratedIpoFile?.FileContent?.Content;
                        }
                        break;
                    // Kinds other than the two handled leave `data` null, so the command does
                    // nothing for them.
                    default:
                        break;
                }

                if (data == null) return;
                var doc = new XmlDocument();
                // Content is parsed with the encoding given by its byte-order mark or declaration.
                // Malformed XML throws here, before any
                // file is written. Re-saving through XmlDocument changes the formatting, not the
                // content.
                using (var ms = new MemoryStream(data)) doc.Load(ms);
                // Saving happens inside the `using` block, and the context is disposed only after
                // the file is written.
                doc.Save(filePath);
            }

            // Starts a process only if the save actually produced the file.
            if (File.Exists(filePath)) Process.Start(filePath);

        }
    }
}
