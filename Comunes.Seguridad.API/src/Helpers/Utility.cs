using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Configuration;

namespace Comunes.Seguridad.API.Helpers;

/// <summary> Some utility methods </summary>
public static class Utility
{
    /// <summary> Get the local ip address </summary>
    /// <returns></returns>
    public static string GetLocalIPAddress()
    {
        // Returns the first IPv4 address of the host, or empty when there is none.
        var host = Dns.GetHostEntry(Dns.GetHostName());
        foreach (var ip in host.AddressList)
        {
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                return ip.ToString();
            }
        }
        return string.Empty;
    }

    /// <summary> Default service that answers the caller's public address </summary>
    public const string PublicIPAddressUrl = "https://icanhazip.com";

    /// <summary> Get the public ip address </summary>
    /// <param name="configuration">"PublicIPAddressUrl" replaces the default service</param>
    /// <returns></returns>
    public static string GetPublicIPAddress(IConfiguration? configuration = null)
    {
        var url = configuration?.GetValue("PublicIPAddressUrl", PublicIPAddressUrl) ?? PublicIPAddressUrl;
        // Runs on the thread pool and blocks the caller until the service answers;
        // exceptions surface wrapped in AggregateException.
        var task = Task.Run<string>(async () =>
        {
            using var client = new HttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            using var response = await client.SendAsync(request);
            return (await response.Content.ReadAsStringAsync()).Replace("\\n", "").Trim();
        });
        task.Wait();
        return task.Result;
    }
}
