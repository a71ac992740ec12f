/*
 * Wraps Azure Blob Storage reads, listing, uploads and deletes, resolving a container client from
 * the injected BlobServiceClient on each call. Listing and file-path upload use the fixed
 * "soportes" container, while the other methods take the container name from the caller. Uploads
 * set the blob's Content-Type from a file name through GetContentType, and downloads return the
 * stream with its stored type in a BlobInfor.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure;
using Microsoft.Extensions.Logging;
using Servicios.zalvaZo.Extensions;

namespace Servicios.zalvaZo.Models.Servicios
{
    public class BlobService : IBlobServices
    {
        private readonly BlobServiceClient _blobServiceClient;
        private readonly ILogger<BlobService> _logger;

        public BlobService(BlobServiceClient blobServiceClient, ILogger<BlobService> logger)
        {
            _blobServiceClient = blobServiceClient;
            _logger = logger;
        }

        /// <summary>
        /// Any failure, such as a missing container or blob, is caught and returned as a BlobInfor
        /// with a null stream and content type "0", so callers must check for that result instead
        /// of catching an exception.
        /// </summary>
        public async Task<BlobInfor> GetBlobAsync(string name, string carpeta)
        {
            try
            {
                var containerClient = _blobServiceClient.GetBlobContainerClient(carpeta);
                var blobClient = containerClient.GetBlobClient(name);

                var response = await blobClient.DownloadAsync();
                // The log call comes after the download, so only successful reads are logged.
                _logger.LogInformation("GetBlobAsync para {name}, {carpeta}", name, carpeta);

                return new BlobInfor(response.Value.Content, response.Value.ContentType);
            }
            catch
            {
                return new BlobInfor(null, "0");
            }
        }

        public async Task<IEnumerable<string>> ListBlogsAsync()
        {
            var containerClient = _blobServiceClient.GetBlobContainerClient("soportes");
            var items = new List<string>();
            // Enumerates every page of blobs asynchronously and keeps only their names, so an
            // empty container gives an empty list.
            await foreach (var blobItem in containerClient.GetBlobsAsync())
            {
                items.Add(blobItem.Name);
            }
            return items;
        }

        public async Task UploadFileBlobAsync(string filePath, string fileName)
        {
            var containerClient = _blobServiceClient.GetBlobContainerClient("soportes");
            var blobClient = containerClient.GetBlobClient(fileName);
            // This first upload sends the local file with no HTTP headers, and the second upload
            // below sends it again with a Content-Type taken from the local path.
            await blobClient.UploadAsync(filePath);

            var uploadpotions = new BlobUploadOptions
            {
                HttpHeaders = new BlobHttpHeaders
                {
                    ContentType = filePath.GetContentType()
                }
            };

            await blobClient.UploadAsync(filePath, uploadpotions);
        }
        
        public async Task UploadContentBlobAsync(string content, string fileName, string rutaSoporte)
        {
            var containerClient = _blobServiceClient.GetBlobContainerClient(rutaSoporte);
            var blobClient = containerClient.GetBlobClient(fileName);

            // Convert string content to a stream
            var byteArray = System.Text.Encoding.UTF8.GetBytes(content);
            // The stream is disposed when the method returns, after the upload has been awaited.
            await using var stream = new MemoryStream(byteArray);
            var uploadOptions = new BlobUploadOptions
            {
                HttpHeaders = new BlobHttpHeaders
                {
                    ContentType = fileName.GetContentType(),
                }
            };
            await blobClient.UploadAsync(stream, uploadOptions);
        }

        public async Task UploadContentBlobBytes(Byte[] content, string fileName, string rutaSoporte)
        {
            var containerClient = _blobServiceClient.GetBlobContainerClient(rutaSoporte);
            var blobClient = containerClient.GetBlobClient(fileName);

            await using var stream = new MemoryStream(content);
            var uploadOptions = new BlobUploadOptions
            {
                HttpHeaders = new BlobHttpHeaders
                {
                    ContentType = fileName.GetContentType(),
                }
            };
            await blobClient.UploadAsync(stream, uploadOptions);
        }
        public async Task DeleteBlobAsync(string blobName, string carpetaSoprte)
        {
            var containerClient = _blobServiceClient.GetBlobContainerClient(carpetaSoprte);
            var blobClient = containerClient.GetBlobClient(blobName);
            // A blob that does not exist is not treated as an error, so deleting it twice is
            // harmless.
            await blobClient.DeleteIfExistsAsync();
        }
    }
}
