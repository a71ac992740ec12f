/*
 * Gets the current user's LoginToken from Blazor authentication state through the static
 * GlobalTokensManager, and checks numeric module and operation permissions against an enum of role
 * values. Permissions come either from the Modules and Operations lists of the stored user or from
 * role claims with an "M" or "O" prefix. ValidateSession confirms that the identity is
 * authenticated and has a stored, unexpired session, and fills an empty TokenProvider from it.
 */
using System.Security.Claims;
using System.Security.Principal;
using Comunes.Seguridad.API.Models;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Logging;

namespace Comunes.Seguridad.API.Helpers;

public static class VerificarPermisos
{
    public static LoginToken? GetLoginToken(this Task<AuthenticationState> authStat)
    {
        return GetUser(authStat)?.GetLoginToken();
    }

    public static LoginToken? GetLoginToken(this IPrincipal user)
    {
        IIdentity? identity = user?.Identity;
        return TokensManager.GlobalTokensManager is null || identity is null ? null : TokensManager.GlobalTokensManager.FindToken(identity);
    }

    public static IPrincipal? GetUser(this Task<AuthenticationState> authStat)
    {
        // Returns null when no global manager exists, even though reading the user does not need
        // it.
        if (TokensManager.GlobalTokensManager is null || authStat is null)
        {
            return null;
        }
        // Blocks the calling thread until the authentication state task completes.
        var task = Task.Run(async () => await authStat);
        task.Wait();
        return task.Result.User;        
    }

    #region Public Static Methods
    public static async Task<bool> ValidateSession<T>(Task<AuthenticationState> authenticationState, TokensManager? tokensManager, TokenProvider? tokenProvider, ILogger<T>? logger)
    {
        if (authenticationState is not null)
        {
            var authState = await authenticationState;
            var identity = authState?.User?.Identity;
            if (identity is not null && tokensManager is not null)
            {
                LoginToken? loginToken = tokensManager.FindToken(identity);
                // Adicionalmente, se valida que la hora de expiración sea mayor a la hora del servidor
                bool isValid = loginToken is not null && loginToken.Expiration >= DateTime.UtcNow.AddHours(-5);
                if (!identity.IsAuthenticated || !isValid)
                {
                    logger?.LogWarning("ValidateSession: sesión inválida; IsAuthenticated={IsAuthenticated}; isValid={isValid}; loginToken={loginToken}; expTime={expTime}; curTime={curTime}",
                        identity.IsAuthenticated, isValid, loginToken?.Guid ?? "null", loginToken?.Expiration, DateTime.UtcNow.AddHours(-5));
                    // Clears the provider on an invalid session, so later requests send no stale
                    // token.
                    tokenProvider?.CleanTokens();
                }
                else
                {
                    // Values already in the provider are kept; only an empty provider is filled
                    // from the session.
                    if (tokenProvider is not null && tokenProvider.JWTToken is null)
                    {
                        tokenProvider.JWTToken = loginToken?.Token;
                        tokenProvider.LoginToken = loginToken?.Guid;
                    }
                    return true;
                }
            }
        }
        return false;
    }
    #endregion Public Static Methods
}

/// <summary>
/// Enum values are turned into ints with Convert.ToInt32 and compared with the stored module or
/// operation numbers.
/// </summary>
public static class VerificarPermisos<TRol> where TRol : Enum
{
    public static bool PermiteModulos(Task<AuthenticationState> authStat, params TRol[] roles)
    {
        return Autorizado<TRol>(authStat.GetLoginToken()?.Usuario?.Modules, roles);
    }

    public static bool PermiteModulos(IPrincipal user, params TRol[] roles)
    {
        return Autorizado<TRol>(user.GetLoginToken()?.Usuario?.Modules, roles);
    }

    public static bool PermiteModulos(IEnumerable<Claim> claims, params TRol[] modules)
    {
        return Autorizado(claims, "M", modules);
    }

    public static bool PermiteOperaciones(Task<AuthenticationState> authStat, params TRol[] roles)
    {
        return Autorizado<TRol>(authStat.GetLoginToken()?.Usuario?.Operations, roles);
    }

    public static bool PermiteOperaciones(IEnumerable<Claim> claims, params TRol[] operations)
    {
        return Autorizado(claims, "O", operations);
    }

    public static bool Autorizado(IEnumerable<Claim> claims, string prefix, params TRol[] roles)
    {
        // Role claims with the prefix are parsed to numbers, e.g. "M3" with prefix "M" gives 3; a
        // non-numeric suffix (an ordinary named role) is skipped.
        List<int> userRoles = claims.Where(x => x.Type == ClaimTypes.Role).Where(x => x.Value.StartsWith(prefix) && int.TryParse(x.Value[prefix.Length..], out _)).Select(y => int.Parse(y.Value[prefix.Length..])).ToList();
        return Autorizado(userRoles, roles.Select(x => Convert.ToInt32(x)));
    }

    public static bool Autorizado<T>(List<int>? userRoles, params T[] roles) where T : Enum
    {
        // False when the user has no roles or no roles are requested; otherwise true if any
        // requested role is granted.
        return userRoles?.Count > 0 && roles.Any() && roles.Any(x => Autorizado(userRoles, Convert.ToInt32(x)));
    }

    /// <summary> Autoriza a la operación a ejecutar dependiendo de los roles recibidos </summary>
    /// <param name="userRoles"></param>
    /// <param name="roles"></param>
    /// <returns></returns>
    public static bool Autorizado(List<int>? userRoles, IEnumerable<int> roles)
    {
        return userRoles?.Count > 0 && roles.Any() && roles.Any(x => Autorizado(userRoles, x));
    }

    /// <summary> Autoriza a la operación a ejecutar dependiendo de los roles recibidos </summary>
    /// <param name="roles"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    public static bool Autorizado(List<int> roles, int value)
    {
        return roles.Any(x => x == (int)TipoPrivilegio.Todo || x == value);
    }
}
