using System.Net;

namespace Comunes.Seguridad.API.Models
{
    /// <summary>
    /// Decides whether a caller address may reach the system. The parameterless overload backs the
    /// ValidIP policy, while Login passes the address it resolved and mapped to IPv4.
    /// </summary>
    public interface IVerifyIP
    {
        /// <summary>
        /// Determines whether the request is authorized based on the current remote IP address.
        /// </summary>
        /// <returns>True if the remote IP is authorized; otherwise, false.</returns>
        bool IsAuthorized();

        /// <summary>
        /// Determines whether the provided IP address is authorized.
        /// </summary>
        /// <param name="remoteIpAddress">The IP address to evaluate.</param>
        /// <returns>True if the IP is authorized; otherwise, false.</returns>
        bool IsAuthorized(IPAddress remoteIpAddress);
    }
}
