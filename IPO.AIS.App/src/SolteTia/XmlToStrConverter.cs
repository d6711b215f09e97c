/*
 * Turns objects and XML documents into text. ConvertXmlToString serializes to a string,
 * ConvertXmlDocToFile serializes to an indented file, and XDocToBase64 saves a document to a file
 * and returns that file's content in Base64. The file writers use UTF-8 without a byte-order mark.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace SolteTia
{
    public static class XmlToStrConverter
    {
        public static string ConvertXmlToString<T>(T obj)
        {
            string str = null;
            // Uses the runtime type, so a derived instance serializes with its own members;
            // Utf8StringWriter makes the XML declaration say utf-8.
            XmlSerializer serializer = new XmlSerializer(obj.GetType());
            using (var memoryStream = new Utf8StringWriter())
            {
                serializer.Serialize(memoryStream, obj);
                str = memoryStream.ToString();
            }
            return str;
        }

        public static void ConvertXmlDocToFile<T>(T sourceXmlInstance, string filePath)
        {
            // Uses the compile-time type T, unlike ConvertXmlToString.
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
            using (XmlTextWriter writer = new XmlTextWriter(filePath, new UTF8Encoding(false)))//чтобы не было BOM
            {
                writer.Formatting = Formatting.Indented;
                xmlSerializer.Serialize(writer, sourceXmlInstance);
            }
        }

        public static string XDocToBase64(string path, XDocument xdoc)
        {
            using (var writer = new XmlTextWriter(path, new UTF8Encoding(false)))//чтобы не было BOM
            {
                xdoc.Save(writer);
            }
            // The file at path is overwritten and left in place; its text is re-encoded as UTF-8
            // before the Base64 step.
            var xmlTextVariant = File.ReadAllText(path);
            var bytes = Encoding.UTF8.GetBytes(xmlTextVariant);
            var xmlTextBase64 = System.Convert.ToBase64String(bytes);
            return xmlTextBase64;
        }

    }
}
