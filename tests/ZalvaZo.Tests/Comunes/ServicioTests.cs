/*
 * Unit tests for shared service helpers that need no database or network. They check that
 * ConvertToResult keeps status codes, how IsLocalRequest treats missing and remote addresses, that
 * Utility.AreEqual compares collection contents, which code MensajeError picks, and how
 * SendService handles failed responses. The SendService test replaces the network with the
 * Respuesta handler, so every request returns a fixed status code.
 */
using System.Net;
using Comunes.Seguridad.API.Models;
using Comunes.Servicio.Extensions;
using Comunes.Servicio.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Servicios.zalvaZo.Models;
using ZalvaZo.Seguridad.API.Services;

namespace ZalvaZo.Tests.Comunes;

public class ServicioTests
{
    [Fact]
    public void ConvertToResult_ConservaElCodigoDeLosResultadosQueNoSonDeLogin()
    {
        // Each MVC result is converted and then cast to IStatusCodeHttpResult to read its code.
        // The cast throws if the converted result has no status code.
        Assert.Equal(500, ((IStatusCodeHttpResult)new ObjectResult("falla") { StatusCode = 500 }.ConvertToResult()).StatusCode);
        Assert.Equal(201, ((IStatusCodeHttpResult)new CreatedResult("/x", 1).ConvertToResult()).StatusCode);
        Assert.Equal(204, ((IStatusCodeHttpResult)new NoContentResult().ConvertToResult()).StatusCode);
        Assert.Equal(401, ((IStatusCodeHttpResult)new UnauthorizedResult().ConvertToResult()).StatusCode);
    }

    [Fact]
    public void IsLocalRequest_SinDireccionesEsLocalYUnaRemotaNo()
    {
        var enMemoria = new DefaultHttpContext();
        // A fresh DefaultHttpContext has neither a remote nor a local address, and this case is
        // expected to count as local.
        Assert.True(enMemoria.IsLocalRequest());

        var remota = new DefaultHttpContext();
        // The two addresses differ and neither is loopback, so the request must count as remote.
        remota.Connection.RemoteIpAddress = IPAddress.Parse("10.20.30.40");
        remota.Connection.LocalIpAddress = IPAddress.Parse("10.20.30.1");
        Assert.False(remota.IsLocalRequest());
    }

    [Fact]
    public void AreEqual_ComparaLosValoresDeLasColecciones()
    {
        // Separate list instances with the same elements must compare equal, so contents are
        // compared rather than references. A single differing int or string must make them
        // unequal.
        Assert.True(Utility.AreEqual(new { Numeros = new List<int> { 1, 2 } }, new { Numeros = new List<int> { 1, 2 } }));
        Assert.False(Utility.AreEqual(new { Numeros = new List<int> { 1, 2 } }, new { Numeros = new List<int> { 1, 3 } }));
        Assert.False(Utility.AreEqual(new { Textos = new List<string> { "a" } }, new { Textos = new List<string> { "b" } }));
    }

    [Fact]
    public void ValidarTipoError_DistingueElTipoDeDocumentoObligatorio()
    {
        // The same wording yields 14 when prefixed with "Tipo" and 11 without it.
        Assert.Equal(14, MensajeError.ValidarTipoError("Tipo Documentos Obligatorio", false).ErrorCodigo);
        Assert.Equal(11, MensajeError.ValidarTipoError("Documentos Obligatorio", false).ErrorCodigo);
    }

    [Fact]
    public async Task SendService_UnErrorDelServidorNoLlegaComoResultadoVacio()
    {
        var configuracion = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ZalvaZoServices:UrlBase"] = "http://127.0.0.1/api/" }).Build();
        // Builds a SendService over an HttpClient whose handler answers every request with the
        // given code. The base URL comes from the in-memory configuration.
        SendService Servicio(HttpStatusCode codigo) =>
            new(new HttpClient(new Respuesta(codigo)), configuracion, NullLogger<SendService>.Instance, new TokenProvider());

        // A 404 is expected to come back as null, while a 500 must raise HttpRequestException
        // rather than an empty result.
        Assert.Null(await Servicio(HttpStatusCode.NotFound).SendAsync<string>(HttpMethod.Get, "Procesos/GetProcesoResultados"));
        await Assert.ThrowsAsync<HttpRequestException>(() => Servicio(HttpStatusCode.InternalServerError).SendAsync<List<int>>(HttpMethod.Get, "Procesos/GetProcesoLista"));
    }

    private class Respuesta(HttpStatusCode codigo) : HttpMessageHandler
    {
        /// <summary>
        /// Ignores the request and returns an empty response with the code captured by the primary
        /// constructor.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(codigo));
    }
}
