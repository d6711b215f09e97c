/*
 * Shared base for the XML builders: date format strings, two XML namespaces, and the declaration
 * (XML 1.0, UTF-8, standalone "no") that each derived Create passes to its new XDocument.
 */
using System.Xml.Linq;

namespace SolteTia
{
    /// <summary>
    /// Базовый класс для сериализации/десерилиализации справок xml.
    /// </summary>
    public abstract class BaseXmlEntity
    {
        public const string FORMAT_DATE_AND_TIME = "yyyy-MM-dd HH:mm:ss";
        public const string FORMAT_DATE_ONLY = "yyyy-MM-dd";

        internal XNamespace EnvXN => "http://schemas.xmlsoap.org/soap/envelope/";
        internal XNamespace ArcXN => "http://archive-schemas.example/projets/archive";
        internal readonly XDeclaration _xdeclaration = new XDeclaration("1.0", "UTF-8", "no");
    }
}
