/*
 * Signs users in and out as requests pass through the ASP.NET Core pipeline. The static Logins
 * dictionary maps a Guid to a LoginInfo. A request to /LoginUser?key=<guid> looks that entry up,
 * signs in through SignInManager and removes the entry on success. Requests to /Logout or /Login
 * end any current session, and /Logout then redirects to the login page. For signed-in users, the
 * LoginToken held by TokensManager is copied into the TokenProvider from the request's services
 * before control moves on, and an exception raised later in the pipeline becomes a 401 when the
 * caller is unauthenticated.
 */
using Comunes.Seguridad.API.Models;
using Comunes.Servicio.Extensions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace Comunes.Seguridad.API.Helpers
{
    /// <summary>
    /// Convention-based middleware is built once, so per-request services such as SignInManager
    /// arrive as Invoke parameters rather than constructor arguments.
    /// </summary>
    public class LoginMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger<LoginMiddleware> _logger;
        // Necesario para forzar la carga del TokenProvider cuando estamos trabajando con componentes de Blazor Server
        private readonly TokensManager _tokensManager;

        public LoginMiddleware(RequestDelegate next, ILogger<LoginMiddleware> logger, TokensManager tokensManager)
        {
            _next = next;
            _logger = logger;
            _tokensManager = tokensManager;
        }

        /// <summary>
        /// Diccionario para manejar diferentes Login
        /// Lo primero que se hace en el Login es colocar una entrada en este diccionario.
        /// Para ir a /LoginUser, que hace el Login definitivo, es imprescindible colocar una clave aleatoria que debería ser imposible de adivinar 
        /// y el password. De esa manera se evitan ataques de interceptación.
        /// </summary>
        public static IDictionary<Guid, LoginInfo> Logins { get; } = new ConcurrentDictionary<Guid, LoginInfo>();

        /// <summary>
        /// Steps run in a fixed order: logout handling, then the one-time key sign-in, then token
        /// loading, then the rest of the pipeline. The /Logout, /LoginUser and failed-key branches
        /// end with a redirect and never call _next.
        /// </summary>
        public async Task Invoke([DisallowNull] HttpContext context, SignInManager<IdentityUser> signInManager)
        {
            // DisallowNull is only a compiler hint, so a null context is still checked here, and
            // the request goes no further.
            if (context == null)
            {
                _logger.LogWarning("Invalid context");
                return;
            }
            var path = context.Request.Path.Value ?? string.Empty;
            _logger.LogTrace("LoginMiddleware; path={path}; base={base}; query={query}; user={user}; IsAuthenticated={IsAuthenticated}; Type={Type}; Logins={Logins}",
                            path,
                            context.Request.PathBase,
                            context.Request.Query,
                            context.User?.Identity?.Name ?? "no user",
                            context.User?.Identity?.IsAuthenticated,
                            context.User?.Identity?.AuthenticationType,
                            Logins.Count);
            // string.Contains is ordinal and case-sensitive, so "/logout" does not match. Because
            // "/LoginUser" contains "/Login", an authenticated caller of /LoginUser is signed out
            // here before the key sign-in below.
            if (path.Contains("/Logout") || path.Contains("/Login"))
            {
                if (context.User?.Identity?.IsAuthenticated == true)
                {
                    _logger.LogInformation("LoginMiddleware: Cerrando sesión. Path={path}, User={User}", path, context.User.Identity.Name);
                    await Logout(context);
                }
                if (path.Contains("/Logout"))
                {
                    var redirectUrl = context.GetRedirectUrl("Login", _logger);
                    _logger.LogInformation("LoginMiddleware: Redirect a {redirectUrl}", redirectUrl);
                    context.Response.Redirect(redirectUrl);
                    return;
                }
            }
            if (path.Contains("/LoginUser") && context.Request.Query.ContainsKey("key"))
            {
                // Only handled while Logins has entries. With an empty dictionary, or with no key
                // in the query, the request falls through to token loading and the rest of the
                // pipeline.
                if (Logins?.Count > 0)
                {
                    // Una clave que no es un guid, o que no está en Logins (ya usada, vencida o de otra
                    // instancia), es un inicio de sesión fallido.
                    if (!Guid.TryParse((string?)context.Request.Query["key"], out var key) || !Logins.TryGetValue(key, out var info))
                    {
                        _logger.LogError("Login failed");
                        context.Response.Redirect("/loginfailed");
                        return;
                    }
                    // Any session still present is ended, with its stored token removed, before
                    // the new sign-in.
                    if (signInManager.IsSignedIn(context.User))
                    {
                        if (context.User?.Identity is not null)
                        {
                            _logger.LogInformation("Cerrando sesión para {user}", context.User.Identity.Name);
                            await Logout(context);
                        }
                    }

                    // The Guid's string form is passed as the user name and info.Password as the
                    // password. The cookie is not persistent, and failures do not count toward
                    // lockout.
                    var result = await signInManager.PasswordSignInAsync(key.ToString(), info.Password, false, false);
                    if (result.Succeeded)
                    {
                        // The entry is removed only after success, so a failed or two-factor
                        // attempt leaves the key in Logins.
                        Logins.Remove(key);
                        _logger.LogInformation("Inicio de sesión exitoso para el usuario {user}", info.UserName);
                        var returnUrl = context.Request.Query["returnUrl"].ToString() ?? context.GetRedirectUrl(null, _logger);
                        // Only local paths are followed; an empty or non-local returnUrl falls
                        // back to the site root.
                        if (string.IsNullOrEmpty(returnUrl) || !IsLocalUrl(returnUrl))
                        {
                            returnUrl = "/";
                        }
                        context.Response.Redirect(returnUrl);
                    }
                    else if (result.RequiresTwoFactor)
                    {
                        _logger.LogError("Login failed RequiresTwoFactor");
                        // The key stays in Logins and is handed to the two-factor page in the
                        // path.
                        context.Response.Redirect($"/loginwith2fa/{key.ToString()}");
                    }
                    else
                    {
                        _logger.LogError("Login failed");
                        context.Response.Redirect("/loginfailed");
                    }
                    return;
                }
            }
            // For a signed-in user whose token TokensManager still holds, the TokenProvider is
            // filled only while its JWTToken is empty, so a token already loaded is not replaced.
            if (context.User?.Identity is not null)
            {
                var user = context.User;
                if (user is not null && signInManager.IsSignedIn(user))
                {
                    // Forzar la creación del TokenProvider
                    var login = _tokensManager.FindToken(user.Identity);
                    if (login is not null)
                    {
                        var tokenProvider = context.RequestServices.GetService<TokenProvider>();
                        if (tokenProvider?.JWTToken == null)
                        {
                            tokenProvider?.SetupTokens(login);
                        }
                    }
                }
            }

            // Only a caller whose identity reports IsAuthenticated as false, with nothing yet
            // written, has the error logged and swallowed; the response becomes a 401. Any other
            // case is logged and rethrown, including a missing User or Identity, because null does
            // not equal false.
            try
            {
                await _next(context);
            }
            catch (Exception ex)
            {
                var message = "Error in LoginMiddleware.Invoke: " + ex.Message;
                if (context.Response != null)
                {
                    // Una respuesta ya iniciada no admite otro código de estado: el error sigue su curso.
                    if (context.User?.Identity?.IsAuthenticated == false && !context.Response.HasStarted)
                    {
                        var redirectUrl = context.GetRedirectUrl("Login", _logger);
                        message = "Usuario no autorizado.";
                        _logger.LogError(ex, "Error in LoginMiddleware.Invoke: {message}. Redirect a {redirectUrl}", message, redirectUrl);
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                        if (path.Contains("/Identity/Account/Login"))
                        {
                            // Redirect replaces the 401 just set with a 302 to the login URL.
                            context.Response.Redirect(redirectUrl);
                        }
                    }
                    else
                    {
                        _logger.LogError(ex, "{message}", message);
                        throw;
                    }
                }
            }
        }

        private static bool IsLocalUrl(string url)
        {
            if (string.IsNullOrEmpty(url) || url[0] != '/')
            {
                return false;
            }
            if (url.Length > 1 && (url[1] == '/' || url[1] == '\\'))
            {
                return false;
            }
            return !url.Any(char.IsControl);
        }

        /// <summary>
        /// Removes the user's token from TokensManager when one is held, then signs out of the
        /// Identity application cookie scheme.
        /// </summary>
        private async Task Logout(HttpContext context)
        {
            if (context == null)
            {
                return;
            }
            var user = context.User?.Identity;
            if (user is not null)
            {
                if (_tokensManager?.FindToken(user) is not null)
                {
                    _logger?.LogInformation("Eliminando token de {user}", user.Name);
                    _tokensManager?.RemoveToken(user);
                }
            }
            _logger?.LogInformation("SignOutAsync de {user}", user?.Name);
            await context.Request.HttpContext.SignOutAsync(IdentityConstants.ApplicationScheme);
        }
    }
}
