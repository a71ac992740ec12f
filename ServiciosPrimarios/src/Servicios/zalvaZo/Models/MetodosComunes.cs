using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using EVDANO.CLib.Data;
using Microsoft.Extensions.Configuration;
using Servicios.zalvaZo.Models.Servicios;

namespace ZalvaZo.Comunes
{
    /// <summary>
    /// Ayudas comunes de las consultas: el soporte de cada consulta (archivo en Blob Storage y fila
    /// en consulta.sco_SoporteConsulta), los códigos DANE y el formato de fechas.
    /// </summary>
    public static class MetodosComunes
    {
        /// <summary>
        /// Sube el html de la consulta a la carpeta RutaSoporte (por defecto "soportes") con un GUID
        /// por nombre y registra el soporte. Devuelve su sco_Id, o 0 si algo falla.
        /// </summary>
        public static async Task<int?> GuardarSoporte(string tipoIdentificacion, string numeroIdentificacion, DateTime fechaConsulta, string html, string jsonPrincipal, string conexionString, IBlobServices blobService, IConfiguration configuration, SqlConnection conexion)
        {
            try
            {
                string soporteGuid = Guid.NewGuid().ToString();
                string rutaSoporte = configuration["RutaSoporte"] ?? "soportes";
                await blobService.UploadContentBlobAsync(html, soporteGuid + ".html", rutaSoporte);

                CSql.Execute(conexion, @"INSERT INTO consulta.sco_SoporteConsulta
                        (sco_Guid, sco_Ruta, sco_Tipo, sco_IdentificacionTipo, sco_IdentificacionNumero, sco_FechaConsulta)
                        VALUES (@guid, @ruta, @tipo, @tipoIdentificacion, @numeroIdentificacion, @fechaConsulta)",
                    new SqlParameter("guid", soporteGuid),
                    new SqlParameter("ruta", rutaSoporte),
                    new SqlParameter("tipo", jsonPrincipal),
                    new SqlParameter("tipoIdentificacion", tipoIdentificacion),
                    new SqlParameter("numeroIdentificacion", numeroIdentificacion),
                    new SqlParameter("fechaConsulta", fechaConsulta));

                DataTable registro = CSql.Select(conexion, "SELECT sco_Id FROM consulta.sco_SoporteConsulta WHERE sco_Guid = @guid", new SqlParameter("guid", soporteGuid));
                return Convert.ToInt32(registro.Rows[0]["sco_Id"]);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// GUID del soporte (nombre de su archivo sin extensión); "" si no existe.
        /// </summary>
        public static string ObtenerSoporteGuid(int soporteId, SqlConnection conexion)
        {
            DataTable registro = CSql.Select(conexion, "SELECT sco_Guid FROM consulta.sco_SoporteConsulta WHERE sco_Id = @id", new SqlParameter("id", soporteId));
            return registro.Rows.Count > 0 ? Convert.ToString(registro.Rows[0]["sco_Guid"]) : "";
        }

        /// <summary>
        /// Códigos DANE del municipio y su departamento, buscados por nombre en dbo.dan_Dane. Sin
        /// coincidencia o con error los códigos quedan como vienen.
        /// </summary>
        public static void ObtenerMunicipioyDepartamentoCodigoDANE(string departamento, string municipio, string conexionString, ref string municipioCodigo, ref string departamentoCodigo)
        {
            try
            {
                using (SqlConnection conexion = new SqlConnection(conexionString))
                {
                    DataTable registro = CSql.Select(conexion, @"SELECT TOP 1 dan_MunicipioCodigo, dan_DepartamentoCodigo FROM dbo.dan_Dane
                            WHERE UPPER(dan_DepartamentoNombre) = UPPER(@departamento) AND UPPER(dan_MunicipioNombre) = UPPER(@municipio)",
                        new SqlParameter("departamento", (object?)departamento ?? DBNull.Value),
                        new SqlParameter("municipio", (object?)municipio ?? DBNull.Value));
                    if (registro.Rows.Count > 0)
                    {
                        municipioCodigo = Convert.ToString(registro.Rows[0]["dan_MunicipioCodigo"]);
                        departamentoCodigo = Convert.ToString(registro.Rows[0]["dan_DepartamentoCodigo"]);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fecha leída como texto a "yyyy-MM-dd HH:mm:ss".
        /// </summary>
        public static string ConvertFormatoSoloFechaHora(string fecha)
        {
            return Convert.ToDateTime(fecha).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
