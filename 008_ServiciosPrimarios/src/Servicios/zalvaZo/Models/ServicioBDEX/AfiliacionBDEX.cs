using Microsoft.Extensions.Configuration;
using Servicios.zalvaZo.Models.Servicios;
using ServiciosPrimarios.Models;
using ServiciosPrimarios.Models.ZalvazoValidaciones;

namespace Servicios.zalvaZo.Models.ServicioBDEX
{
    /// <summary>
    /// Consulta de un afiliado en BDEX. Los errores vuelven en los campos del registro, nunca como
    /// excepción.
    /// </summary>
    public class AfiliacionBDEX
    {
        /// <summary>
        /// Valida el documento y las credenciales ADRES. La página de BDEX no está descrita en este
        /// repositorio, así que un documento válido vuelve con el error de creación del afiliado BDEX.
        /// </summary>
        public async Task<AfiliadoBDEX> ConsultaBdex(string tipoIdentificacion, string numeroIdentificacion, string usuarioAdres, string claveAdres, string conexionString, IBlobServices blobService, IConfiguration configuration)
        {
            // Misma hora de referencia que las demás consultas (UTC-5).
            DateTime fechaConsulta = DateTime.UtcNow.AddHours(-5);

            MensajeError mensajeError = ValidarDocumento.ValidarTipoDocumento(tipoIdentificacion, numeroIdentificacion);
            if (mensajeError.ErrorCodigo == 0)
            {
                mensajeError = MensajeError.ValidarTipoError(ConsultaPaginaPuntajeSisbenPlaywright.ValidarNumeroIdentificacion(numeroIdentificacion), false);
            }
            if (mensajeError.ErrorCodigo == 0 && (string.IsNullOrEmpty(usuarioAdres) || string.IsNullOrEmpty(claveAdres)))
            {
                mensajeError = MensajeError.ValidarTipoError("Falló Login Adres usuario y/o clave vacíos", false);
            }
            if (mensajeError.ErrorCodigo == 0)
            {
                mensajeError = MensajeError.ValidarTipoError("Error creacion afiliadoBDEX", false);
            }

            return AfiliadoBDEX.CrearAfiliadoBDEX(tipoIdentificacion, numeroIdentificacion, null,
                null, null, null, null, null, null, null, null,
                mensajeError.ErrorCodigo, mensajeError.ErrorMensaje, fechaConsulta, "", null);
        }
    }
}
