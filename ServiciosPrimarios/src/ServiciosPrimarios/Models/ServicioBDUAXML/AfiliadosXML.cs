/*
 * Maps affiliate query XML to objects through XmlSerializer: an afiliados root holds repeated
 * Consultados elements, each read into one affiliate record. With no per-property attributes,
 * property names are the child element names, so renaming a property changes the XML it matches.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ServiciosPrimarios.Models.ServicioBDUAXML
{
    [XmlRoot(ElementName = "afiliados")]
    public class AfiliadosXML
    {

        /// <summary>
        /// Each Consultados child becomes one entry; the item class's own XmlRoot is ignored when
        /// it is nested like this.
        /// </summary>
        [XmlElement(ElementName = "Consultados")]
        public List<ListaAfiliadosXML> Consultados { get; set; }

    }


    [XmlRoot(ElementName = "Consultados")]
    public class ListaAfiliadosXML
    {
        /// <summary>
        /// Every field stays a string, dates included, so no date or code format is checked when
        /// the XML is read.
        /// </summary>
        public string IDENTIFICADOR { get; set; }
        public string SERIAL { get; set; }
        public string TIPO_IDENTIFICACION { get; set; }
        public string NUMERO_IDENTIFICACION { get; set; }
        public string PRIMER_NOMBRE { get; set; }
        public string SEGUNDO_NOMBRE { get; set; }
        public string PRIMER_APELLIDO { get; set; }
        public string SEGUNDO_APELLIDO { get; set; }
        public string NACIMIENTO_FECHA { get; set; }
        public string DEPTO { get; set; }
        public string MUNI { get; set; }
        public string ESTADO { get; set; }
        public string ENT_ID { get; set; }
        public string ENTIDAD { get; set; }
        public string REGIMEN { get; set; }
        public string FECHA_CONTRATO { get; set; }
        public string FECHA_FIN_CONTRATO { get; set; }
        public string AFILIACION_ENTIDAD_FECHA { get; set; }
        public string ESTADO_FECHA { get; set; }
        public string TIPO_AFILIADO { get; set; }
        public string FECHA_AFILIACION_EFECTIVA { get; set; }
        public string cantidad_grp_fml { get; set; }
        public string cruce_bdex_rnec { get; set; }

        /// <summary>
        /// The only non-string field; it stays false when the element is absent.
        /// </summary>
        public bool EXISTE { get; set; } 
    }

    [XmlRoot(ElementName = "Consultados")]
    public class ListaAfiliadosConsultarXML
    {
        public string TipoIdentificacion { get; set; }
        public string NumeroIdentificacion { get; set; }
    }

    /// <summary>
    /// With no XmlRoot, the root element name defaults to the class name.
    /// </summary>
    public class ParametroValidacionCredencialesXML
    {
        public string EpsCodigo { get; set; }
        public string UsuarioXml { get; set; }
        public string ClaveXml { get; set; }
    }





}
