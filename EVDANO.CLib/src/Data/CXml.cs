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
                (from qr in XElement.Load(path).Descendants()
                 where qr.Attribute(nombreAtributo) != null && qr.Attribute(nombreAtributo).Value == valorAtributo
                 select new {
                     title = (string)qr.Attribute("title"),
                     url = qr.Attribute("url").Value
                 }).FirstOrDefault()?.url;
        }
    }
}
