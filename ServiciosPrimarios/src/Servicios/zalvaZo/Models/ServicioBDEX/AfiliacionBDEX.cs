using System.Data.SqlClient;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Servicios.zalvaZo.Models.ServicioBDUA;
using Servicios.zalvaZo.Models.Servicios;
using ServiciosPrimarios.Models;
using ServiciosPrimarios.Models.ZalvazoValidaciones;
using ZalvaZo.Comunes;

namespace Servicios.zalvaZo.Models.ServicioBDEX
{
    /// <summary>
    /// Consulta de un afiliado en BDEX. Los errores vuelven en los campos del registro, nunca como
    /// excepción.
    /// </summary>
    public class AfiliacionBDEX
    {
        /// <summary>
        /// Página de la consulta BDEX, en el portal ADRES junto a su página de login
        /// (AlmacenClaves.UrlLoginAdres).
        /// </summary>
        private const string PaginaConsultaBdex = "ConsultaBDEX.aspx";

        /// <summary>
        /// Tiempo de espera de cada petición al portal, en milisegundos.
        /// </summary>
        private const int TiempoEspera = 30000;

        /// <summary>
        /// Valida el documento, hace login en ADRES con el usuario y la clave dados, consulta BDEX
        /// con esa sesión y guarda la página como soporte. Un documento que BDEX no lista vuelve con
        /// tipo y número vacíos.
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

            string html = "";
            if (mensajeError.ErrorCodigo == 0)
            {
                CookieCollection cookie = null;
                CookieContainer cookieContainer = null;
                HttpWebResponse httpResponse = null;
                // Las credenciales son las del usuario, no las de una EPS del administrador de claves:
                // sin código de EPS, un login fallido no bloquea claves guardadas.
                mensajeError = new AlmacenClaves().procesoLoginAdresXml("", usuarioAdres, claveAdres, conexionString, TiempoEspera, ref html, ref cookie, ref cookieContainer, ref httpResponse);

                if (mensajeError.ErrorCodigo == 0)
                {
                    try
                    {
                        // La cookie de sesión del login va en el mismo CookieContainer.
                        string url = new Uri(new Uri(AlmacenClaves.UrlLoginAdres), $"{PaginaConsultaBdex}?tipoDocumento={Uri.EscapeDataString(tipoIdentificacion.ToUpper())}&numeroDocumento={Uri.EscapeDataString(numeroIdentificacion)}").ToString();
                        html = PaginaWeb.HacerGetRequestPaginaWeb(url, "text/html", "es", "Mozilla/5.0", TiempoEspera, ref html, ref cookie, ref httpResponse, ref cookieContainer, false);
                        mensajeError = MensajeError.ValidarTipoError(html, false);
                    }
                    catch (Exception ex)
                    {
                        mensajeError = MensajeError.ValidarTipoError($"Falló consulta BDEX: {ex.Message}", true);
                    }
                }
            }

            if (mensajeError.ErrorCodigo != 0)
            {
                return AfiliadoBDEX.CrearAfiliadoBDEX(tipoIdentificacion, numeroIdentificacion, null,
                    null, null, null, null, null, null, null, null,
                    mensajeError.ErrorCodigo, mensajeError.ErrorMensaje, fechaConsulta, "", null);
            }

            // La página soporta la consulta, liste o no al afiliado. Un soporte fallido deja su error
            // en el registro, que vuelve igual con lo leído.
            string soporteGuid;
            using (SqlConnection conexion = new SqlConnection(conexionString))
            {
                int soporteId = (await MetodosComunes.GuardarSoporte(tipoIdentificacion, numeroIdentificacion, fechaConsulta, html, "AfiliadoBDEX", conexionString, blobService, configuration, conexion)).Value;
                if (soporteId == 0)
                {
                    mensajeError = MensajeError.ValidarTipoError("Error Registro Soporte", false);
                }
                soporteGuid = MetodosComunes.ObtenerSoporteGuid(soporteId, conexion);
            }

            string tipoLeido = LeerCampo(html, "TipoIdentificacion");
            string numeroLeido = LeerCampo(html, "NumeroIdentificacion");
            int existeAfiliado = tipoLeido == "" || numeroLeido == "" ? 0 : 1;
            DateTime? fechaAfiliacion = DateTime.TryParse(LeerCampo(html, "FechaAfiliacion"), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fecha) ? fecha : null;

            return AfiliadoBDEX.CrearAfiliadoBDEX(tipoLeido, numeroLeido, existeAfiliado,
                LeerCampo(html, "PrimerApellido"), LeerCampo(html, "SegundoApellido"), LeerCampo(html, "PrimerNombre"), LeerCampo(html, "SegundoNombre"),
                LeerCampo(html, "Estado"), LeerCampo(html, "Entidad"), fechaAfiliacion, LeerCampo(html, "Tipo"),
                mensajeError.ErrorCodigo, mensajeError.ErrorMensaje, fechaConsulta, soporteGuid, null);
        }

        /// <summary>
        /// Texto de la celda &lt;td id="campo"&gt; de la página BDEX; "" si la página no la tiene.
        /// </summary>
        private static string LeerCampo(string html, string campo)
        {
            Match celda = Regex.Match(html, $"<td id=\"{campo}\">(.*?)</td>", RegexOptions.Singleline);
            return celda.Success ? WebUtility.HtmlDecode(celda.Groups[1].Value).Trim() : "";
        }
    }
}
