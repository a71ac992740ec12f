using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace ZalvaZoWebApp.Controllers
{
    /// <summary>
    /// Recibe por partes los archivos que envía el control de cargue (UploadFile) y los arma en
    /// "&lt;guid&gt;.tmp" dentro de la carpeta UploadFiles:Uploads.
    /// </summary>
    [Authorize]
    [Route("api/[controller]/[action]")]
    public class UploadController(IConfiguration configuration, IWebHostEnvironment hostingEnvironment, ILogger<UploadController> logger) : ControllerBase
    {
        private record ChunkMetadata(string FileGuid, string FileName, int Index, int TotalCount, long FileSize);

        [HttpPost]
        public async Task<IActionResult> UploadChunkFile(IFormFile myFile, [FromForm] string chunkMetadata)
        {
            var metadata = string.IsNullOrEmpty(chunkMetadata) ? null : JsonConvert.DeserializeObject<ChunkMetadata>(chunkMetadata);
            // The Guid names the temp file, so anything else is refused.
            if (myFile == null || metadata == null || !Guid.TryParse(metadata.FileGuid, out _))
            {
                return BadRequest();
            }
            var uploadPath = configuration.GetValue("UploadFiles:Uploads", Path.Combine(hostingEnvironment.ContentRootPath, "Uploads"))!;
            Directory.CreateDirectory(uploadPath);
            // The first chunk starts the file and the others follow it in order.
            await using (var stream = new FileStream(Path.Combine(uploadPath, metadata.FileGuid + ".tmp"), metadata.Index == 0 ? FileMode.Create : FileMode.Append))
            {
                await myFile.CopyToAsync(stream);
            }
            logger.LogDebug("Parte {index} de {total} del archivo {file} ({guid})", metadata.Index + 1, metadata.TotalCount, metadata.FileName, metadata.FileGuid);
            return Ok();
        }
    }
}
