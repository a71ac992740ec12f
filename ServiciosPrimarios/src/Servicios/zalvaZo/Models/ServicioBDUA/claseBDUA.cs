/*
 * Plain data classes with no logic of their own, used to carry results and records between
 * callers. The load/unload result nests a list of ArchivosXmlEstado, and the download result nests
 * a list of afiliadoBDUAXml. The only behaviour is in ArchivosXmlEstado's two constructors, which
 * set different starting values.
 */
using System.Collections.Generic;

namespace Servicios.zalvaZo.Models.ServicioBDUA
{
    public class ConsultaArchivosEtapasSoloCargaoSoloDescargaResult
    {
        public bool corriendo { get; set; }
        public string EstadoDescripcion { get; set; }
        public int Estado { get; set; }
        /// <summary>
        /// Nothing here creates this list, so it stays null until a caller assigns one.
        /// </summary>
        public List<ArchivosXmlEstado> ListaArchivosXmlEstado { get; set; }
        public string NombreArchivo { get; set; }

        public bool YaHizoLogin { get; set; }
    }
    public class ZalvazoValidacionXMLResultado
    {
        public int estadoValidacion { get; set; }
        public string respuestaDetalladaValidacion { get; set; }
        public bool bloquearParametrosAdres { get; set; }
        public string archivosResultado { get; set; }
    }
    /// <summary>
    /// Carries the same first three fields as ZalvazoValidacionXMLResultado. In place of a single
    /// string of result files, it holds a list of records that can be null.
    /// </summary>
    public class ZalvazoDescargaXmlResultado
    {
        public int estadoValidacion { get; set; }
        public string? respuestaDetalladaValidacion { get; set; }
        public bool bloquearParametrosAdres { get; set; }
        public List<afiliadoBDUAXml>? Consultados { get; set; }

    }
    /// <summary>
    /// Every field, dates and counts included, is a nullable string, so any parsing or checking has
    /// to happen wherever the values are read.
    /// </summary>
    public class afiliadoBDUAXml
    {
        public string? IDENTIFICADOR { get; set; }
        public string? SERIAL { get; set; }
        public string? TIPO_IDENTIFICACION { get; set; }
        public string? NUMERO_IDENTIFICACION { get; set; }
        public string? PRIMER_NOMBRE { get; set; }
        public string? SEGUNDO_NOMBRE { get; set; }
        public string? PRIMER_APELLIDO { get; set; }
        public string? SEGUNDO_APELLIDO { get; set; }
        public string? NACIMIENTO_FECHA { get; set; }
        public string? DEPTO { get; set; }
        public string? MUNI { get; set; }
        public string? ESTADO { get; set; }
        public string? ENT_ID { get; set; }
        public string? ENTIDAD { get; set; }
        public string? REGIMEN { get; set; }
        public string? FECHA_CONTRATO { get; set; }
        public string? FECHA_FIN_CONTRATO { get; set; }
        public string? AFILIACION_ENTIDAD_FECHA { get; set; }
        public string? ESTADO_FECHA { get; set; }
        public string? TIPO_AFILIADO { get; set; }
        public string? FECHA_AFILIACION_EFECTIVA { get; set; }
        public string? cantidad_grp_fml { get; set; }
        public string? cruce_bdex_rnec { get; set; }
    }
    public class ArchivosXmlEstado
    {

        public string? nombreArchivo { get; set; }
        public int? consecutivoArchivo { get; set; }
        public string? estadoProcesoArchivo { get; set; }
        public int? contadorErroresArchivo { get; set; }
        public int? contadorVolverACargarArchivo { get; set; }

        /// <summary>
        /// Sets both text fields to empty strings and all three counters to null, so a record built
        /// this way has no sequence number or counts.
        /// </summary>
        public ArchivosXmlEstado()
        {
            nombreArchivo = "";
            consecutivoArchivo = null;
            estadoProcesoArchivo = "";
            contadorErroresArchivo = null;
            contadorVolverACargarArchivo = null;
        }
        /// <summary>
        /// Unlike the parameterless constructor, this one sets the state text to "Inicial" and both
        /// counters to 0, so callers can add to them without checking for null.
        /// </summary>
        public ArchivosXmlEstado(string nombreArchivo, int consecutivoArchivo)
        {
            this.nombreArchivo = nombreArchivo;
            this.consecutivoArchivo = consecutivoArchivo;
            this.estadoProcesoArchivo = "Inicial";
            this.contadorErroresArchivo = 0;
            this.contadorVolverACargarArchivo = 0;

        }
    }
}
