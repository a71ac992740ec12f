/*
 * Hosts the back end in memory through WebApplicationFactory, points both of its connection
 * strings at the test database, and lets each request choose the client address it appears to come
 * from. ConfigureWebHost layers Ajustes over the app's configuration and registers a startup
 * filter whose middleware copies the X-Test-IP header into the connection's remote address. Login
 * posts credentials with that header. Cliente logs in, requires a 200, and returns a fresh client
 * that carries the returned token as a Bearer header.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Comunes.Seguridad.API.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Servicios.zalvaZo.Controllers;

namespace ZalvaZo.Tests.BackEnd;

/// <summary>
/// El back end (006) tal como lo arma su Program, sobre la base de pruebas. TestServer no da
/// dirección al cliente: cada solicitud llega desde 127.0.0.1 o desde la cabecera X-Test-IP.
/// </summary>
public class ServidorPruebas : WebApplicationFactory<AuthenticateController>
{
    /// <summary>
    /// Read when the host is first built, so any change to these entries has to be made before the
    /// first CreateClient call.
    /// </summary>
    public Dictionary<string, string?> Ajustes { get; } = new()
    {
        ["ConnectionStrings:SeguridadConnection"] = BaseDatos.Cadena,
        ["ConnectionStrings:DefaultConnection"] = BaseDatos.Cadena,
    };

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(Ajustes));
        // As a startup filter, its middleware is placed ahead of the pipeline that Program builds.
        builder.ConfigureServices(services => services.AddSingleton<IStartupFilter, DireccionCliente>());
    }

    public Task<HttpResponseMessage> Login(string usuario, string clave, string ip = "127.0.0.1")
    {
        var cliente = CreateClient();
        // Each call gets its own client, so the header applies only to this login.
        cliente.DefaultRequestHeaders.Add("X-Test-IP", ip);
        // Each login sends a new Guid, so no two calls share that value.
        return cliente.PostAsJsonAsync("api/Authenticate/Login", new LoginModel { UserName = usuario, Password = clave, Guid = Guid.NewGuid().ToString(), CultureName = "es-CO" });
    }

    /// <summary>Un cliente con el token de Login del usuario.</summary>
    public async Task<HttpClient> Cliente(string usuario)
    {
        var respuesta = await Login(usuario, "Demo2026*");
        Assert.Equal(HttpStatusCode.OK, respuesta.StatusCode);
        var token = (await respuesta.Content.ReadFromJsonAsync<LoginToken>())!.Token;
        // A second client without X-Test-IP, so requests made with the token appear to come from
        // the default loopback address.
        var cliente = CreateClient();
        cliente.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return cliente;
    }

    private class DireccionCliente : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((context, siguiente) =>
            {
                var ip = context.Request.Headers["X-Test-IP"].FirstOrDefault();
                // A missing or empty header falls back to loopback. A value that is not an address
                // makes IPAddress.Parse throw for that request.
                context.Connection.RemoteIpAddress = IPAddress.Parse(string.IsNullOrEmpty(ip) ? "127.0.0.1" : ip);
                return siguiente(context);
            });
            // Called after Use, so the address is already set when later middleware, including the
            // app's own, reads it.
            next(app);
        };
    }
}
