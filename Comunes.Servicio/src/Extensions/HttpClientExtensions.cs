/*
 * Downloads a URL's response body into a new local file, either awaited or through a blocking
 * wrapper, and creates HttpClient instances with a base address.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Comunes.Servicio.Extensions
{
    public static class HttpClientExtensions
    {
        public static async Task DownloadFileAsync(this HttpClient client, string address, string fileName)
        {
            var uri = new Uri(address);
            using (var s = await client.GetStreamAsync(uri))
            {
                // CreateNew makes the call throw when fileName already exists, so an existing file
                // is never overwritten.
                using (var fs = new FileStream(fileName, FileMode.CreateNew))
                {
                    await s.CopyToAsync(fs);
                }
            }
        }

        public static void DownloadFile(this HttpClient client, string address, string fileName)
        {
            // Blocks the caller until the download ends; a failure surfaces as an
            // AggregateException from Wait.
            Task.Run(async () => await client.DownloadFileAsync(address, fileName)).Wait();
        }

        public static HttpClient Create(string requestUriString)
        {
            return new HttpClient
            {
                BaseAddress = new Uri(requestUriString),
            };
        }
    }
}
