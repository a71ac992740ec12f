using ZalvaZo.Comunes.Models;

namespace GestionCertificados.Models
{
    /// <summary>
    /// Una fila de un archivo de consulta masiva: la persona que se consulta.
    /// </summary>
    public interface ISolicitudCertificadoBase
    {
        string TipoIdentificacion { get; set; }
        string NumeroIdentificacion { get; set; }
    }

    /// <summary>
    /// Base de las filas de los archivos masivos. Sus propiedades públicas son los nombres de columna
    /// aceptados en el encabezado; la columna 0 es el tipo de consulta.
    /// </summary>
    public abstract class MasivaBase : ISolicitudCertificadoBase
    {
        public string TipoConsulta { get; set; }
        public string TipoIdentificacion { get; set; }
        public string NumeroIdentificacion { get; set; }
    }

    public class MasivaRegistraduria : MasivaBase
    {
        /// <summary>Tipo deducido de TipoIdentificacion; no es columna del archivo ni se envía.</summary>
        [Newtonsoft.Json.JsonIgnore]
        internal TipoServicioConsulta TipoCertificado { get; set; }
    }

    public class MasivaAfiliacionXml : MasivaBase { }

    public class MasivaAfiliacion1a1 : MasivaBase { }

    public class MasivaBdex : MasivaBase { }

    public class MasivaDnp : MasivaBase { }

    /// <summary>
    /// Columnas obligatorias de cada tipo de consulta (además de la columna 0).
    /// </summary>
    public class ListasMasivas
    {
        private static readonly string[] Identificacion = [nameof(MasivaBase.TipoIdentificacion), nameof(MasivaBase.NumeroIdentificacion)];

        public Dictionary<TipoServicioConsulta, string[]> PropiedadesObligatorias { get; } =
            Enum.GetValues<TipoServicioConsulta>().ToDictionary(x => x, x => x == TipoServicioConsulta.Invalida ? [] : Identificacion);
    }

    public static class TipoServicioConsultaExtension
    {
        /// <summary>
        /// Lee el tipo de consulta por su nombre (sin distinguir mayúsculas) o su número; cualquier
        /// otro texto es Invalida.
        /// </summary>
        public static TipoServicioConsulta TryParseTipoCertificado(this string? value) =>
            Enum.TryParse(value?.Trim(), true, out TipoServicioConsulta tipo) && Enum.IsDefined(tipo) ? tipo : TipoServicioConsulta.Invalida;
    }
}
