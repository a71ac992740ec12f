/*
 * Runs the back end's login and permission endpoints through the shared ServidorPruebas fixture
 * and checks the answers against the seeded users, modules, operations and IP rules. The login
 * test validates the returned JWT with the application's own JWTSettings, decrypts the IP claims
 * with the secret key, and checks the roles and the expiry. The permission checks post lists of
 * ids. The IP test builds a private server so that its VerifyUserIP setting stays out of the
 * shared fixture.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using Comunes.Seguridad.API.Models;
using EVDANO.CLib;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace ZalvaZo.Tests.BackEnd;

public class AuthenticateTests : IClassFixture<ServidorPruebas>
{
    private readonly ServidorPruebas _servidor;

    public AuthenticateTests(ServidorPruebas servidor) => _servidor = servidor;

    [Fact]
    public async Task Login_DemoRecibeTokenConSusModulosOperacionesEIP()
    {
        var inicio = DateTime.UtcNow;
        // Login is given the origin address; the Sid and UserIP claims must later decrypt to this
        // same value.
        var respuesta = await _servidor.Login("demo", "Demo2026*", "10.20.30.40");

        Assert.Equal(HttpStatusCode.OK, respuesta.StatusCode);
        var loginToken = (await respuesta.Content.ReadFromJsonAsync<LoginToken>())!;
        var jwt = _servidor.Services.GetRequiredService<IOptions<JWTSettings>>().Value;
        // ValidateToken checks the signature, issuer, audience and, by default, the lifetime. The
        // out token supplies the ValidTo that the expiry check compares against.
        var usuario = new JwtSecurityTokenHandler().ValidateToken(loginToken.Token, new TokenValidationParameters
        {
            IssuerSigningKey = jwt.EncodedSecretKey,
            ValidIssuers = jwt.ValidIssuers,
            ValidAudiences = jwt.ValidAudiences,
        }, out var token);
        Assert.Equal("demo", usuario.Identity!.Name);
        Assert.Equal("es-CO", usuario.FindFirstValue(ClaimTypes.Locality));
        Assert.Equal("10.20.30.40", usuario.FindFirstValue(ClaimTypes.Sid)!.Decrypt(jwt.SecretKey));
        Assert.Equal("10.20.30.40", usuario.FindFirstValue("UserIP")!.Decrypt(jwt.SecretKey));
        // The role values are sorted before the comparison, so the order of the claims in the
        // token does not matter.
        Assert.Equal(["M1", "M2", "O101", "O102", "O103", "O104", "O105", "O106", "O107", "O108"],
            usuario.FindAll(ClaimTypes.Role).Select(x => x.Value).Order());
        // ExpirationMinutes o el corte de las 05:00, lo que llegue antes
        var corte = inicio.AddHours(-5).AddDays(1).Date.AddHours(5);
        var esperado = new DateTime(Math.Min(inicio.AddMinutes(jwt.ExpirationMinutes).Ticks, corte.Ticks));
        // The window allows for the time between inicio and the moment the token is issued, and
        // for exp being stored in whole seconds.
        Assert.InRange(token.ValidTo, esperado.AddSeconds(-5), esperado.AddSeconds(60));
    }

    [Fact]
    public async Task Login_RechazaClaveErradaYUsuarioInexistenteOInactivo()
    {
        // A wrong password gives 401, while an unknown or inactive user gives 409 with a message,
        // so the two cases are told apart by their status.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _servidor.Login("demo", "otra")).StatusCode);
        foreach (var usuario in new[] { "nadie", "inactivo" })
        {
            var respuesta = await _servidor.Login(usuario, "Demo2026*");
            Assert.Equal(HttpStatusCode.Conflict, respuesta.StatusCode);
            Assert.Contains("El usuario no existe", await respuesta.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task Permisos_RespondenSegunLaSemillaYExigenLaLista()
    {
        var cliente = await _servidor.Cliente("demo");
        async Task<string> Preguntar(string accion, int[]? ids) =>
            await (await cliente.PostAsJsonAsync($"api/Authenticate/{accion}", ids)).Content.ReadAsStringAsync();

        // true for [2, 7] but false for [7] shows that one permitted id in the list is enough.
        Assert.Equal("true", await Preguntar("PermiteModulos", [2, 7]));
        Assert.Equal("false", await Preguntar("PermiteModulos", [7]));
        Assert.Equal("true", await Preguntar("PermiteOperaciones", [108]));
        Assert.Equal("false", await Preguntar("PermiteOperaciones", [109]));
        // The literal JSON null is sent as the body; the API must answer 400 rather than false.
        var sinLista = await cliente.PostAsync("api/Authenticate/PermiteOperaciones", new StringContent("null", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, sinLista.StatusCode);
    }

    [Fact]
    public async Task Login_ConVerifyUserIPSoloAdmiteDireccionesLocalesOAutorizadas()
    {
        // A private server, disposed at the end, so turning VerifyUserIP on does not affect the
        // fixture the other tests share.
        using var servidor = new ServidorPruebas();
        servidor.Ajustes["JWTSettings:VerifyUserIP"] = "true";

        // La semilla autoriza 10.1.2.3 y el rango 10.20.0.1-10.20.0.50; 10.9.9.9 está inactiva
        foreach (var ip in new[] { "127.0.0.1", "10.1.2.3", "10.20.0.7" })
        {
            Assert.Equal(HttpStatusCode.OK, (await servidor.Login("demo", "Demo2026*", ip)).StatusCode);
        }
        foreach (var ip in new[] { "10.9.9.9", "10.20.0.51", "203.0.113.9" })
        {
            var rechazo = await servidor.Login("demo", "Demo2026*", ip);
            Assert.Equal(HttpStatusCode.Conflict, rechazo.StatusCode);
            Assert.Contains($"La IP de origen '{ip}' no está autorizada", await rechazo.Content.ReadAsStringAsync());
        }
    }
}
