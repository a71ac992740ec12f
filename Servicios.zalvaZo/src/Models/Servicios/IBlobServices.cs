/*
 * Contract for the blob storage operations that BlobService provides: fetch a blob with its
 * content type, list blob names, upload from a path, text or bytes, and delete, most of them
 * taking a container name.
 */
using Servicios.zalvaZo.Extensions;

namespace Servicios.zalvaZo.Models.Servicios
{
    public interface IBlobServices
    {
        Task<BlobInfor> GetBlobAsync(string name, string ruta_soporte);
        Task<IEnumerable<string>> ListBlogsAsync();
        Task UploadFileBlobAsync(string filePath, string fileName);
        Task UploadContentBlobAsync(string content, string filName, string ruta_soporte);
        Task UploadContentBlobBytes(Byte[] content, string filName, string ruta_soporte);
        Task DeleteBlobAsync(string blobName, string carpetaNombre);
    }
}
