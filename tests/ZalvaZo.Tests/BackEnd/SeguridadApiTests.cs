/*
 * Tests Comunes.Seguridad.API as it runs inside the web site (SitioPruebas, which starts the
 * site's own Program on Kestrel) and the back end (ServidorPruebas). The tests cover: the
 * LoginUser redirect for unknown keys, the authentication state provider given an already expired
 * session, two TokensManager instances over the same cache, storing a token that has no guid, and
 * role checks with named roles. Tokens from the back end's login feed the site's TokensManager.
 * The test that changes TZ sits in a non-parallel collection, because the local zone is
 * process-wide.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using Comunes.Seguridad.API.Helpers;
using Comunes.Seguridad.API.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Infrastructure;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Seguridad.Data;
using ZalvaZo.Comunes.Models;
using ZalvaZo.Seguridad.API.Models;

namespace ZalvaZo.Tests.BackEnd;

/// <summary>
/// El sitio web (003) tal como lo arma su Program, en Kestrel sobre un puerto libre de 127.0.0.1:
/// TokensManager pide la IP pública al /Ping del mismo sitio.
/// </summary>
public class SitioPruebas : WebApplicationFactory<ZalvaZoWebApp.Host>
{
    public string Direccion { get; }

    public SitioPruebas()
    {
        // Port 0 lets Kestrel pick a free port. StartServer must run before the addresses are
        // read, because the bound address is only known once the server is listening.
        UseKestrel(0);
        StartServer();
        Direccion = Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Services.GetRequiredService<IConfiguration>()["PublicIPAddressUrl"] = Direccion + "/Ping";
    }
}

/// <summary>Sesiones, ingreso y permisos de Comunes.Seguridad.API (002) en el sitio web y el back end.</summary>
public class SeguridadApiTests(ServidorPruebas servidor, SitioPruebas sitio) : IClassFixture<ServidorPruebas>, IClassFixture<SitioPruebas>
{
    private TokensManager Sesiones => sitio.Services.GetRequiredService<TokensManager>();

    /// <summary>
    /// A non-empty authentication type makes ClaimsIdentity.IsAuthenticated true. The name is
    /// always demo.
    /// </summary>
    private static ClaimsPrincipal Usuario(string tipo, params Claim[] claims) =>
        new(new ClaimsIdentity([new Claim(ClaimTypes.Name, "demo"), .. claims], tipo));

    [Fact]
    public async Task LoginUser_ConClaveQueNoEsGuidOQueNoEstaPendienteEsUnIngresoFallido()
    {
        var pendiente = Guid.NewGuid();
        // A real pending login is registered so the store is not empty, which makes the failure
        // come from the key not matching. Logins is static, so the finally block removes the entry
        // for the other tests.
        LoginMiddleware.Logins[pendiente] = new LoginInfo { UserName = "demo", Password = "Demo2026*" };
        try
        {
            // Redirects are not followed, so the 302 and its Location header can be checked
            // directly.
            using var cliente = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(sitio.Direccion) };
            // One key that is not a Guid and one well-formed Guid that was never registered.
            foreach (var clave in new[] { "abc", Guid.NewGuid().ToString() })
            {
                var respuesta = await cliente.GetAsync("/LoginUser?key=" + clave);
                Assert.Equal(HttpStatusCode.Redirect, respuesta.StatusCode);
                Assert.Equal("/loginfailed", respuesta.Headers.Location?.OriginalString);
            }
        }
        finally
        {
            LoginMiddleware.Logins.Remove(pendiente);
        }
    }

    [Fact]
    public async Task ProveedorDeAutenticacion_ConTokenVencidoNoCierraLaSesionPorUnIntervaloNegativo()
    {
        var guid = Guid.NewGuid().ToString();
        // The session expired a minute ago.
        Sesiones.AddToken(new LoginToken { Guid = guid, UserName = "demo", Expiration = DateTime.UtcNow.AddMinutes(-1) });
        var usuario = Usuario("Identity.Application", new Claim(ClaimTypes.NameIdentifier, guid));
        using var alcance = sitio.Services.CreateScope();
        alcance.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext { User = usuario };

        var proveedor = (IHostEnvironmentAuthenticationStateProvider)alcance.ServiceProvider.GetRequiredService<AuthenticationStateProvider>();
        proveedor.SetAuthenticationState(Task.FromResult(new AuthenticationState(usuario)));
        // The pause lets any work started by SetAuthenticationState run, so the assertion sees
        // whether the expired session ended the login.
        await Task.Delay(200);
        Assert.True((await ((AuthenticationStateProvider)proveedor).GetAuthenticationStateAsync()).User.Identity!.IsAuthenticated);
    }

    [Fact]
    public async Task TokensManager_ElLogoutEnOtroNodoInvalidaLaSesionQueSoloEstaEnElCache()
    {
        var sesion = (await (await servidor.Login("demo", "Demo2026*")).Content.ReadFromJsonAsync<LoginToken>())!;
        Sesiones.AddToken(sesion);
        // Otro nodo (o el mismo tras reiniciar) sobre el mismo cache distribuido
        using var otroNodo = ActivatorUtilities.CreateInstance<TokensManager>(sitio.Services);
        var guid = new Guid(sesion.Guid);

        otroNodo.RemoveToken(guid);
        Assert.Null(otroNodo.FindToken(guid));
    }

    [Fact]
    public void TokensManager_AddOrUpdateTokenDeUnTokenSinGuidLoGuardaBajoElNuevo()
    {
        var guid = Guid.NewGuid();
        // A token with no guid must be stored under the guid passed as the second argument, and
        // then be found by that guid.
        Assert.True(Sesiones.AddOrUpdateToken(new LoginToken { Guid = "", UserName = "demo", Expiration = DateTime.UtcNow.AddMinutes(30) }, guid.ToString()));
        Assert.Equal("demo", Sesiones.FindToken(guid)?.UserName);
    }

    [Fact]
    public void Permisos_UnRolConNombreNoImpideEvaluarModulosYOperaciones()
    {
        // Named roles, including one with a space, sit next to the O101 operation role;
        // PermiteOperaciones must still find the operation.
        var usuario = Usuario("Bearer", new Claim(ClaimTypes.Role, "Operador"), new Claim(ClaimTypes.Role, "Mesa de ayuda"), new Claim(ClaimTypes.Role, "O101"));
        Assert.True(VerificarPermisos<ZalvaZoOperation>.PermiteOperaciones(usuario.Claims, ZalvaZoOperation.ConsultaBasicaCargueMasivo));

        // Sin NEAPIUserManager registrado, CheckAuthorization decide con los roles del usuario
        var servicios = new ServiceCollection().AddLogging().AddHttpContextAccessor()
            .AddScoped<ZalvaZoSeguridadContext>().AddScoped<IVerifyIP, VerifyIP>().BuildServiceProvider();
        var contexto = new DefaultHttpContext { User = usuario, RequestServices = servicios };
        contexto.Connection.RemoteIpAddress = IPAddress.Loopback;
        // The endpoint carries an AuthorizeAttribute so CheckAuthorization has authorization
        // metadata to read.
        contexto.SetEndpoint(new Endpoint(null, new EndpointMetadataCollection(new AuthorizeAttribute()), "Procesos"));
        servicios.GetRequiredService<IHttpContextAccessor>().HttpContext = contexto;
        // The first requirement names two roles the user holds; the second names only O109, which
        // the user lacks.
        Assert.True(NEAuthorizathionHelper.CheckAuthorization(contexto, [new RolesAuthorizationRequirement(["Operador", "O101"])]));
        Assert.False(NEAuthorizathionHelper.CheckAuthorization(contexto, [new RolesAuthorizationRequirement(["O109"])]));
    }
}

[CollectionDefinition("HoraLocal", DisableParallelization = true)]
public class HoraLocal;

/// <summary>Cambia la zona horaria local del proceso: corre sola, después de las demás.</summary>
[Collection("HoraLocal")]
public class HoraLocalTests(ServidorPruebas servidor) : IClassFixture<ServidorPruebas>
{
    [Fact]
    public async Task Login_EnUnServidorFueraDeUTCElTokenVenceEnSuExpiration()
    {
        // The previous TZ value, which may be null, is kept so the finally block can restore or
        // remove it. ClearCachedData is called after each change because TimeZoneInfo.Local is
        // cached, and on Unix .NET takes it from TZ.
        var zona = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "America/Bogota");
        TimeZoneInfo.ClearCachedData();
        try
        {
            var loginToken = (await (await servidor.Login("demo", "Demo2026*")).Content.ReadFromJsonAsync<LoginToken>())!;
            // A one-second tolerance, because exp in the JWT holds whole seconds.
            Assert.Equal(loginToken.Expiration, new JwtSecurityTokenHandler().ReadJwtToken(loginToken.Token).ValidTo, TimeSpan.FromSeconds(1));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", zona);
            TimeZoneInfo.ClearCachedData();
        }
    }
}
