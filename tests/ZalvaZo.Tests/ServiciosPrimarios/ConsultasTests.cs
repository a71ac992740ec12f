/*
 * Tests the BDEX query, the BDEX validation and the RUI page reader against canned HTML, using an
 * in-memory blob store and an empty configuration. The BDEX tests point the static
 * `AlmacenClaves.UrlLoginAdres` at pages built by `AlmacenClavesTests.Pagina`, so they change
 * state shared with other tests. The RUI test first parses a page directly, which fills the cache.
 * It then queries the same document, checks that both reads give the same fields, and checks that
 * the cache window has ended 25 hours later.
 */
using Microsoft.Extensions.Configuration;
using Servicios.zalvaZo.Extensions;
using Servicios.zalvaZo.Models;
using Servicios.zalvaZo.Models.ServicioBDEX;
using Servicios.zalvaZo.Models.ServicioBDUA;
using Servicios.zalvaZo.Models.Servicios;
using ServiciosPrimarios.Models;

namespace ZalvaZo.Tests.ServiciosPrimarios;

/// <summary>
/// La consulta y la validación BDEX contra páginas servidas en 127.0.0.1, y la lectura de la página
/// RUI con su caché (consulta.rui_RuiAfiliado), sin abrir el navegador.
/// </summary>
[Collection("PortalAdres")]
public class ConsultasTests
{
    /// <summary>
    /// Built with no sources, so every key read from it returns null.
    /// </summary>
    internal static readonly IConfiguration Configuracion = new ConfigurationBuilder().Build();

    /// <summary>Guarda en memoria los soportes que se suben.</summary>
    internal class Soportes : IBlobServices
    {
        /// <summary>
        /// Keyed by file name, so a second upload with the same name replaces the first.
        /// </summary>
        public Dictionary<string, string> Subidos { get; } = [];
        /// <summary>
        /// The assignment yields the stored string, so this returns a completed Task&lt;string&gt;
        /// that passes as a Task.
        /// </summary>
        public Task UploadContentBlobAsync(string content, string filName, string ruta_soporte) => Task.FromResult(Subidos[filName] = content);
        /// <summary>
        /// Every other member throws, so a test fails if the code under test calls anything but
        /// content upload.
        /// </summary>
        public Task<BlobInfor> GetBlobAsync(string name, string ruta_soporte) => throw new NotSupportedException();
        public Task<IEnumerable<string>> ListBlogsAsync() => throw new NotSupportedException();
        public Task UploadFileBlobAsync(string filePath, string fileName) => throw new NotSupportedException();
        public Task UploadContentBlobBytes(byte[] content, string filName, string ruta_soporte) => throw new NotSupportedException();
        public Task DeleteBlobAsync(string blobName, string carpetaNombre) => throw new NotSupportedException();
    }

    [Fact]
    public async Task La_consulta_BDEX_hace_login_lee_al_afiliado_de_su_pagina_y_la_guarda_como_soporte()
    {
        // The same number goes into the page and into the query, so the assertion proves it was
        // read back from the page.
        string numero = CompensacionTests.Numero();
        // The page has no SegundoApellido cell, and the assertion expects an empty string for it;
        // the `&#201;` entity must come back decoded as É in PÉREZ.
        string pagina = $"<table><tr><td id=\"TipoIdentificacion\">CC</td></tr><tr><td id=\"NumeroIdentificacion\">{numero}</td></tr>"
            + "<tr><td id=\"PrimerApellido\">P&#201;REZ</td></tr><tr><td id=\"PrimerNombre\">ANA</td></tr><tr><td id=\"Estado\">ACTIVO</td></tr>"
            + "<tr><td id=\"Entidad\">EPS001</td></tr><tr><td id=\"FechaAfiliacion\">2019-02-01</td></tr><tr><td id=\"Tipo\">COTIZANTE</td></tr></table>";
        // The three pages are the login form, a page with the "Cerrar sesión" link and the
        // affiliate table. Because this URL is static, the class belongs to an xUnit collection,
        // whose tests do not run in parallel.
        AlmacenClaves.UrlLoginAdres = AlmacenClavesTests.Pagina(AlmacenClavesTests.FormularioLogin, "<a>Cerrar sesión</a>", pagina);
        var soportes = new Soportes();

        // Each expected field comes from the td whose id matches it; FechaAfiliacion "2019-02-01"
        // must parse to 1 February 2019, and ErrorCodigo must stay 0.
        var afiliado = await new AfiliacionBDEX().ConsultaBdex("CC", numero, "usuarioXml", "Clave*1", BaseDatos.Cadena, soportes, Configuracion);

        Assert.Equal((1, "CC", numero, "PÉREZ", "", "ANA", "ACTIVO", "EPS001", new DateTime(2019, 2, 1), "COTIZANTE", 0),
            (afiliado.ExisteAfiliado, afiliado.TipoIdentificacion, afiliado.NumeroIdentificacion, afiliado.PrimerApellido, afiliado.SegundoApellido,
             afiliado.PrimerNombre, afiliado.Estado, afiliado.Entidad, afiliado.FechaAfiliacion, afiliado.Tipo, afiliado.ErrorCodigo));
        // The stored support is the raw page, with the entity still undecoded, and its name is the
        // SoporteId plus ".html".
        Assert.Equal(pagina, soportes.Subidos[afiliado.SoporteId + ".html"]);
    }

    /// <summary>
    /// First case: login works (the logout link appears) but the affiliate is not listed, giving
    /// state 1 with the Adres parameters left open. Second case: login is rejected, giving state 5
    /// with the parameters blocked.
    /// </summary>
    [Theory]
    [InlineData(new[] { AlmacenClavesTests.FormularioLogin, "<a>Cerrar sesión</a>", "<p>No hay registros en BDEX</p>" }, 1, false, "El afiliado no se encuentra registrado en BDEX")]
    [InlineData(new[] { AlmacenClavesTests.FormularioLogin, "<p>Ha fallado el inicio de sesión</p>" }, 5, true, "Los parámetros de usuario y/o clave adres Xml no son correctos.")]
    public async Task La_validacion_BDEX_distingue_al_no_listado_del_login_rechazado(string[] paginas, int estado, bool bloquear, string texto)
    {
        AlmacenClaves.UrlLoginAdres = AlmacenClavesTests.Pagina(paginas);

        // Each case gets a fresh in-memory blob store.
        var resultado = await new ValidacionesMelbevikRC().ValidacionBDEX("CC", CompensacionTests.Numero(), "usuarioXml", "Clave*1", BaseDatos.Cadena, new Soportes(), Configuracion);

        Assert.Equal((estado, bloquear, texto), (resultado.estadoValidacion, resultado.bloquearParametrosAdres, resultado.respuestaDetalladaValidacion));
    }

    [Fact]
    public async Task La_validacion_BDEX_toma_el_error_de_la_consulta_y_deja_abierta_la_afiliacion()
    {
        // An unknown document type "XX" with null blob store and configuration: the expected
        // result is the type error, reported as ErrorValidacion without blocking.
        var resultado = await new ValidacionesMelbevikRC().ValidacionBDEX("XX", "123", "usuarioXml", "Clave*1", BaseDatos.Cadena, null, null);
        Assert.Equal((int)ResultadoValidacionBDUA.estadoValidacionEnum.ErrorValidacion, resultado.estadoValidacion);
        Assert.False(resultado.bloquearParametrosAdres);
        Assert.Equal("El tipo de documento a consultar no existe", resultado.respuestaDetalladaValidacion);
    }

    [Fact]
    public async Task Lee_la_pagina_RUI_con_los_codigos_DANE_y_la_lee_de_la_cache_mientras_dura_su_ventana()
    {
        string numero = CompensacionTests.Numero();
        var rui = new ConsultaPaginaRUIPlaywright();
        // "PA" is rejected with code 100 before any page or cache is read.
        var noPermitido = await rui.ConsultarAfiliadoRUI("PA", numero, BaseDatos.Cadena, null, null);
        Assert.Equal((100, "El tipo de documento a consultar no es permitido en la página de RUI"), (noPermitido.ErrorCodigo, noPermitido.ErrorMensaje));

        // The reading time is UTC minus five hours; the cache check below is measured from it.
        DateTime fecha = DateTime.UtcNow.AddHours(-5);
        // Birthplace "Medellín — Antioquia" must map to DANE codes 05001 and 05. The Sisbén
        // municipality Cali in Valle del Cauca must map to 76001 and 76.
        string pagina = "<div style=\"font-size:1.05rem;font-weight:800;color:#0f172a;text-transform:uppercase\">ANA PEREZ</div>"
            + "<div><i class=\"fa fa-birthday-cake\"></i> 34 años · Femenino</div><div><i class=\"fa fa-map-marker\"></i><span>Medellín — Antioquia</span></div>"
            + "<div>Municipio Encuesta: <strong>Cali</strong></div><div>Valle del Cauca</div>";
        // La lectura directa guarda el registro en la caché; la consulta siguiente lo lee de allí.
        var leidos = new[]
        {
            await rui.CrearObjetosAfiliadoRUI("CC", numero, pagina, fecha, new Soportes(), Configuracion),
            await rui.ConsultarAfiliadoRUI("CC", numero, BaseDatos.Cadena, null, null)
        };
        // The direct parse and the cached read must give identical fields.
        foreach (var leido in leidos)
        {
            Assert.Equal(("ANA PEREZ", "34 años", "Femenino", "05001", "05", "Cali", "Valle del Cauca", "76001", "76"),
                (leido.NombreCompleto, leido.Edad, leido.Genero, leido.CiudadRUICodigo, leido.DepartamentoRUICodigo, leido.MunicipioSisbenNombre,
                 leido.DepartamentoSisbenNombre, leido.MunicipioSisbenCodigo, leido.DepartamentoSisbenCodigo));
        }
        // The cached read reports no error, although it was given no blob store or configuration.
        Assert.Equal(0, leidos[1].ErrorCodigo);

        // Twenty-five hours after the reading time the cached record no longer counts as valid.
        Assert.False(rui.ValidarCacheRUI("CC", numero, fecha.AddHours(25), BaseDatos.Cadena));
    }
}
