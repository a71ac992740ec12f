/*
 * Stores and reads affiliate compensation data in two tables: one header row per identification
 * type and number in cai_CompensacionAfiliadoInformacion, and its period history in
 * cpc_CompensacionPeriodosCompensados linked by cai_Id. ConsultarHoraMinimaCache turns a query
 * time into a cutoff that ConsultarAfiliadoCompensacion can use to ignore header rows queried
 * before it. Insert and update both resolve the header's cai_Id through
 * ObtenerIdAfiliadoCompensacion, then write the history through InsertarPeriodosCompensados, so
 * the header must exist before any history is written. The write methods report failures as a
 * MensajeError, while the two query methods let database exceptions propagate.
 */
using Comunes.Servicio.Extensions;
using GestionCertificados.Models;
using EVDANO.CLib.Data;
using Servicios.zalvaZo.Models;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;

namespace ServiciosPrimarios.Models.ServicioCompensacionBDUA
{
    /// <summary>
    /// Stateless static helpers; every method opens its own SqlConnection from the connection
    /// string it receives, so no connection or transaction is shared between calls.
    /// </summary>
    public class ServiciosCompensacion
    {
        /// <summary>
        /// Convierte periodos como "2025-09" o "01/2025" a un DateTime (primer día de mes).
        /// Devuelve null si no puede parsear.
        /// </summary>
        private static DateTime? ConvertirPeriodoAFecha(string periodo)
        {
            // Null, empty or blank periods go to the database as NULL through the callers' DBNull
            // fallback.
            if (string.IsNullOrWhiteSpace(periodo)) return null;
            try
            {
                // Formato "YYYY-MM"
                if (periodo.Length == 7 && periodo[4] == '-')
                {
                    // "2025-09" becomes "2025-09-01" and parses to 1 September 2025; "2025-13"
                    // matches the shape but fails the exact parse and falls through.
                    if (DateTime.TryParseExact(periodo + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                        return dt;
                }

                // Formato "MM/yyyy"
                if (periodo.Length == 7 && periodo[2] == '/')
                {
                    // "09/2025" becomes "01/09/2025", giving the same 1 September 2025; only
                    // two-digit months are accepted because the length must be exactly 7.
                    if (DateTime.TryParseExact("01/" + periodo, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                        return dt;
                }

                // A 7-character value such as "2025/09" has neither '-' at index 4 nor '/' at
                // index 2, so it ends here as null.
                return null;
            }
            catch
            {
                return null;
            }
        }




        /// <summary>
        /// Consulta en la tabla "consulta.cai_CompensacionAfiliadoInformacion" la informacion de compensacion del afiliado
        /// </summary>
        /// <param name="tipoIdentificacion">Tipo doc del afiliado a consultar</param>
        /// <param name="numeroIdentificacion">Numero de doc del afiliado a consultar</param>
        public static DataTable ConsultarAfiliadoCompensacion(
            string tipoIdentificacion
            , string numeroIdentificacion
            , DateTime? horaMinimaCache
            , string conexionString
        )
        {
            // NOLOCK reads the header without waiting on locks, so a row being written
            // concurrently may be seen in an uncommitted state.
            string query = @"SELECT cai_Id, cai_IdentificacionTipo, cai_IdentificacionNumero, cai_ExisteAfiliado, cai_Apellido1, cai_Apellido2, cai_Nombre1, cai_Nombre2, cai_UltimoPeriodoCompensado, cai_EpsEoc, cai_TipoAfiliacion, cai_FechaConsulta, sco_Id 
                FROM consulta.cai_CompensacionAfiliadoInformacion (NOLOCK)
                WHERE cai_IdentificacionTipo = @TipoDoc
                    AND cai_IdentificacionNumero = @Documento";

            DataTable resultadoConsulta;

            using (SqlConnection conexion = new SqlConnection(conexionString))
            {
                // Parameters are collected in a list so the optional cache filter can add one only
                // when it is used.
                List<SqlParameter> parametros = new List<SqlParameter>{
                    new SqlParameter("TipoDoc", tipoIdentificacion),
                    new SqlParameter("Documento", numeroIdentificacion)
                };

                // Without a cutoff every stored row for the document is returned regardless of its
                // age.
                if (horaMinimaCache.HasValue)
                {
                    parametros.Add(new SqlParameter("horaMinimaCache", horaMinimaCache));
                    // Appended after the document filter, so the cutoff narrows the match instead
                    // of replacing it; e.g. cutoff 09:00 keeps a row queried at 09:30 and drops
                    // one from 08:59.
                    query += " AND cai_FechaConsulta >= @horaMinimaCache";
                }

                resultadoConsulta = CSql.Select(conexion, query, parametros.ToArray());
            }

            // An empty table means no row exists or, with a cutoff, none is recent enough; callers
            // must check the row count.
            return resultadoConsulta;
        }

        /// <summary>
        /// Returns the header id, or -1 with resultadoValidacion set to a 400 error when nothing
        /// matches or a 500-style error when the query throws; on success resultadoValidacion is
        /// left untouched, which is what callers test.
        /// </summary>
        public static int ObtenerIdAfiliadoCompensacion(
            string tipoIdentificacion,
            string numeroIdentificacion,
            string conexionString,
            ref MensajeError resultadoValidacion)
        {
            string query = @"SELECT cai_Id
                                        FROM consulta.cai_CompensacionAfiliadoInformacion
                                        WHERE cai_IdentificacionTipo = @TipoDoc
                                        AND cai_IdentificacionNumero = @Documento ";
            try
            {
                using (SqlConnection conexion = new SqlConnection(conexionString))
                {
                    // Unlike ConsultarAfiliadoCompensacion, this read has no NOLOCK hint and no
                    // cache-time filter.
                    var result = CSql.Select(conexion, query, new SqlParameter("TipoDoc", tipoIdentificacion), new SqlParameter("Documento", numeroIdentificacion));

                    if (result.Rows.Count == 0)
                    {
                        resultadoValidacion = new MensajeError()
                        {
                            ErrorCodigo = 400,
                            ErrorMensaje = "No se encontra la compensacion del afiliado"
                        };

                        return -1;
                    }

                    // If several headers share the same type and number, the id of whichever row
                    // the server returns first is used, since the query has no ORDER BY.
                    return Convert.ToInt32(result.Rows[0]["cai_Id"]);
                }
            }
            catch (Exception ex)
            {
                // The exception text is kept in the message so callers can surface it; -1 is never
                // a valid id for later statements.
                resultadoValidacion = MensajeError.ValidarTipoError($"Error al consultar la compensacion del afiliado: {ex.Message}"
                    ,true);
                return -1;
            }
        }

        /// <summary>
        /// Overwrites an existing header by id and replaces its whole history: update, delete old
        /// periods, insert new ones, in that order.
        /// </summary>
        public static MensajeError ActualizarAfiliadoCompensacion(AfiliadoCompensacion afiliadoCompensacion, string conexionString)
        {
            // Starts as the no-error result; an empty ErrorMensaje is what later checks treat as
            // success.
            MensajeError resultadoValidacion = MensajeError.ValidarTipoError("", false);

            int Id =  ObtenerIdAfiliadoCompensacion(afiliadoCompensacion.TipoIdentificacion, afiliadoCompensacion.NumeroIdentificacion, conexionString, ref resultadoValidacion);

            // ObtenerIdAfiliadoCompensacion writes resultadoValidacion only on failure, so a
            // non-empty message means Id is -1 and nothing must be updated.
            if (!resultadoValidacion.ErrorMensaje.IsEmpty())
            {
                return resultadoValidacion;
            }




            string query = @"UPDATE [consulta].[cai_CompensacionAfiliadoInformacion]
                            SET [cai_ExisteAfiliado] = @existeAfiliado
                                ,[cai_Apellido1] = @primerApellido
                                ,[cai_Apellido2] = @segundoApellido
                                ,[cai_Nombre1] = @primerNombre
                                ,[cai_Nombre2] = @segundoNombre
                                ,[cai_UltimoPeriodoCompensado] = @ultimoPeriodo
                                ,[cai_EpsEoc] = @epsEoc
                                ,[cai_TipoAfiliacion] = @tipoAfiliacion
                                ,[cai_FechaConsulta] = @fechaConsulta
                                ,[sco_Id] = @soporteId
                        WHERE cai_Id = @caiId";

            try
            {
                // The period is parsed before any statement runs; an unparseable value is stored
                // as NULL rather than rejected.
                DateTime? periodoParsed = ConvertirPeriodoAFecha(afiliadoCompensacion.UltimoPeriodoCompensado);

                string queryDelete = @"DELETE consulta.cpc_CompensacionPeriodosCompensados
                                                        WHERE cai_Id = @idCai";


                // The update and the delete share this connection, but the history insert opens
                // its own, so the steps are separate statements and not one unit.
                using (SqlConnection conexion = new SqlConnection(conexionString))
                {
                    // Nullable text fields fall back to DBNull because SqlParameter with a null
                    // value is not sent as a SQL NULL.
                    CSql.Execute(conexion, query,
                        new SqlParameter("existeAfiliado", afiliadoCompensacion.ExisteAfiliado),
                        new SqlParameter("primerApellido", afiliadoCompensacion.PrimerApellido ?? (object)DBNull.Value),
                        new SqlParameter("segundoApellido", afiliadoCompensacion.SegundoApellido ?? (object)DBNull.Value),
                        new SqlParameter("primerNombre", afiliadoCompensacion.PrimerNombre ?? (object)DBNull.Value),
                        new SqlParameter("segundoNombre", afiliadoCompensacion.SegundoNombre ?? (object)DBNull.Value),
                        new SqlParameter("ultimoPeriodo", SqlDbType.Date) { Value = (object?)periodoParsed?.Date ?? DBNull.Value },
                        new SqlParameter("epsEoc", afiliadoCompensacion.EPSEOC ?? (object)DBNull.Value),
                        new SqlParameter("tipoAfiliacion", afiliadoCompensacion.TipoAfiliacion ?? (object)DBNull.Value),
                        new SqlParameter("fechaConsulta", afiliadoCompensacion.FechaConsulta),
                        new SqlParameter("soporteId", afiliadoCompensacion.SoporteId ?? (object)DBNull.Value),
                        new SqlParameter("caiId", Id)
                    );

                    // eliminar historico existente
                    CSql.Execute(conexion, queryDelete, new SqlParameter("idCai", Id));
                    // insertar nuevo historial
                    resultadoValidacion = InsertarPeriodosCompensados(Id, afiliadoCompensacion, conexionString);


                }

                // Carries the history insert's result; if it failed, the header update and the
                // delete have already run.
                return resultadoValidacion;
            }
            catch (Exception ex)
            {
                // Reached only for failures in parsing, the update or the delete, because
                // InsertarPeriodosCompensados catches its own exceptions.
                resultadoValidacion.ErrorCodigo = 500;

                resultadoValidacion.ErrorMensaje = $"Error al actualizar la compensacion del afiliado por {ex.Message}";
                return resultadoValidacion;
            }

        }


        /// <summary>
        /// Inserts one history row per entry of HistorialCompensaciones for the given header id; it
        /// does not delete existing rows, so callers that replace history must delete first.
        /// </summary>
        public static MensajeError  InsertarPeriodosCompensados(int caiId, AfiliadoCompensacion afiliadoCompensacion, string conexionString)
        {

            MensajeError resultadoValidacion = MensajeError.ValidarTipoError("", false);


            string query = @"INSERT INTO [consulta].[cpc_CompensacionPeriodosCompensados]
                                           ([cai_Id]
                                           ,[cpc_EpsEoc]
                                           ,[cpc_PeriodoCompensado]
                                           ,[cpc_DiasCompensados]
                                           ,[cpc_TipoAfiliado]
                                           ,[cpc_Observacion]
                                           ,[cpc_FechaConsulta])
                                             VALUES
                                                   (@caiId
                                                   ,@epsEoc
                                                   ,@periodoCompensado
                                                   ,@diasCompensados
                                                   ,@tipoAfiliado
                                                   ,@observacion
                                                   ,@fechaConsulta)";

            try
            {
                // One connection is reused for every row of the loop.
                using (SqlConnection conexion = new SqlConnection(conexionString))
                {
                    // An empty list inserts nothing and returns success; a null list throws inside
                    // the try and comes back as a 500 result.
                    foreach (HistorialCompensacion historialCompensacion in afiliadoCompensacion.HistorialCompensaciones)
                    {
                        // Each row's period is parsed on its own, so one bad period becomes NULL
                        // on that row without affecting the others.
                        DateTime? periodoParsed = ConvertirPeriodoAFecha(historialCompensacion.PeriodoCompensado);
                        
                        // Every history row gets the parent's FechaConsulta, so all periods
                        // written in one call share the header's query time.
                        CSql.Execute(conexion, query,
                            new SqlParameter("caiId", caiId),
                            new SqlParameter("epsEoc", historialCompensacion.EPSEOC ?? (object)DBNull.Value),
                            new SqlParameter("periodoCompensado", SqlDbType.Date) { Value = (object?)periodoParsed?.Date ?? DBNull.Value },
                            new SqlParameter("diasCompensados", historialCompensacion.DiasCompensados ?? (object)DBNull.Value),
                            new SqlParameter("tipoAfiliado", historialCompensacion.TipoAfiliado ?? (object)DBNull.Value),
                            new SqlParameter("observacion", historialCompensacion.Observacion ?? (object)DBNull.Value),
                            new SqlParameter("fechaConsulta", afiliadoCompensacion.FechaConsulta)

                        );
                    }
                    
                }

                return resultadoValidacion;
            }
            catch (Exception ex)
            {
                // Rows inserted before the failing one stay in the table, as each Execute stands
                // alone.
                resultadoValidacion.ErrorCodigo = 500;

                resultadoValidacion.ErrorMensaje = $"Error al actualizar el historial de compensacion por {ex.Message}";
                return resultadoValidacion;
            }
        }




        /// <summary>
        /// Creates the header, reads its id back by type and number, then writes the history under
        /// that id.
        /// </summary>
        public static MensajeError InsertarAfiliadoCompensacion(AfiliadoCompensacion afiliadoCompensacion, string conexionString
        )
        {





            MensajeError resultadoValidacion = MensajeError.ValidarTipoError("", false);

            string query = @"INSERT INTO [consulta].[cai_CompensacionAfiliadoInformacion]
                               ([cai_IdentificacionTipo]
                               ,[cai_IdentificacionNumero]
                               ,[cai_ExisteAfiliado]
                               ,[cai_Apellido1]
                               ,[cai_Apellido2]
                               ,[cai_Nombre1]
                               ,[cai_Nombre2]
                               ,[cai_UltimoPeriodoCompensado]
                               ,[cai_EpsEoc]
                               ,[cai_TipoAfiliacion]
                               ,[cai_FechaConsulta]
                               ,[sco_Id])
                         VALUES
                               (@identificacionTipo
                               ,@identificacionNumero
                               ,@existeAfiliado
                               ,@apellido1
                               ,@apellido2
                               ,@nombre1
                               ,@nombre2
                               ,@ultimoPeriodoCompensado
                               ,@epsEoc
                               ,@tipoAfiliacion
                               ,@fechaConsulta
                               ,@scoId)";

            try
            {
                // As in the update, an unparseable last period is stored as NULL instead of
                // failing the insert.
                DateTime? periodoParsed = ConvertirPeriodoAFecha(afiliadoCompensacion.UltimoPeriodoCompensado);



                using (SqlConnection conexion = new SqlConnection(conexionString))
                {
                    // The two identification fields have no DBNull fallback, unlike the optional
                    // name and affiliation fields.
                    CSql.Execute(conexion, query,
                        new SqlParameter("identificacionTipo", afiliadoCompensacion.TipoIdentificacion),
                        new SqlParameter("identificacionNumero", afiliadoCompensacion.NumeroIdentificacion),
                        new SqlParameter("existeAfiliado", afiliadoCompensacion.ExisteAfiliado),
                        new SqlParameter("apellido1", afiliadoCompensacion.PrimerApellido ?? (object)DBNull.Value),
                        new SqlParameter("apellido2", afiliadoCompensacion.SegundoApellido ?? (object)DBNull.Value),
                        new SqlParameter("nombre1", afiliadoCompensacion.PrimerNombre ?? (object)DBNull.Value),
                        new SqlParameter("nombre2", afiliadoCompensacion.SegundoNombre ?? (object)DBNull.Value),
                        new SqlParameter("ultimoPeriodoCompensado", SqlDbType.Date) { Value = (object?)periodoParsed?.Date ?? DBNull.Value },
                        new SqlParameter("epsEoc", afiliadoCompensacion.EPSEOC ?? (object)DBNull.Value),
                        new SqlParameter("tipoAfiliacion", afiliadoCompensacion.TipoAfiliacion ?? (object)DBNull.Value),
                        new SqlParameter("fechaConsulta", afiliadoCompensacion.FechaConsulta),
                        new SqlParameter("scoId", afiliadoCompensacion.SoporteId ?? (object)DBNull.Value)
                    );
                }

                // luego del insert, obtener el Id recién insertado y registrar historial
                int cai_Id = ObtenerIdAfiliadoCompensacion(afiliadoCompensacion.TipoIdentificacion, afiliadoCompensacion.NumeroIdentificacion, conexionString, ref resultadoValidacion);

                // A lookup failure here means the insert did not leave a matching row, so no
                // history is written.
                if (!resultadoValidacion.ErrorMensaje.IsEmpty())
                {
                    return resultadoValidacion;
                }

                // The history's own result, success or error, becomes the method's result.
                resultadoValidacion = InsertarPeriodosCompensados(cai_Id, afiliadoCompensacion, conexionString);

                return resultadoValidacion;
            }
            catch (Exception ex)
            {
                // Covers failures of the header insert and the parse; lookup and history errors
                // arrive as returned results instead.
                resultadoValidacion.ErrorCodigo = 500;

                resultadoValidacion.ErrorMensaje = $"Error al actualizar el historial de compensacion por {ex.Message}";
                return resultadoValidacion;
            }


        }





        /// <summary>
        /// Subtracts the configured number of hours from fechaConsulta; e.g. a parameter value of
        /// 24 with fechaConsulta 10:00 gives 10:00 of the previous day, the cutoff passed to
        /// ConsultarAfiliadoCompensacion.
        /// </summary>
        public static DateTime ConsultarHoraMinimaCache(DateTime fechaConsulta, string conexionString)
        {
            DateTime horaMinimaCache;
            using (SqlConnection conexion = new SqlConnection(conexionString))
            {
                // The hours come from the par_Parametro row TiempoCacheAfiliacionBDUA in group
                // Consulta, converted to INT by the server, so the stored value must be a whole
                // number.
                string query = @"DECLARE @horaMinimaCache DATETIME =  (DATEADD(HOUR,-(select convert(INT,par_Valor) from par_Parametro (NOLOCK) where par_Parametro = 'TiempoCacheAfiliacionBDUA' and par_GrupoParametro = 'Consulta'),@horaVariable)) 
                            ;SELECT @horaMinimaCache AS horaMinimaCache ";


                // The batch always returns one row; if the parameter row is absent the value is
                // NULL, and converting DBNull to DateTime throws, which propagates to the caller.
                horaMinimaCache = Convert.ToDateTime(
                    CSql.Select(conexion, query, new SqlParameter("horaVariable", fechaConsulta)).Rows[0]["horaMinimaCache"]
                );

            }

            return horaMinimaCache;
        }
    }
}
