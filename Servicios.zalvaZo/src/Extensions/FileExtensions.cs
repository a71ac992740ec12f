/*
 * Maps a file name to the HTTP Content-Type sent with server responses, using one shared extension
 * table. It also defines BlobInfor, which pairs a content stream with its type.
 */
using Microsoft.AspNetCore.StaticFiles;

namespace Servicios.zalvaZo.Extensions
{
    public class BlobInfor
    {
        public BlobInfor(Stream content, string contentType)
        {
            Content = content;
            ContentType = contentType;
        }
        public Stream Content { get; }
        public string ContentType { get; }
    }
    public static class FileExtensions
    {
        /// <summary>
        /// A single static provider is shared by every call so the default extension table is built
        /// only once.
        /// </summary>
        private static readonly FileExtensionContentTypeProvider Provider = new FileExtensionContentTypeProvider();

        /// <summary>
        /// Get the Content-Type of a file for the server response
        /// </summary>
        public static string GetContentType(this string fileName)
        {
            // An extension missing from the table falls back to the generic binary type
            // application/octet-stream.
            if (!Provider.TryGetContentType(fileName, out string? contentType))
            {
                contentType = "application/octet-stream";
            }

            return contentType;
        }
    }
}
