/*
 * Defines the request and record shapes for affiliate lookups, and the step that turns one BDEX
 * lookup into a ResultadoValidacionBDEX. ValidacionBDEX creates an AfiliacionBDEX and awaits its
 * ConsultaBdex with the caller's identity, ADRES credentials, connection string, blob service and
 * configuration. It then copies the returned AfiliadoBDEX's error code and message into a
 * MensajeError. That code decides the outcome: zero leads to checks on the record's identity and
 * Estado, a login-type code locks the ADRES parameters, and any other code reports a validation
 * error. Each call builds its own objects, so calls share no state.
 */
using Servicios.zalvaZo.Models;
using Servicios.zalvaZo.Models.Servicios;
using Servicios.zalvaZo.Models.ServicioBDEX;
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using ServiciosPrimarios.Models.ServicioCompensacionBDUA;

namespace ServiciosPrimarios.Models
{
    /// <summary>
    /// Carries one query's identity, names, a numeric service selector and the ADRES user and
    /// password.
    /// </summary>
    public class SolicitudServiciosConsulta
    {
        public string TipoIdentificacion { get; set; }
        public string NumeroIdentificacion { get; set; }
        public string PrimerApellido { get; set; }
        public string SegundoApellido { get; set; }
        public string PrimerNombre { get; set; }
        public string SegundoNombre { get; set; }
        public int TipoServico { get; set; }
        public string UsuarioAdres { get; set; }
        public string ClaveAdres { get; set; }
    }
}
namespace ServiciosPrimarios.Models
{
    public class AfiliadoBDEX
    {
        public string TipoIdentificacion { get; set; }
        public string NumeroIdentificacion { get; set; }
        /// <summary>
        /// Only the value 1 makes CrearAfiliadoBDEX fill in names, Estado, Entidad,
        /// FechaAfiliacion, Tipo and PorcentajeSimilitudFonetica; null or any other value leaves
        /// them null.
        /// </summary>
        public int? ExisteAfiliado { get; set; }
        public string PrimerApellido { get; set; }
        public string SegundoApellido { get; set; }
        public string PrimerNombre { get; set; }
        public string SegundoNombre { get; set; }
        public int ErrorCodigo { get; set; }
        public string ErrorMensaje { get; set; }
        public DateTime? FechaConsulta { get; set; }
        public string SoporteId { get; set; }
        public int? PorcentajeSimilitudFonetica { get; set; }
        public string Estado { get; set; }
        public string Entidad { get; set; }
        public DateTime? FechaAfiliacion { get; set; }
        public string Tipo { get; set; }

        public int Consultado { get; set; }

        /// <summary>
        /// Builds the record in one of two shapes, chosen by existeAfiliado. Identity, error code
        /// and message, query date and SoporteId are copied in both shapes. The personal and
        /// affiliation arguments are kept only for a found affiliate.
        /// </summary>
        public static AfiliadoBDEX CrearAfiliadoBDEX(string tipoIdentificacion, string numeroIdentificacion,
                                                int? existeAfiliado, string primerApellido, string segundoApellido,
                                                string primerNombre, string segundoNombre, string estado,
                                                string entidad, DateTime? fechaAfiliacion, string tipo,
                                                int idMensajeError, string mensajeError, DateTime? fechaConsulta,
                                                string soporteId, int? porcentajeSimilitudFonetica)
        {
            // A null existeAfiliado compares false here, so null, 0 and 2 all take the reduced
            // shape below.
            if (existeAfiliado == 1)
            {
                return new AfiliadoBDEX
                {
                    TipoIdentificacion = tipoIdentificacion,
                    NumeroIdentificacion = numeroIdentificacion,
                    ExisteAfiliado = existeAfiliado,
                    PrimerApellido = primerApellido,
                    SegundoApellido = segundoApellido,
                    PrimerNombre = primerNombre,
                    SegundoNombre = segundoNombre,
                    Estado = estado,
                    Entidad = entidad,
                    FechaAfiliacion = fechaAfiliacion,
                    Tipo = tipo,
                    ErrorCodigo = idMensajeError,
                    ErrorMensaje = mensajeError,
                    FechaConsulta = fechaConsulta,
                    SoporteId = soporteId,
                    PorcentajeSimilitudFonetica = porcentajeSimilitudFonetica
                };
            }
            // The estado, entidad, name and similarity arguments are dropped here, so reading
            // Estado on this record gives null.
            return new AfiliadoBDEX
            {
                TipoIdentificacion = tipoIdentificacion,
                NumeroIdentificacion = numeroIdentificacion,
                ExisteAfiliado = existeAfiliado,
                ErrorCodigo = idMensajeError,
                ErrorMensaje = mensajeError,
                FechaConsulta = fechaConsulta,
                SoporteId = soporteId
            };
        }
    }
}

namespace ServiciosPrimarios.Models
{
    /// <summary>
    /// Internal, so only code in this assembly can use this shape; its fields are plain strings
    /// apart from resultado and the lock flag.
    /// </summary>
    internal class ZalvazoValidacion
    {
        public string tipoValidacion { get; set; }
        public int resultado { get; set; }
        public string eps { get; set; }
        public string mensaje { get; set; }
        public string codigoEPS { get; set; }
        public string html { get; set; }
        public bool bloquearParametrosAdres { get; set; }

        public string regimen { get; set; }
        public string estado { get; set; }

        public string fechaAfiliacion { get; set; }
        public string tipoIdentificacion { get; set; }
        public string numeroIdentificacion { get; set; }
        public string apellido1 { get; set; }
        public string apellido2 { get; set; }
        public string nombre1 { get; set; }
        public string nombre2 { get; set; }
        public string nombreMunicipio { get; set; }

        public string tipoAfiliado { get; set; }

        public string nivelSisben { get; set; }
        public string puntajeSisben { get; set; }
        public string fichaSisben { get; set; }

    }
}

namespace ServiciosPrimarios.Models
{
    public class ValidacionesMelbevikRC
    {
        /// <summary>
        /// Awaits a single BDEX lookup and maps it to a status. A missing or non-active affiliate
        /// gives 1, an ACTIVO one gives 2, login-type error codes give 5 and set the lock, and any
        /// other error gives 4. bloquearParametrosAdres keeps its default false on every branch
        /// except the login one.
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

                // The credentials, connection string, blob service and configuration are only
                // passed through; this method reads nothing but the returned record.
                infoAfiliadoBDEX = await A_BDEX.ConsultaBdex(TipoIdentificacion, NumeroIdentificacion, UsuarioAdres, ClaveAdres, ConexionString, blobService, configuration);
                // The lookup reports its errors on the record, so the checks below read them from it.
                mensajeError = new MensajeError { ErrorCodigo = infoAfiliadoBDEX.ErrorCodigo, ErrorMensaje = infoAfiliadoBDEX.ErrorMensaje };
                resultadoValidacion.htmlConsulta = htmlConsulta;


                if (mensajeError.ErrorCodigo == 0)
                {
                    // An empty type or number on an error-free record is read as "not registered"
                    // and allows affiliation (status 1). Both operands of | are evaluated, and
                    // either empty string is enough.
                    if (infoAfiliadoBDEX.TipoIdentificacion == "" | infoAfiliadoBDEX.NumeroIdentificacion == "")
                    {
                        resultadoValidacion.respuestaDetalladaValidacion = "El afiliado no se encuentra registrado en BDEX";
                        resultadoValidacion.estadoValidacion = (int)ResultadoValidacionBDUA.estadoValidacionEnum.PosibleProcederAfiliacion;
                    }
                    else if (infoAfiliadoBDEX.Estado == "ACTIVO")
                    {
                        // Exact, case-sensitive match on "ACTIVO": the person already has an
                        // active affiliation, so status 2 stops the new one.
                        resultadoValidacion.respuestaDetalladaValidacion = "El afiliado se encuentra Activo en BDEX";
                        resultadoValidacion.estadoValidacion = (int)ResultadoValidacionBDUA.estadoValidacionEnum.NoPosibleProcederAfiliacion;
                    }
                    else
                    {
                        // Any other Estado is echoed into the message and still allows
                        // affiliation. For example, "RETIRADO" produces "El afiliado se encuentra
                        // RETIRADO en BDEX" with status 1, and a null Estado concatenates as an
                        // empty string.
                        resultadoValidacion.respuestaDetalladaValidacion = "El afiliado se encuentra " + infoAfiliadoBDEX.Estado + " en BDEX";
                        resultadoValidacion.estadoValidacion = (int)ResultadoValidacionBDUA.estadoValidacionEnum.PosibleProcederAfiliacion;
                    }
                }
                else
                {
                    // Codes 3, 11, 21, 22 and 23 form the login set, and the lookup's own message
                    // is passed to the user unchanged. For example, code 21 maps to status 5 with
                    // the lock set, while code 7 falls to the branch below.
                    if (mensajeError.ErrorCodigo == 3 | mensajeError.ErrorCodigo == 11 | mensajeError.ErrorCodigo == 21 | mensajeError.ErrorCodigo == 22 | mensajeError.ErrorCodigo == 23)
                    {

                        resultadoValidacion.respuestaDetalladaValidacion = mensajeError.ErrorMensaje;
                        resultadoValidacion.estadoValidacion = (int)ResultadoValidacionBDUA.estadoValidacionEnum.ErrorLogin; //Error Login 
                        resultadoValidacion.bloquearParametrosAdres = true; // No permite Continuar con las validaciones internas de ADRES por lo que no podrá guardar el registro y no se permitirá cerrar el modal de validaciones AntesAfiliacion por lo que se bloqueará la afiliación    
                    }
                    else
                    {
                        // Any nonzero code outside the login set passes its message through with
                        // status 4 and leaves the lock false.
                        resultadoValidacion.respuestaDetalladaValidacion = mensajeError.ErrorMensaje;
                        resultadoValidacion.estadoValidacion = (int)ResultadoValidacionBDUA.estadoValidacionEnum.ErrorValidacion; //Error validación por lo que no se sabe si se puede o no afiliar y se le sigue dando la opción de afiliar, hacer cobro y que lo rechce ADRES
                    }
                }
            }
            else
            {
                // Uses the same code set and outcomes as the inner branch, so a change to one list
                // should be made in both.
                if (mensajeError.ErrorCodigo == 3 | mensajeError.ErrorCodigo == 11 | mensajeError.ErrorCodigo == 21 | mensajeError.ErrorCodigo == 22 | mensajeError.ErrorCodigo == 23)
                {
                    resultadoValidacion.respuestaDetalladaValidacion = mensajeError.ErrorMensaje;
                    resultadoValidacion.estadoValidacion = (int)ResultadoValidacionBDUA.estadoValidacionEnum.ErrorLogin; //Error Login 
                    resultadoValidacion.bloquearParametrosAdres = true; // No permite Continuar con las validaciones internas de ADRES por lo que no podrá guardar el registro y no se permitirá cerrar el modal de validaciones
                }
                else
                {
                    resultadoValidacion.respuestaDetalladaValidacion = mensajeError.ErrorMensaje;
                    resultadoValidacion.estadoValidacion = (int)ResultadoValidacionBDUA.estadoValidacionEnum.ErrorValidacion; //Error validación por lo que no se sabe si se puede o no afiliar y se le sigue dando la opción de afiliar, hacer cobro y que lo rechce ADRES
                }

            }

            // Every branch above sets both the message and the status, so the returned status is
            // always 1, 2, 4 or 5.
            return resultadoValidacion;
        }
    }
}
