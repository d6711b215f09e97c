/*
 * One item under a sent package whose stored XML can be opened. OpenXmlCommand looks up the row
 * with this Id in the table chosen by Kind and loads that row's file content. It parses the
 * content as XML and saves it as a temporary .xml file. It then opens that file with the system's
 * default handler for the extension.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Xml;
using SolteTia.Database;
using SolteTia.Enums;

namespace MELVILIA.AIS.App.ViewModels
{
    public sealed class SentPacketSubItem : BaseViewModel
    {
        public SentPacketSubItem(SentPacketSubItemKind kind, 
                                 int id, 
                                 string info, 
                                 string title)
        {
            Kind = kind;
            Id = id;
            Info = info;
            Title = title;
            // The command is built once here and runs OpenXml synchronously on the thread that
            // executes it.
            OpenXmlCommand = new RelayCommand(() => OpenXml());
        }

        public ICommand OpenXmlCommand { get; }

        private SentPacketSubItemKind Kind { get; }
        public int _id;
        public int Id
        {
            get => _id;
            set => SetPropertyCustom(ref _id, value);
        }
        public string _info;
        public string Info
        {
            get => _info;
            set => SetPropertyCustom(ref _info, value);
        }
        public string _title;
        public string Title
        {
            get => _title;
            set => SetPropertyCustom(ref _title, value);
        }
        private void OpenXml()
        {
            // A new GUID name on every call means repeated opens never overwrite an earlier temp
            // file; nothing here deletes these files.
            var path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.xml");

            using (var ctx = new IPOContext(1))
            {
                byte[] content = null;
                // Only the pso and vo kinds load content; any other kind leaves content null and
                // the method returns early.
                switch (Kind)
                {
                    case SentPacketSubItemKind.pso:
                    {
                        var deloXmlItem = ctx.DELO_XML_ITEMS.FirstOrDefault(x => x.Id == Id);
                        content = deloXmlItem?.AssociatedIpoFile?.FileContent?.Content;
                        break;
                    }
                    case SentPacketSubItemKind.vo:
                    {
                        var innInvXmlItem = ctx.INNINV_XML_ITEMS.FirstOrDefault(x => x.Id == Id);
                        content = innInvXmlItem?.GeneratedIpoFile?.FileContent?.Content;
                        break;
                    }
                }

                // Also reached when no row has this Id or the row lacks a file or its content,
                // because of the null-conditional chain.
                if (content == null)
                    return;

                var xmlDocument = new XmlDocument();
                // With no resolver set, external resources such as a DTD or entities referenced by
                // the file are not fetched while loading.
                xmlDocument.XmlResolver = null;
                // The bytes are read with the encoding given by their byte-order mark or
                // declaration; the load throws if the content is not well-formed XML.
                using (var ms = new MemoryStream(content)) xmlDocument.Load(ms);
                // Save writes the parsed document in XmlDocument's own form instead of copying the
                // original bytes.
                xmlDocument.Save(path);
            }

            // The existence check skips opening if saving left no file; Process.Start on a path
            // opens it with the program associated with .xml.
            if (File.Exists(path))
                Process.Start(path);
        }
    }
}
