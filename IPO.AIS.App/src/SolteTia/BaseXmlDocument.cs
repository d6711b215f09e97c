using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SolteTia
{
    /// <summary>
    /// Базовый класс для формирования xml.
    /// </summary>
    public abstract class BaseXmlDocument : BaseXmlEntity
    {
        /// <summary>
        /// Заполняет XElement массивом строк (внутри должны быть произведены все проверки ограничений по длице и пр.)
        /// </summary>
        internal void FillXElementByLanguages(XElement node, List<string> languages)
        {
            // Also falls back to the default when the first item is null, even if later items are
            // not.
            if (languages?.FirstOrDefault() == null)
                languages = new List<string> { "рус" };

            // The Languages wrapper is added to the node before it is filled, so it sits where the
            // caller called this method.
            XElement xLangs = new XElement("Languages");
            node.Add(xLangs);
            // Items are written in list order; duplicates are kept.
            foreach (string strLang in languages)
            {
                xLangs.Add(new XElement("Language", strLang));
            }
        }
    }
}
