using Servicios.zalvaZo.Models;
using Servicios.zalvaZo.Models.Servicios;
using Servicios.zalvaZo.Models.ServicioBDEX;
using ZalvaZo.Comunes.AccesoDatos;
using ZalvaZo.Comunes.ErrorHandler;
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Servicios.zalvaZo.Models.ServicioResolucion1164.Models;
using Servicios.zalvaZo.Models.ServicioProcesarXml.Models.Mapeo;
using ServiciosPrimarios.Services;
using ServiciosPrimarios.Models.ServicioCompensacionBDUA;

namespace ServiciosPrimarios.Models
{
    /// <summary>
    /// Runs the BDEX check before an enrollment and turns the lookup into a status code, a message
    /// and a blocking flag.
    /// </summary>
    public class ValidacionesMelbevikRC
    {
        /// <summary>
        /// The credentials and connection string go straight to the lookup. The result always comes
        /// back, because error paths are reported through its fields rather than thrown.
        /// </summary>
        public async Task<ResultadoValidacionBDEX> ValidacionBDEX(string TipoIdentificacion, string NumeroIdentificacion, string UsuarioAdres, string ClaveAdres, string ConexionString, Servicios.zalvaZo.Models.Servicios.IBlobServices blobService, IConfiguration configuration)
        {
            ResultadoValidacionBDEX resultadoValidacion = new ResultadoValidacionBDEX();
            MensajeError mensajeError = new MensajeError();
            AfiliacionBDEX A_BDEX = new AfiliacionBDEX();
            if (mensajeError.ErrorCodigo == 0)
            {
                AfiliadoBDEX infoAfiliadoBDEX = new AfiliadoBDEX();
                string htmlConsulta = "";

                // The returned record must be non-null, since its fields are read right below.
                infoAfiliadoBDEX = await A_BDEX.ConsultaBdex(TipoIdentificacion, NumeroIdentificacion, UsuarioAdres, ClaveAdres, ConexionString, blobService, configuration);
                // htmlConsulta stays empty on every path of this method.
                resultadoValidacion.htmlConsulta = htmlConsulta;


                if (mensajeError.ErrorCodigo == 0)
                {
                    // An empty type or number means the person is not listed, which gives status
                    // 1. A null value is not equal to "" and falls through to the Estado check.
                    if (infoAfiliadoBDEX.TipoIdentificacion == "" | infoAfiliadoBDEX.NumeroIdentificacion == "")
                    {
                        resultadoValidacion.respuestaDetalladaValidacion = "El afiliado no se encuentra registrado en BDEX";
                        resultadoValidacion.estadoValidacion = 1;
                    }
                    else if (infoAfiliadoBDEX.Estado == "ACTIVO")
                    {
                        resultadoValidacion.respuestaDetalladaValidacion = "El afiliado se encuentra Activo en BDEX";
                        resultadoValidacion.estadoValidacion = 2;
                    }
                    else
                    {
                        resultadoValidacion.respuestaDetalladaValidacion = "El afiliado se encuentra " + infoAfiliadoBDEX.Estado + " en BDEX";
                        resultadoValidacion.estadoValidacion = 1;
                    }
                }
                else
                {
                    // Codes 3, 11, 21, 22 and 23 are the only ones treated as login errors. Only
                    // they set bloquearParametrosAdres, which blocks the enrollment.
                    if (mensajeError.ErrorCodigo == 3 | mensajeError.ErrorCodigo == 11 | mensajeError.ErrorCodigo == 21 | mensajeError.ErrorCodigo == 22 | mensajeError.ErrorCodigo == 23)
                    {

                        resultadoValidacion.respuestaDetalladaValidacion = mensajeError.ErrorMensaje;
                        resultadoValidacion.estadoValidacion = 5; //Error Login 
                        resultadoValidacion.bloquearParametrosAdres = true; // No permite Continuar con las validaciones internas de ADRES por lo que no podrá guardar el registro y no se permitirá cerrar el modal de validaciones AntesAfiliacion por lo que se bloqueará la afiliación    
                    }
                    else
                    {
                        resultadoValidacion.respuestaDetalladaValidacion = mensajeError.ErrorMensaje;
                        // Every other error code gives status 4, which leaves the enrollment open.
                        resultadoValidacion.estadoValidacion = 4; //Error validación por lo que no se sabe si se puede o no afiliar y se le sigue dando la opción de afiliar, hacer cobro y que lo rechce ADRES
                    }
                }
            }
            else
            {
                if (mensajeError.ErrorCodigo == 3 | mensajeError.ErrorCodigo == 11 | mensajeError.ErrorCodigo == 21 | mensajeError.ErrorCodigo == 22 | mensajeError.ErrorCodigo == 23)
                {
                    resultadoValidacion.respuestaDetalladaValidacion = mensajeError.ErrorMensaje;
                    resultadoValidacion.estadoValidacion = 5; //Error Login 
                    resultadoValidacion.bloquearParametrosAdres = true; // No permite Continuar con las validaciones internas de ADRES por lo que no podrá guardar el registro y no se permitirá cerrar el modal de validaciones
                }
                else
                {
                    resultadoValidacion.respuestaDetalladaValidacion = mensajeError.ErrorMensaje;
                    resultadoValidacion.estadoValidacion = 4; //Error validación por lo que no se sabe si se puede o no afiliar y se le sigue dando la opción de afiliar, hacer cobro y que lo rechce ADRES
                }

            }

            return resultadoValidacion;
        }
    }
}
