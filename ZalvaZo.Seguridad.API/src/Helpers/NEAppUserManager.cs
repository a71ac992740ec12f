/*
 * A UserManager that checks passwords against a remote login service instead of the user store,
 * and also lets a user sign in with a Guid that identifies a token already held by TokensManager.
 * FindByNameAsync never reads the store: it builds a fresh IdentityUser on every call. If the name
 * parses as a Guid that matches a held token, it remembers that token in _loginToken. The next
 * CheckPasswordAsync on the same instance then succeeds without any remote call, so the two calls
 * must come in that order. GetClaimsAsync adds the role claims from the JWT of the token that
 * matches the user's Id.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Security.Claims;
using Comunes.Seguridad.API.Helpers;
using Comunes.Seguridad.API.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace ZalvaZo.Seguridad.API.Helpers;

public class NEAppUserManager: UserManager<IdentityUser>
{
    private readonly IConfiguration _configuration;
    private readonly TokensManager _tokensManager;
    private readonly IServiceProvider _services;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Per-instance state carried from FindByNameAsync to the next CheckPasswordAsync; it is
    /// non-null only after a Guid-based lookup found a token.
    /// </summary>
    private LoginToken? _loginToken = null;

    public NEAppUserManager(
        IUserStore<IdentityUser> store,
        IOptions<IdentityOptions> optionsAccessor,
        IConfiguration configuration,
        TokensManager tokensManager,
        IPasswordHasher<IdentityUser> passwordHasher,
        IEnumerable<IUserValidator<IdentityUser>> userValidators,
        IEnumerable<IPasswordValidator<IdentityUser>> passwordValidators,
        ILookupNormalizer keyNormalizer,
        IdentityErrorDescriber errors,
        IServiceProvider services,
        HttpClient httpClient,
        ILogger<NEAppUserManager> logger)
        : base(store, optionsAccessor, passwordHasher, userValidators, passwordValidators, keyNormalizer, errors,
            services, logger)
    {
        _configuration = configuration;
        _tokensManager = tokensManager;
        _services = services;
        _httpClient = httpClient;
        // The setting ZalvaZoServices:UrlBase must hold an absolute URI, because the Uri
        // constructor throws on the empty default.
        _httpClient.BaseAddress = new Uri(_configuration.GetValue("ZalvaZoServices:UrlBase", ""));
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "BlazorServer");
        Logger.LogDebug("Creando instancia de NEAppUserManager; BaseAddress={BaseAddress}",
            _httpClient.BaseAddress); 
    }

    public override async Task<bool> CheckPasswordAsync(IdentityUser identityUser, string password)
    {
        // A token found by the preceding FindByNameAsync counts as proof of identity; clearing it
        // makes the shortcut work once only.
        if (_loginToken != null)
        {
            _loginToken = null;
            return true;
        }

        try
        {
            // The remote check yields a token on success; it returns null for any status other
            // than OK, Unauthorized or Conflict, which gives false here.
            return await CheckUserPasswordAsync(identityUser, password)! != null;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "CheckPasswordAsync for user {userName} failed", identityUser.UserName);
            var message = ex.Message;
            // Walks to the innermost exception, so the caller sees the deepest message, for
            // example the service's rejection text thrown by CheckUserPasswordAsync.
            var inner = ex.InnerException;
            while (inner != null)
            {
                message = inner.Message;
                inner = inner.InnerException;
            }
            throw new Exception(message);
        }
    }

    public override Task<IdentityUser?> FindByNameAsync(string userName)
    {
        // Cleared first, so a token left from an earlier lookup cannot bypass the password check
        // for a different name.
        _loginToken = null;

        // Login con otros usuarios
        if (Guid.TryParse(userName, out var guid))// userName parameter is not a userName, but maybe it is a token?
        {
            _loginToken = _tokensManager.FindToken(guid);
            Logger.LogInformation("FindByNameAsync: userName={userName}; loginToken={loginToken}", userName, _loginToken != null);
            // When no token matches, the Guid text itself stays as the user name.
            userName = _loginToken?.UserName ?? userName;
        }
        // The IdentityUser constructor gives every call a new Guid Id; that Id is later sent as
        // the login Guid and used as the token key.
        var user = new IdentityUser { UserName = userName };

        // Login con otros usuarios; se ubica el token en la lista que pertenece al userName a logearse
        if(_loginToken != null)
        {
            Logger.LogInformation("FindByNameAsync: AddOrUpdateToken para {userName}", userName);
            // Passes the token with the new user's Id, the same Id from which GetClaimsAsync later
            // builds the Guid for its lookup.
            _tokensManager.AddOrUpdateToken(_loginToken, user.Id);
        }
        return Task.FromResult<IdentityUser?>(user);
    }

    public override async Task<IList<Claim>> GetClaimsAsync(IdentityUser user)
    {
        var claimsList = (await base.GetClaimsAsync(user)).ToList();

        // new Guid throws if the Id is not in Guid format; the users built by FindByNameAsync
        // always carry one.
        var loginToken = _tokensManager.FindToken(new Guid(user.Id));
        if (loginToken != null)
        {
            // Merge with EF roles, if exists
            var claims = new JwtSecurityTokenHandler().ReadJwtToken(loginToken.Token).Claims
                .Where(x => x.Type == ClaimTypes.Role).Take(200).ToList();
            if (claims != null)
            {
                // Store claims come first and the token's roles follow, so duplicates are kept
                // rather than merged.
                claims.InsertRange(0, claimsList);
                claimsList = claims;
            }
        }

        return claimsList;
    }

    public async Task<LoginToken?> CheckUserPasswordAsync(IdentityUser identityUser, string password, string? userIP = null)
    {
        try
        {
            if (userIP == null)
            {
                // Without an explicit address, the caller's remote IP from the current HTTP
                // request is used.
                var connection = _services.GetRequiredService<IHttpContextAccessor>()?.HttpContext?.Connection;
                userIP = connection?.RemoteIpAddress?.ToString();
                Logger.LogInformation("In CheckUserPasswordAsync; localIP={localIP}; remoteIP={remoteIP}",
                    connection?.LocalIpAddress, connection?.RemoteIpAddress);
            }

            var orgUserIP = userIP;
            // If there is no request or no remote address, the public address from Utility stands
            // in.
            if (userIP == null) userIP = Utility.GetPublicIPAddress(_configuration);
            Logger.LogInformation("In CheckUserPasswordAsync; user={user}; userIP={userIP}; orgUserIP={orgUserIP}", identityUser.UserName, userIP, orgUserIP);
            // The session length is read from Session:ExpireSessionMinutes, with a default of 30
            // minutes.
            var loginModel = new LoginModel
            {
                UserName = identityUser.UserName,
                Password = password,
                ExpirationMinutes = _configuration.GetValue("Session:ExpireSessionMinutes", 30D),
                Guid = identityUser.Id,
                CultureName = System.Globalization.CultureInfo.CurrentCulture.Name,
                UserIP = userIP
            };

            using var requestMessage = ValidateHeaderHandler.SetupRequestHeaders(HttpMethod.Post, 
                "Authenticate/Login", null, Logger, JsonConvert.SerializeObject(loginModel), false);

            var response = await _httpClient.SendAsync(requestMessage);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                var loginToken = TokensManager.CreateLoginToken(await response.Content.ReadAsStringAsync())!;
                if (loginToken != null)
                {
                    Logger.LogInformation(
                        "Usuario {UserName} con sesión. Tiempo expiración: {Expiration}. LoginGuid: {LoginGuid}",
                        loginToken.UserName, loginToken.Expiration, loginToken.Guid);
                    // The token is stored so that later Guid logins and GetClaimsAsync can find
                    // it.
                    _tokensManager.AddToken(loginToken);
                }
                return await Task.FromResult(loginToken);
            }
            else if (response.StatusCode == HttpStatusCode.Unauthorized
                     || response.StatusCode == HttpStatusCode.Conflict)
            {
                var result = await response.Content.ReadAsStringAsync();
                var message = "Invalid operation";
                try
                {
                    // A JSON array of messages is joined with newlines, e.g. ["Locked","Retry
                    // later"] becomes "Locked\nRetry later". If parsing fails, the message stays
                    // "Invalid operation".
                    if (result.StartsWith('['))
                    {
                        var list = JsonConvert.DeserializeObject<List<string>>(result);
                        if (list != null)
                            message = string.Join("\n", list.ToArray());
                    }
                    else
                    {
                        // A single message comes as a JSON string (Results.Conflict in ConvertToResult)
                        message = result.StartsWith('"') ? JsonConvert.DeserializeObject<string>(result)! : result;
                    }
                }
                catch { }
                // The rejection is thrown on purpose; the catch below logs it and rethrows it.
                throw new Exception(message);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error in CheckUserPasswordAsync: {message}", ex.Message);
            throw;
        }

        // Reached only for statuses other than OK, Unauthorized and Conflict.
        return null;
    }
}
