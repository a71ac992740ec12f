namespace EVDANO.CLib.Data
{
    using System;
    using System.Linq;
    using System.Xml.Linq;
    using System.Xml.Schema;

    public class CXml {
        /// <summary>
        /// Loads the XML file at path and returns the url attribute of the first element, at any
        /// depth, whose attribute nombreAtributo equals valorAtributo exactly. The comparison is
        /// case-sensitive. Returns null when no element matches.
        /// </summary>
        public static string searchUrlInSitemap(string path, string nombreAtributo, string valorAtributo) {
            return
                (from element in XElement.Load(path).Descendants()
                 where element.Attribute(nombreAtributo) != null && element.Attribute(nombreAtributo).Value == valorAtributo
                 select new {
                     title = (string)element.Attribute("title"),
                     url = element.Attribute("url").Value
                 }).FirstOrDefault()?.url;
        }
    }
}
