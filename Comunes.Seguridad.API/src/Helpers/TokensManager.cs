/*
 * Keeps login sessions in an in-memory ConcurrentDictionary keyed by guid string and copies each
 * one into IDistributedCache under the guid plus "-Token", set to expire at the token's
 * Expiration. A lookup by guid reads memory first; on a miss it rebuilds the LoginToken from the
 * cache entry and stores it in memory again, so a session survives a restart or moves between
 * instances sharing the cache. Rebuilding decompresses Data into an NEUser and fills its Modules
 * and Operations from the JWT's role claims. A timer started in the constructor removes expired
 * entries from both stores, and the constructor publishes the instance through
 * GlobalTokensManager.
 */
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using Comunes.Seguridad.API.Models;
using Comunes.Servicio.Extensions;
using Comunes.Servicio.Models;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Comunes.Seguridad.API.Helpers;

[Serializable]
public class TokensManager : IDisposable
{
    #region Protected Properties
    /// <summary>
    /// Keys are guid strings in Guid.ToString() form, the same text used for the distributed cache
    /// key before the "-Token" suffix.
    /// </summary>
    protected ConcurrentDictionary<string, LoginToken> Tokens { get; } = [];
    #endregion Protected Properties

    #region Public Static Properties
    /// <summary> Gobal TokensManager </summary>
    public static TokensManager? GlobalTokensManager { get; protected set; }
    #endregion Public Static Properties

    #region Private Fields
    private readonly ILogger<TokensManager> _logger;
    private readonly IConfiguration _configuration;
    private readonly IDistributedCache _distributedCache;
    private readonly System.Threading.Timer _timer;
    private const string _tokenSuffix = "-Token";
    private bool _disposed = false;
    #endregion Private Fields

    #region Constructor
    public TokensManager(ILogger<TokensManager> logger, IConfiguration configuration, IDistributedCache distributedCache)
    {
        _logger = logger;
        _configuration = configuration;
        _distributedCache = distributedCache;
        _logger.LogInformation("Creando instancia de TokensManager; ThreadId={ThreadId}; ProcessId={ProcessId}", Environment.CurrentManagedThreadId, Environment.ProcessId);
        // Defaults to 300 seconds when the setting is absent, so expired tokens are swept every
        // five minutes.
        var checkInterval = TimeSpan.FromSeconds(_configuration.GetValue<int>("Session:CheckStatusTimerSeconds", 300));
        _timer = Comunes.Servicio.Helpers.TimersHelper.CreateTimerSeconds(OnCheckExpiredTokens, this, checkInterval, _logger);
        // Each new instance overwrites the static reference, so static helpers such as
        // VerificarPermisos use whichever manager was constructed last.
        GlobalTokensManager = this;
    }
    #endregion Constructor

    #region Public Methods

    /// <summary> Just check token </summary>
    /// <param name="jwtToken"></param>
    /// <returns></returns>
    public ClaimsPrincipal? GetUser(string jwtToken)
    {
        if (!string.IsNullOrEmpty(jwtToken))
        {
            // Only the "Bearer " prefix is stripped, and the lookup scans the in-memory values
            // only, so a token that is only in the distributed cache is not found here.
            return GetUser(FindToken(jwtToken.Replace("Bearer ", "")));
        }
        return null;
    }

    /// <summary> Check login token </summary>
    /// <param name="loginToken"></param>
    /// <returns></returns>
    public ClaimsPrincipal? GetUser(LoginToken? loginToken)
    {
        // Both checks must pass: Data must decompress to text and Token must be set, otherwise
        // null is returned without throwing.
        if (loginToken?.Data?.DecompressString() is string jsonString && loginToken?.Token is not null)
        {
            NEUser? neUser = JsonConvert.DeserializeObject<NEUser>(jsonString);
            // A non-empty ValidarUsuarioText marks a rejected user; its text becomes the exception
            // message, and a null user gives "Invalid operation".
            if (neUser is null || !string.IsNullOrEmpty(neUser.ValidarUsuarioText))
            {
                throw new Exception(neUser?.ValidarUsuarioText ?? "Invalid operation");
            }
            return new ClaimsPrincipal(new ClaimsIdentity(new JwtSecurityTokenHandler().ReadJwtToken(loginToken.Token).Claims, "Bearer"));
        }
        return null;
    }

    /// <summary> Search token </summary>
    /// <param name="identity"></param>
    /// <returns></returns>
    public LoginToken? FindToken(IIdentity identity)
    {
        return FindToken(FindGuid(identity));
    }

    public LoginToken? FindToken(Guid? guid)
    {
        if (guid is null)
        {
            return null;
        }
        var guidString = guid.ToString() ?? string.Empty;
        // Guid.Empty is refused here, matching AddToken, which never stores an empty guid.
        if (guid == Guid.Empty || string.IsNullOrEmpty(guidString))
        {
            _logger?.LogWarning("El guid especificado es inválido");
            return null;
        }
        LoginToken? token;
        if (Tokens.TryGetValue(guidString, out token))
        {
            return token;
        }
        // If not exists, we lost the cache, Add to cache
        token = CreateLoginToken(guid);
        // A non-null result came from the distributed cache, and AddToken puts it back in memory;
        // it also rewrites the cache entry with the same expiration.
        if (token is not null)
        {
            _logger.LogInformation("Token encontrado en cache para {guid}", guid);
            AddToken(token);
            return token;
        }

        _logger.LogInformation("Token null para {guid}", guid);
        return null;
    }

    public LoginToken? FindToken(string token)
    {
        return Tokens.Values.FirstOrDefault(x => x.Token == token);
    }

    /// <summary> Add token </summary>
    /// <param name="loginToken"></param>
    /// <returns></returns>
    public bool AddToken(LoginToken loginToken)
    {
        bool retValue;
        // Tokens without a usable guid are refused before touching either store.
        if (loginToken is null || string.IsNullOrEmpty(loginToken.Guid) || loginToken.Guid == Guid.Empty.ToString())
        {
            return false;
        }
        if (Tokens.TryGetValue(loginToken.Guid, out LoginToken? value))
        {
            // TryUpdate succeeds only if the entry still equals the value just read; if another
            // thread replaced it in between, the call returns false and the cache is not written.
            retValue = Tokens.TryUpdate(loginToken.Guid, loginToken, value);
            _logger.LogInformation("Tokens.TryUpdate({guid}, {user}); retValue={retValue}", loginToken.Guid, loginToken.UserName, retValue);
        }
        else
        {
            retValue = Tokens.TryAdd(loginToken.Guid, loginToken);
            _logger.LogInformation("Tokens.TryAdd({guid}, {user}); retValue={retValue}", loginToken.Guid, loginToken.UserName, retValue);
        }
        if (!retValue)
        {
            _logger.LogError("No se pudo adicionar el token {guid} para el usuario {user}", loginToken.Guid, loginToken.UserName);
        }
        else
        {
            // Utility.GetPublicIPAddress makes a blocking HTTP request, so each successful add
            // waits on that call before the cache write.
            _logger.LogInformation("AddToken {guid} exitoso para el usuario {user}; exp={exp}; userIP={userIP}; ThreadId={ThreadId}; ProcessId={ProcessId}", loginToken.Guid, loginToken.UserName, loginToken.Expiration, Utility.GetPublicIPAddress(_configuration), Environment.CurrentManagedThreadId, Environment.ProcessId);
            var json = JsonConvert.SerializeObject(loginToken);
            DistributedCacheEntryOptions cacheEntryOptions = new()
            {
                AbsoluteExpiration = loginToken.Expiration
            };
            // AbsoluteExpiration equal to the token's Expiration makes the cache entry vanish when
            // the session ends, even if this instance never sweeps it.
            _distributedCache.Set(loginToken.Guid + _tokenSuffix, Encoding.UTF8.GetBytes(json), cacheEntryOptions);
        }
        return retValue;
    }

    /// <summary> Remove token </summary>
    /// <param name="identity"></param>
    /// <returns></returns>
    public bool RemoveToken(IIdentity identity)
    {
        return RemoveToken(FindGuid(identity));
    }

    public bool RemoveToken(Guid? guid)
    {
        string guidString = guid?.ToString() ?? string.Empty;
        if (string.IsNullOrEmpty(guidString))
        {
            return false;
        }
        // The cache entry is removed even without an in-memory entry (after a restart or on
        // another node), so FindToken cannot rebuild the session from it.
        var retValue = Tokens.TryRemove(guidString, out LoginToken? loginToken);
        _distributedCache.Remove(guidString + _tokenSuffix);
        _logger.LogInformation("RemoveToken {guid} para el usuario {user}; ret={ret}; ThreadId={ThreadId}; ProcessId={ProcessId}", loginToken?.Guid, loginToken?.UserName, retValue, Environment.CurrentManagedThreadId, Environment.ProcessId);
        return retValue;
    }

    public bool AddOrUpdateToken(LoginToken loginToken, string guidText)
    {
        _logger.LogInformation("AddOrUpdateToken {guid} para el usuario {user}; guidText={guidText}; token={validToken}", loginToken.Guid, loginToken.UserName, guidText, loginToken.Token is not null);
        // The old entry must be removed while loginToken.Guid still holds the previous guid; after
        // the assignment below, the old memory and cache entries could no longer be reached by
        // key.
        RemoveToken(loginToken);
        loginToken.Guid = guidText;
        return AddToken(loginToken);
    }

    public bool RemoveToken(LoginToken loginToken)
    {
        // An empty or non-guid string has no entry to remove.
        return Guid.TryParse(loginToken.Guid, out Guid guid) && RemoveToken(guid);
    }

    /// <summary>
    /// Only cache entries whose keys are currently in memory are removed; sessions that exist only
    /// in the distributed cache are left in place.
    /// </summary>
    public void ClearTokens()
    {
        foreach (var item in Tokens)
        {
            _distributedCache.Remove(item.Key + _tokenSuffix);
        }
        Tokens.Clear();
    }

    public LoginToken? CreateLoginToken(Guid? guid)
    {
        try
        {
            if (guid is not null)
            {
                // The key is built from the Guid's default text, so it matches the guid string
                // used as the key in AddToken.
                var json = _distributedCache.Get(guid + _tokenSuffix);
                if (json is not null)
                {
                    return CreateLoginToken(Encoding.UTF8.GetString(json));
                }
            }
        }
        catch (Exception e)
        {
            // Any failure while rebuilding, including the exceptions thrown by the string
            // overload, is logged and turned into a null result.
            _logger.LogError(e, "Error in CreateLoginToken: {message}", e.Message);
        }
        return null;
    }

    public static LoginToken? CreateLoginToken(string loginTokenData)
    {
        // Tries the JsonValue wrapper shape first and falls back to a plain LoginToken when the
        // wrapper has no Value.
        LoginToken? loginToken = (JsonConvert.DeserializeObject<JsonValue<LoginToken>>(loginTokenData)?.Value) ?? JsonConvert.DeserializeObject<LoginToken>(loginTokenData);
        string? jsonString = loginToken?.Data?.DecompressString();
        if (loginToken is null || string.IsNullOrEmpty(loginToken.Data) || string.IsNullOrEmpty(jsonString))
        {
            throw new Exception("Invalid operation");
        }
        NEUser? neUser = JsonConvert.DeserializeObject<NEUser>(jsonString);
        if (neUser is null || !string.IsNullOrEmpty(neUser.ValidarUsuarioText))
        {
            throw new Exception(neUser?.ValidarUsuarioText ?? "Invalid operation");
        }
        // Only role claims are read; a value such as "M3" adds 3 to Modules and "O12" adds 12 to
        // Operations, while roles starting with other letters are ignored.
        var claims = new JwtSecurityTokenHandler().ReadJwtToken(loginToken.Token).Claims.Where(x => x.Type == ClaimTypes.Role).ToList();
        if (claims.Count > 0)
        {
            // The lists are replaced only when role claims exist, so with no roles the Modules and
            // Operations from the stored user data are kept.
            neUser.Modules = [];
            neUser.Operations = [];
            foreach (var claim in claims)
            {
                if (claim.Value.StartsWith("M"))
                {
                    neUser.Modules.Add(int.Parse(claim.Value["M".Length..]));
                }
                else if (claim.Value.StartsWith("O"))
                {
                    neUser.Operations.Add(int.Parse(claim.Value["O".Length..]));
                }
            }
        }
        loginToken.Usuario = neUser;

        return loginToken;
    }
    #endregion Public Methods

    #region Protected Methods
    protected Guid? FindGuid(IIdentity identity)
    {
        if (identity is ClaimsIdentity claimsIdentity)
        {
            Claim? guidClaim = claimsIdentity.Claims.FirstOrDefault(x => x.Type == ClaimTypes.NameIdentifier);
            if (guidClaim is not null)
            {
                // The NameIdentifier claim must hold a guid; any other text makes the Guid
                // constructor throw FormatException.
                return new Guid(guidClaim.Value);
            }
        }
        else if (identity is not null)
        {
            _logger.LogWarning("FindGuid: El usuario especificado es inválido");
        }
        return null;
    }
    #endregion Protected Methods

    #region Private Methods
    private void OnCheckExpiredTokens(object? state)
    {
        // The query is lazy: Count() and the loop each enumerate Tokens again, which
        // ConcurrentDictionary allows while entries are being removed.
        var items = Tokens.Where(x => x.Value.Expiration < DateTime.UtcNow);
        _logger.LogTrace("OnCheckExpiredTokens with {count} tokens", items.Count());
        foreach (var item in items)
        {
            var retValue = Tokens.TryRemove(item.Key, out LoginToken? loginToken);
            // A false result means another thread already removed the entry, so the cache is left
            // to that caller.
            if (retValue)
            {
                _distributedCache.Remove(item.Key + _tokenSuffix);
            }
            _logger.LogInformation("Se eliminó el token expirado {value}; retValue={retValue}", item.Value, retValue);
        }
    }
    #endregion Private Methods

    #region Dispose
    /// <summary> Dispose pattern </summary>
    /// <param name="disposing"></param>
    internal virtual void Dispose(bool disposing)
    {
        // The flag makes repeated calls, or the finalizer after an explicit Dispose, do nothing.
        if (!_disposed)
        {
            _logger.LogInformation("Disposing TokensManager; ThreadId={ThreadId}; ProcessId={ProcessId}",
                                        Environment.CurrentManagedThreadId, Environment.ProcessId);
            // Clears the static reference, when it is still this instance, so static helpers
            // return null after disposal but keep a newer manager.
            if (GlobalTokensManager == this)
            {
                GlobalTokensManager = null;
            }
            _disposed = true;
            _timer.Dispose();
            // Tokens are disposed and dropped from memory only; their distributed cache entries
            // stay until they expire.
            foreach (var item in Tokens)
            {
                item.Value.Dispose();
            }
            Tokens.Clear();

            // The forced collections run only on an explicit Dispose, never from the finalizer.
            if (disposing)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
        }
    }

    /// <summary>
    /// Finalizes an instance of the TokensManager class.
    /// </summary>
    ~TokensManager()
    {
        Dispose(false);
    }

    /// <summary>
    /// Releases all resources used by the TokensManager instance.
    /// </summary>
    public void Dispose()
    {
        // Dispose basado en el patrón Dispose
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    #endregion Dispose
}
