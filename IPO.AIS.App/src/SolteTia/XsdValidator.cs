/*
 * Checks an XML file on disk against one XSD file and reports the result as a bool plus an error
 * message. The handler turns the first validation error into an exception, which the try block
 * converts into the returned message.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using EdExtensions;

namespace SolteTia
{
    /// <summary>
    /// Проверка XML по XSD-файлу.
    /// </summary>
    public static class XsdValidator
    {
        /// <summary>
        /// Проверяет XML по XSD-файлу.
        /// </summary>
        /// <param name="pathToXml"></param>
        /// <param name="pathToXsd"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public static bool IsXmlValidated(string pathToXml, string pathToXsd, out string error)
        {
            error = string.Empty;
            XmlSchemaSet schemaSet = new XmlSchemaSet();
            // Only Validate runs inside the try. An exception from loading the schema or reading
            // the XML reaches the caller instead of filling error.
            schemaSet.Add("", pathToXsd);
            using (var xmlReader = XmlReader.Create(pathToXml))
            {
                XDocument xDoc = XDocument.Load(xmlReader);
                try
                {
                    xDoc.Validate(schemaSet, ValidationEventHandler);
                    return true;
                }
                catch (Exception ex)
                {
                    error = ex.GetRootMessage();
                    return false;
                }
            }
        }
        static void ValidationEventHandler(object sender, ValidationEventArgs e)
        {
            // Warnings are ignored. Throwing on the first error stops validation there, so error
            // holds only that one message.
            if (e.Severity == XmlSeverityType.Error)
                throw new Exception("Ошибка валидации: " + e.Message);
        }
    }
}
