using System.Net;
using System.Net.Sockets;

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

    /// <summary> Get the public ip address </summary>
    /// <returns></returns>
    public static string GetPublicIPAddress()
    {
        // Runs on the thread pool and blocks the caller until the external service answers;
        // exceptions surface wrapped in AggregateException.
        var task = Task.Run<string>(async () =>
        {
            var client = new HttpClient();
            var request = new HttpRequestMessage(HttpMethod.Get, "https://icanhazip.com");
            var response = await client.SendAsync(request);
            return (await response.Content.ReadAsStringAsync()).Replace("\\n", "").Trim();
        });
        task.Wait();
        return task.Result;
    }
}
