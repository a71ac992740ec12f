/*
 * Builds absolute URIs from the current HTTP request and turns a relative return path into an
 * absolute redirect URL. It also maps MVC action results to minimal-API results and tells whether
 * a request came from the local machine. GetRedirectUrl relies on the Uri extension, which reads
 * the scheme, host, port and path base from the request.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Logging;
using System;

#nullable enable
namespace Comunes.Servicio.Extensions
{
    public static class HttpExtensions
    {
        public static Uri? GetAbsoluteUri(this IHttpContextAccessor httpContextAccessor)
        {
            // Returns null when the accessor, the current context or its request is missing, for
            // example outside a request.
            if (httpContextAccessor?.HttpContext?.Request == null) return null;

            return httpContextAccessor.HttpContext.Request.GetAbsoluteUri();
        }

        public static Uri GetAbsoluteUri(this HttpRequest request)
        {
            // The port is not copied, so this URI carries the scheme's default port; the Uri
            // extension below keeps the request port.
            var uriBuilder = new UriBuilder
            {
                Scheme = request.Scheme,
                Host = request.Host.Host,
                Path = request.PathBase + request.Path.ToString(),
                Query = request.QueryString.ToString()
            };

            return uriBuilder.Uri;
        }

        public static Uri Uri(this HttpRequest request, string url)
        {
            var uriBuilder = new UriBuilder(request.Scheme, request.Host.Host);
            if (request.Host.Port != null) uriBuilder.Port = (int)request.Host.Port;
            // A non-empty PathBase is given a trailing slash so the relative url is appended
            // beneath it.
            if (!string.IsNullOrEmpty(request.PathBase)) uriBuilder.Path = $"{request.PathBase}/";

            // Example: PathBase "/app" and url "/home" give the path "/app/home"; with no
            // PathBase, the builder's default "/" gives "/home".
            uriBuilder.Path += url.TrimStart('/');

            return uriBuilder.Uri;
        }

        public static string GetRedirectUrl(this HttpContext context, string? url = null, ILogger? logger = null)
        {
            if (context == null) return string.Empty;
            var returnUrl = url ?? "/";

            var uri = "/";
            try
            {
                // If building the URI throws, the result stays the relative "/" and the error is
                // logged when a logger is given.
                uri = context.Request.Uri(returnUrl).AbsoluteUri;
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.LogError(ex, "Error getting uri for {returnUrl}", returnUrl);
                }
            }
            var redirectUrl = uri;
            if (logger != null)
            {
                logger.LogInformation("HttpExtensions.GetRedirectUrl: redirectUrl={redirectUrl}; returnUrl={returnUrl}; uri={uri}; basePath={basePath}; path={path}",
                redirectUrl, returnUrl, uri, context.Request.PathBase, context.Request.Path);
            }
            
            return redirectUrl;
        }

        public static IResult ConvertToResult(this IActionResult result)
        {
            // This check comes before the general ObjectResult case because an
            // UnauthorizedObjectResult is also an ObjectResult. It is returned as 409 Conflict
            // with the same body.
            if (result is UnauthorizedObjectResult unauth)
            {
                return Results.Conflict(unauth.Value);
            }

            if (result is ObjectResult objResult)
            {
                if (objResult.StatusCode == 200)
                {
                    return Results.Ok(objResult.Value);
                }
                if (objResult.StatusCode == 400)
                {
                    return Results.BadRequest(objResult.Value);
                }
                if (objResult.StatusCode == 404)
                {
                    return Results.NotFound(objResult.Value);
                }
                // Any other status code keeps its code and its body.
                return Results.Json(objResult.Value, statusCode: objResult.StatusCode);
            }

            // A result without a body keeps its status code; anything else becomes 401.
            if (result is IStatusCodeActionResult { StatusCode: int statusCode })
            {
                return Results.StatusCode(statusCode);
            }
            return Results.Unauthorized();
        }

        public static bool IsLocalRequest(this HttpContext context)
        {
            //Handle running using the Microsoft.AspNetCore.TestHost and the site being run entirely locally in memory without an actual TCP/IP connection
            if (context.Connection.RemoteIpAddress == null)
            {
                // With no remote address, the request counts as local only when the local address
                // is missing too.
                return context.Connection.LocalIpAddress == null;
            }
            // Otherwise the request is local when both ends share an address or the remote address
            // is loopback.
            if (context.Connection.RemoteIpAddress.Equals(context.Connection.LocalIpAddress) ||
                System.Net.IPAddress.IsLoopback(context.Connection.RemoteIpAddress) ||
                context.Connection.RemoteIpAddress.ToString() == "::1")
            {
                return true;
            }
            return false;
        }
    }
}

#nullable disable
