namespace Servicios.zalvaZo.Models
{
    /// <summary>
    /// Consulta del puntaje SISBEN; aquí solo la validación del número que comparten las consultas.
    /// </summary>
    public class ConsultaPaginaPuntajeSisbenPlaywright
    {
        /// <summary>
        /// Devuelve "" si el número sirve para consultar, o el texto de error que
        /// MensajeError.ValidarTipoError reconoce.
        /// </summary>
        public static string ValidarNumeroIdentificacion(string numeroIdentificacion)
        {
            if (string.IsNullOrWhiteSpace(numeroIdentificacion))
            {
                return "Numero identificacion Obligatorio";
            }
            return numeroIdentificacion.All(char.IsDigit) ? "" : "Número de Documento no Valido";
        }
    }
}
