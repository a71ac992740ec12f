/*
 * Decides whether the current authenticated request comes from an allowed IP address. It first
 * lets the endpoint check in NEAuthorizathionHelper approve the request outright. Otherwise it
 * needs a user with claims and a known remote address. It then accepts local requests, or a remote
 * IP equal to the decrypted Sid claim. If neither holds, it queries the IPAutorizada table for an
 * active exact match or an active range that contains the address.
 */
using System.Net;
using System.Security.Claims;
using Comunes.Seguridad.API.Helpers;
using Comunes.Seguridad.API.Models;
using Comunes.Servicio.Extensions;
using Infraestructura;
using Microsoft.Extensions.Options;
using EVDANO.CLib;
using NetTools;
using Seguridad.Data;

namespace ZalvaZo.Seguridad.API.Models;

public class VerifyIP : IVerifyIP
{
    private readonly ILogger<VerifyIP> _logger;
    private readonly IHttpContextAccessor _httpContext;
    /// <summary>
    /// May be null; without it, only the local-request check and the Sid claim check can authorize.
    /// </summary>
    private readonly ZalvaZoSeguridadContext? _dbContext;
    private readonly JWTSettings _jwtSettings;

    public VerifyIP(
        ILogger<VerifyIP> logger,
        IHttpContextAccessor httpContext,
        ZalvaZoSeguridadContext? dbContext,
        IOptions<JWTSettings> options)
    {
        _logger = logger;
        _httpContext = httpContext;
        _dbContext = dbContext;
        _jwtSettings = options.Value;
    }

    public bool IsAuthorized()
    {
        if (NEAuthorizathionHelper.CheckEndPoint(_httpContext.HttpContext, _logger)) return true;
        
        if (_httpContext.HttpContext?.User != null && _httpContext.HttpContext.User.Claims.Any())
        {
            var remoteIpAddress = _httpContext.HttpContext.Connection.RemoteIpAddress!;
            // Without a remote address (in-process or socket hosting) no address check can pass.
            var remoteIP = remoteIpAddress?.ToString();
            // The Sid claim holds the authorized IP encrypted with the JWT secret key. The UserIP
            // claim is decrypted only for logging.
            var authorizedIP = _httpContext.HttpContext.User.Claims
                .FirstOrDefault(x => x.Type == ClaimTypes.Sid)?.Value?.Decrypt(_jwtSettings.SecretKey);
            var userIP = _httpContext.HttpContext.User.Claims.FirstOrDefault(x => x.Type == "UserIP")?.Value?
                .Decrypt(_jwtSettings.SecretKey);
            var jwtToken = _httpContext.HttpContext?.Request?.Headers?.Authorization.FirstOrDefault();
            _logger.LogDebug(
                "Verificando si la IP está autorizada; remoteIP={remoteIP}; authorizedIP={authorizedIP}; userIP={userIP}; localIP={localIP}; host={host}; user={user}; jwtToken={validToken}",
                remoteIP, authorizedIP, userIP, _httpContext.HttpContext.Connection.LocalIpAddress,
                _httpContext.HttpContext.Request.Host.ToString(), _httpContext.HttpContext?.User?.Identity?.Name,
                jwtToken != null);
            
            if (!string.IsNullOrWhiteSpace(remoteIP))
            {
                if (_httpContext.HttpContext.IsLocalRequest()) return true;
                // A plain string comparison, so the same address written in another form does not
                // match.
                if (remoteIP == authorizedIP) return true;
                if (_dbContext == null) return false;
                var result = IsAuthorized(remoteIpAddress);
                if (!result)
                    _logger.LogWarning(
                        "La IP no está autorizada; remoteIP={remoteIP}; authorizedIP={authorizedIP}; userIP={userIP}; localIP={localIP}; host={host}; user={user}; jwtToken={validToken}",
                        remoteIP, authorizedIP, userIP, _httpContext.HttpContext.Connection.LocalIpAddress,
                        _httpContext.HttpContext.Request.Host.ToString(), _httpContext.HttpContext?.User?.Identity?.Name,
                        jwtToken != null);
                return result;
            }
        }

        // Logged only when a named user failed before the IP comparison, that is, without claims
        // or without a remote address.
        if (_httpContext.HttpContext?.User?.Identity?.Name != null)
            _logger.LogError("IP para el usuario {user} no autorizada",
                _httpContext.HttpContext.User.Identity.Name);

        return false;
    }

    public bool IsAuthorized(IPAddress remoteIpAddress)
    {
        // The exact match compares the address's standard text form with the stored IP column.
        var result = _dbContext!.IPAutorizada
            .Any(x => x.Activa && x.IP == remoteIpAddress.ToString());

        if (!result && remoteIpAddress != null)
        {
            // Rows containing "-" are treated as ranges. They are loaded into memory because
            // IPAddressRange.Parse cannot run inside the database query.
            var ipList = _dbContext.IPAutorizada
                .Where(ip => ip.Activa && ip.IP.Contains("-"))
                .Select(x => x.IP)
                .ToList();

            result = ipList.Any(ip => IPAddressRange.Parse(ip).Contains(remoteIpAddress));

            _logger.LogDebug("Se econtraron {count} registros con rangos; ipAutorizada={ipAutorizada}; {ips}",
                ipList.Count, result, ipList.Select(x => x));
        }

        return result;
    }
}
