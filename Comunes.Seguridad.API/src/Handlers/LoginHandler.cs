/*
 * Authenticates a login request and issues a signed JWT. It takes the caller's IP from the
 * connection, optionally checks it through IVerifyIP, and verifies the password through
 * NEAPIUserManager. Claims are built for the name, culture, encrypted IP and module and operation
 * roles. The lifetime comes from the request or JWTSettings and is capped at the next 05:00 UTC.
 * IP, credential and account-state failures become 401 results, while invalid input and missing
 * issuer or audience settings throw.
 */
using Comunes.Seguridad.API.Helpers;
using Comunes.Seguridad.API.Models;
using Comunes.Servicio.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using EVDANO.CLib;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;


namespace Comunes.Seguridad.API.Handlers
{
    public class LoginHandler : ILoginHandler
    {
        private readonly NEAPIUserManager _userManager;
        private readonly IConfiguration _configuration;
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly global::Seguridad.Data.ZalvaZoSeguridadContext _zalvaZoSeguridadContext;
        private readonly IVerifyIP _verifyIP;
        private readonly JWTSettings _jwtSettings;
        private readonly ILogger<LoginHandler> _logger;



        public LoginHandler(NEAPIUserManager userManager, IConfiguration configuration, IServiceProvider serviceProvider,
            IHttpContextAccessor contextAccessor, global::Seguridad.Data.ZalvaZoSeguridadContext zalvaZoSeguridadContext,
            IVerifyIP verifyIP, ILogger<LoginHandler> logger)
        {
            _userManager = userManager;
            _configuration = configuration;
            _contextAccessor = contextAccessor;
            _zalvaZoSeguridadContext = zalvaZoSeguridadContext;
            _verifyIP = verifyIP;
            // These settings come from IOptions<JWTSettings>, not from the section read in
            // ConfigureJwtBearerOptions. Both must hold the same key, issuers and audiences for
            // issued tokens to validate.
            _jwtSettings = serviceProvider.GetRequiredService<IOptions<JWTSettings>>().Value;
            _logger = logger;
        }
       
       
        
        /// <summary>
        /// Implementacion de seguridad Application.Sercurity
        /// </summary>
        /// <param name="model"></param>
        /// <returns>LoginToken To Consume</returns>
        public IActionResult Login(LoginModel model)
        {
            var httpContext = _contextAccessor?.HttpContext;
            var remoteIpAddress = httpContext?.Connection?.RemoteIpAddress;
            // An IPv4 client on a dual-stack socket shows up as ::ffff:a.b.c.d. Mapping it back to
            // a.b.c.d makes the IP check, the log and the IP claim use the plain IPv4 form.
            if (remoteIpAddress?.IsIPv4MappedToIPv6 == true)
            {
                remoteIpAddress = remoteIpAddress.MapToIPv4();
            }

            // A null model, or a blank user name or password, throws ArgumentNullException instead
            // of returning a result.
            if (model == null || string.IsNullOrWhiteSpace(model.UserName) || string.IsNullOrWhiteSpace(model.Password))
            {
                _logger.LogError("LoginModel inválido");
                throw new ArgumentNullException(nameof(model));
            }

            // No token is issued without a connection IP, because the IP is both checked and
            // embedded in the claims.
            if (httpContext == null || remoteIpAddress == null)
            {
                _logger.LogWarning("No se pudo determinar la IP real de la solicitud de login para {UserName}", model.UserName);
                return new UnauthorizedObjectResult("No se pudo determinar la IP de origen de la solicitud.");
            }

            var remoteAddress = remoteIpAddress.ToString();
            var localAddress = httpContext.Connection.LocalIpAddress?.ToString();
            _logger.LogInformation("Verificando login para user {UserName}; remoteIpAddress={RemoteIpAddress}; localIpAddress={LocalIpAddress}", model.UserName, remoteAddress, localAddress);

            ApplicationUser user;
            try
            {
                // IP checking is off unless JWTSettings:VerifyUserIP is true. Even then, requests
                // that IsLocalRequest reports as local skip it.
                var verificaIP = _configuration.GetValue<bool>($"JWTSettings:VerifyUserIP", false);

                if (verificaIP)
                {
                    if (!httpContext.IsLocalRequest() && !_verifyIP.IsAuthorized(remoteIpAddress))
                    {
                        _logger.LogWarning("IP real {RemoteIpAddress} no autorizada para login de {UserName}", remoteAddress, model.UserName);
                        // This is thrown inside the try, so the shared catch turns it into a 401
                        // with this text, the same path as any exception from CheckPassword.
                        throw new Exception("La IP de origen '" + remoteAddress + "' no está autorizada para ingresar al sistema.");
                    }
                }

                user = _userManager.CheckPassword(model.UserName, model.Password);
            }
            catch (Exception ex)
            {
                var errorMessage = CException.getWebMessage(ex);
                // The web message may join several messages with <br /> markers. They are split
                // into lines and repeats are dropped, so "A<br />A<br />B" is returned as ["A",
                // "B"].
                var displayMessages = errorMessage.Replace("<br />", "\n").Split('\n').Distinct();
                _logger.LogError(ex, "Error in Login; message={errorMessage}", errorMessage);

                return new UnauthorizedObjectResult(displayMessages);
            }
       
            // Si es valido construimos el token
            if (user != null && user.Usuario != null)
            {
                // Verificar si las credenciales son inválidas de Codigo
                if (!string.IsNullOrEmpty(user.Usuario.ValidarUsuarioText))
                {
                    // A non-empty ValidarUsuarioText blocks the login even though a user was
                    // returned, and the text itself becomes the 401 body.
                    _logger.LogError("Returning BadRequest for state {state}", user.Usuario.ValidarUsuarioText);
                    return new UnauthorizedObjectResult( (user.Usuario.ValidarUsuarioText));
                }
           
                // The culture defaults to "en" when none is given. The client IP is encrypted with
                // the JWT secret key and stored twice, as Sid and as a custom UserIP claim.
                List<Claim> claims = new()
                {
                    new Claim(ClaimTypes.Name, model.UserName),
                    new Claim(ClaimTypes.Locality, string.IsNullOrEmpty(model.CultureName)? "en" : model.CultureName ),
                    new Claim(ClaimTypes.Sid, CCryptor.Encrypt(remoteAddress, _jwtSettings.SecretKey)),    // UserIP
                    new Claim("UserIP" , CCryptor.Encrypt(remoteAddress, _jwtSettings.SecretKey)),
                };

                // Module codes become roles prefixed with M and operation codes roles prefixed
                // with O. Module 12 and operation 7 yield M12 and O7, so role checks can tell the
                // two kinds apart.
                if (user.Usuario?.Modules != null) {
                    foreach (var cod in user.Usuario.Modules)
                    {
                        claims.Add(new Claim(ClaimTypes.Role, $"M{cod}"));
                    }
                }

                if (user.Usuario?.Operations != null)
                {
                    foreach (var cod in user.Usuario.Operations)
                    {
                        claims.Add(new Claim(ClaimTypes.Role, $"O{cod}"));
                    }
                }
                // set session expires
                var expirationTime = _jwtSettings.ExpirationMinutes;
                // A positive ExpirationMinutes in the request overrides the configured minutes;
                // zero or a negative value keeps the configured one.
                if (model.ExpirationMinutes > 0)
                {
                    _logger.LogInformation("Using expirationTime={ExpirationMinutes} from LoginModel", model.ExpirationMinutes);
                    expirationTime = model.ExpirationMinutes;
                }

                var sessionStart = DateTime.UtcNow;
                // This gives the next 05:00 UTC strictly after now. At 03:00 UTC, shifting back
                // five hours gives 22:00 the previous day, adding a day and truncating gives today
                // 00:00, and adding five hours gives today 05:00. At 10:00 UTC the same steps give
                // tomorrow 05:00.
                var maxExpDate = DateTime.UtcNow.AddHours(-5).AddDays(1).Date.AddHours(5);
                // With no positive lifetime configured or requested, the token lasts until that
                // cap.
                var expDate = expirationTime > 0 ? sessionStart.AddMinutes(expirationTime) : maxExpDate;
                _logger.LogInformation("expTime={expTime}; maxExpTime={maxExpTime}; minTime={minTime}", expDate, maxExpDate, new DateTime(Math.Min(expDate.Ticks, maxExpDate.Ticks)));
                // Example: a 600-minute lifetime starting 22:00 UTC would end 08:00, so it is cut
                // to 05:00. The result stays UTC, so the token's exp is not shifted by the server's
                // time zone.
                expDate = new DateTime(Math.Min(expDate.Ticks, maxExpDate.Ticks), DateTimeKind.Utc);

                // Only the first configured issuer and audience are written into the token.
                // Missing values throw outside the try, so they are not turned into a 401.
                var jwtIssuer = _jwtSettings.ValidIssuers?.FirstOrDefault();
                var jwtAudience = _jwtSettings.ValidAudiences?.FirstOrDefault();

                if (string.IsNullOrWhiteSpace(jwtIssuer) || string.IsNullOrWhiteSpace(jwtAudience))
                {
                    throw new InvalidOperationException("JWTSettings debe definir al menos un emisor y una audiencia válidos.");
                }

                _logger.LogDebug("ValidIssuers: {ValidIssuers}; ValidAudiences={ValidAudiences}", _jwtSettings.ValidIssuers, _jwtSettings.ValidAudiences);
                // The token is valid from the session start and is signed with HMAC-SHA256 using
                // EncodedSecretKey.
                var jwtSecurityToken = new JwtSecurityToken(
                    issuer: jwtIssuer,
                    audience: jwtAudience,
                    claims: claims,
                    expires: expDate,
                    notBefore: sessionStart,
                    signingCredentials: new SigningCredentials(_jwtSettings.EncodedSecretKey, SecurityAlgorithms.HmacSha256)
                );

                // The response carries the serialized token, the request's Guid, the session
                // start, the capped expiry and the user's Data object.
                var token = new LoginToken
                {
                    UserName = model.UserName,
                    Token = new JwtSecurityTokenHandler().WriteToken(jwtSecurityToken),
                    Guid = model.Guid,
                    SessionStart = sessionStart,
                    Expiration = expDate,
                    Data = user.Data      // Codigo, nombre, Centros, etc
                };

                // The culture is applied only after a token is built, so failed logins never
                // change it.
                if (model?.CultureName != null && !string.IsNullOrWhiteSpace(model.CultureName))
                {
                    _configuration.SetCulture(model.CultureName, true);
                }

                _logger.LogInformation("Login for user {UserName} succeeded. Expires at {Expiration}", model?.UserName, token.Expiration);
                return new OkObjectResult(token); 
            }

            _logger.LogError("Login for user {user} failed", model.UserName);

            return new UnauthorizedResult();
        }

        /// <summary>
        /// A missing login or a null array returns 400, while an empty array is passed on. Whatever
        /// the user manager answers is returned as 200 with that value.
        /// </summary>
        public IActionResult PermiteModulos(string loginName, int[] modulos)
        {
            _logger.LogDebug("PermiteModulos; loginName={loginName}; modulos={modulos}", loginName, modulos);
            if (string.IsNullOrEmpty(loginName) || modulos == null )
            {
                return new BadRequestResult();
            }
            var result = _userManager.PermiteModulos(loginName,modulos);
            _logger.LogDebug("PermiteModulos; loginName={loginName}; operaciones={operaciones}; result={result}", loginName, modulos, result);
            return new OkObjectResult(result);
        }
     
        /// <summary>
        /// Applies the same checks and result shape as PermiteModulos, for operation codes.
        /// </summary>
        public IActionResult PermiteOperaciones(string loginName, int[] operaciones)
        {
            _logger.LogDebug("PermiteOperaciones; loginName={loginName}; operaciones={operaciones}", loginName, operaciones);
            if (string.IsNullOrEmpty(loginName) || operaciones == null )
            {
                return new BadRequestResult();
            }
            var result = _userManager.PermiteOperaciones(loginName, operaciones);
            _logger.LogDebug("PermiteOperaciones; loginName={loginName}; operaciones={operaciones}; result={result}", loginName, operaciones, result);
            return new OkObjectResult(result);
        }

    }

}
