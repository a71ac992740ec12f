/*
 * Checks an identification type and number, then asks the compensation data source whether a
 * record exists for that document, given a minimum cache time. ValidarCache gets that cutoff from
 * the query date and passes it to ExisteDocumentoZalvazo, which counts the returned rows. Errors
 * come back through a MensajeError passed by ref rather than as exceptions, so false can mean
 * either no record or a failed query.
 */
using Servicios.zalvaZo.Models;
using ServiciosPrimarios.Models.ServicioCompensacionBDUA;
using System;
using System.Collections.Generic;
using System.Data;

namespace ServiciosPrimarios.Models.ZalvazoValidaciones
{
    class ValidarDocumento
    {

        /// <summary>
        /// Keys are uppercase and input is upper-cased before lookup, so "cc" is accepted as CC;
        /// only the keys are read here.
        /// </summary>
        public static readonly Dictionary<string, string> tipoIdentificacionMap = new Dictionary<string, string>
    {
        { "CC", "Cedula de Ciudadanía" },
        { "TI", "Tarjeta de Identidad" },
        { "CE", "Cedula de Extranjería" },
        { "PA", "Pasaporte" },
        { "RC", "Registro Civil" },
        { "NU", "No. Único de Id. Personal" },
        { "MS", "Menor sin Identificación" },
        { "AS", "Adulto sin identificación" },
        { "CD", "Carnet diplomático" },
        { "CN", "Certificado Nacido Vivo" },
        { "SC", "Salvo Conducto" },
        { "PE", "Per Especial Permanencia" },
        { "PT", "Permiso por Protección Temporal" },
        { "NI", "Numero Identificación Tributaria" }
    };

        public enum TipoConsulta
        {
            Compensacion = 0
        }

        /// <summary>
        /// Each failing check overwrites the message, so only the last problem is returned: a null
        /// type with an empty number yields Numero identificacion Obligatorio.
        /// </summary>
        public static MensajeError ValidarTipoDocumento(string tipoIdentificacion, string numeroIdentifiacion)
        {
            MensajeError mensaje = MensajeError.ValidarTipoError("", false);
            if (tipoIdentificacion != "" && tipoIdentificacion != null)
            {

                if (!tipoIdentificacionMap.ContainsKey(tipoIdentificacion.ToUpper()))
                {
                    mensaje = MensajeError.ValidarTipoError("Error Tipo Documentos ingresados", false);
                }
            }
            else
            {
                mensaje = MensajeError.ValidarTipoError("Tipo identificacion Obligatorio", false);
            }
            if (numeroIdentifiacion == "" || numeroIdentifiacion == null)
            {
                mensaje = MensajeError.ValidarTipoError("Numero identificacion Obligatorio", false);
            }

            return mensaje;

        }


        /// <summary>
        /// resultadoValidacion is written only when something throws, so callers should set it
        /// beforehand and check it whenever false comes back.
        /// </summary>
        public static bool ValidarCache(string tipoIdentificacion, string numeroIdentificacion, DateTime fechaConsulta
           , string conexionString, TipoConsulta tipoConsulta, ref MensajeError resultadoValidacion)
        {
            try
            {
                DateTime horaMinimaCache = ServiciosCompensacion.ConsultarHoraMinimaCache(fechaConsulta, conexionString);
                return ExisteDocumentoZalvazo(tipoIdentificacion, numeroIdentificacion, TipoConsulta.Compensacion, horaMinimaCache, conexionString, ref resultadoValidacion);
            }
            catch (Exception ex)
            {
                // Failures here keep the exception text, unlike the lookup's own error message.
                resultadoValidacion = MensajeError.ValidarTipoError("Error consulta cache " + ex.Message, true);
                return false;
            }
        }

        public static bool ExisteDocumentoZalvazo(string tipoIdentificacion, string numeroIdentificacion, TipoConsulta tipoConsulta
           , DateTime? horaMinimaCache,  string conexion, ref MensajeError resultadoValidacion)
        {
            // Starts empty, so any query type other than Compensacion ends with zero rows and
            // returns false.
            DataTable resultado = new DataTable();
            try
            {
                if (tipoConsulta == TipoConsulta.Compensacion)
                {
                    resultado = ServiciosCompensacion.ConsultarAfiliadoCompensacion(tipoIdentificacion, numeroIdentificacion, horaMinimaCache, conexion);
                }

                return resultado.Rows.Count > 0;
            }
            catch (Exception)
            {
                // The exception detail is dropped, and this message replaces whatever
                // resultadoValidacion held.
                resultadoValidacion = MensajeError.ValidarTipoError("Error al consultar base de datos Zalvazo", false);
                return false;
            }




        }



    }
}
