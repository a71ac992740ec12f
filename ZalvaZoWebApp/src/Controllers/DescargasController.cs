using System.Text;
using Comunes.Servicio.Extensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ZalvaZo.Comunes.Models;
using ZalvaZo.Seguridad.API.Services;

namespace ZalvaZoWebApp.Controllers
{
    /// <summary>
    /// Descargas de las grillas: los resultados de un proceso (JSON o CSV, desde el back end) y el log
    /// de errores de un archivo cargado.
    /// </summary>
    [Authorize]
    public class DescargasController(ISendService sendService, IConfiguration configuration, IWebHostEnvironment hostingEnvironment, ILogger<DescargasController> logger) : ControllerBase
    {
        /// <summary>
        /// A null or empty result from the back end gives 404. The download is named
        /// "{tipoCertificado}{resultadoId}" plus the extension.
        /// </summary>
        [HttpGet("/DescargarResultados")]
        public async Task<IActionResult> DescargarResultados(string resultadoId, TipoServicioConsulta tipoCertificado, int tipoDescarga)
        {
            logger.LogInformation("DescargarResultados; resultadoId={resultadoId}; tipoCertificado={tipoCertificado}; tipoDescarga={tipoDescarga}", resultadoId, tipoCertificado, tipoDescarga);
            var json = await sendService.SendAsync<string>(HttpMethod.Get, "Procesos/GetProcesoResultados",
                new Dictionary<string, object> { { "procesoId", resultadoId } });
            if (string.IsNullOrEmpty(json))
            {
                return NotFound();
            }
            var nombre = $"{tipoCertificado}{resultadoId}";
            // Any tipoDescarga other than Csv, including numbers the enum does not define, returns
            // JSON. The CSV uses ';' as separator.
            return (TipoDescarga)tipoDescarga == TipoDescarga.Csv
                ? File(Encoding.UTF8.GetBytes(json.JsonToCsv(";")), "text/csv", nombre + ".csv")
                : File(Encoding.UTF8.GetBytes(json), "application/json", nombre + ".json");
        }

        [HttpGet("/DescargarLogResultados")]
        public IActionResult DescargarLogResultados(string resultadoId, TipoServicioConsulta tipoCertificado)
        {
            var uploadPath = configuration.GetValue("UploadFiles:Uploads", Path.Combine(hostingEnvironment.ContentRootPath, "Uploads"))!;
            // The log is "{TipoServicioConsulta}{Guid}.txt", as CargarArchivos writes it.
            var fileName = Path.GetFullPath(Path.Combine(uploadPath, $"{tipoCertificado}{resultadoId}.txt"));
            // resultadoId has to parse as a Guid. Otherwise the answer is 404, even if a file with
            // that name exists.
            if (!Guid.TryParse(resultadoId, out _) || !System.IO.File.Exists(fileName))
            {
                return NotFound();
            }
            return PhysicalFile(fileName, "text/plain", Path.GetFileName(fileName));
        }
    }
}
