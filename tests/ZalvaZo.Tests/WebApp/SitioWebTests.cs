/*
 * Browser tests that drive the running site through the shared SitioWeb fixture. xUnit creates one
 * fixture for the whole class and a new test-class instance for each test. All tests share one
 * database and the "demo" user, so each test tags its files and process names with its own random
 * prefix and looks only for rows carrying it. Helpers log in, write CSV files, run the upload
 * dialog and read downloads. Some tests use ClienteApi to create or check processes directly
 * against the back end.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.Playwright;
using Servicios.zalvaZo.Models;
using static Microsoft.Playwright.Assertions;

namespace ZalvaZo.Tests.WebApp;

/// <summary>
/// El sitio web como lo usa una persona: ingreso y salida, la grilla de procesos, el cargue y la
/// validación de archivos, el envío al back end y las descargas.
/// </summary>
public class SitioWebTests(SitioWeb sitio) : IClassFixture<SitioWeb>
{
    /// <summary>
    /// The first 8 hex characters of a new GUID; each test instance gets its own value.
    /// </summary>
    private readonly string _prefijo = Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Waits both for the redirect to "/" and for the token timer text, so later clicks reach an
    /// interactive page.
    /// </summary>
    private async Task<IPage> SesionDemo()
    {
        var pagina = await sitio.Abrir("/Login");
        await SitioWeb.Ingresar(pagina, "demo", "Demo2026*");
        await pagina.WaitForURLAsync(sitio.Url + "/");
        // The token time is written by a timer of the interactive page: the page is live.
        await Expect(pagina.Locator(".remainingTime")).ToContainTextAsync("Validez token");
        return pagina;
    }

    /// <summary>
    /// Files go into the fixture's Archivos folder, which the fixture deletes when it is disposed.
    /// </summary>
    private string Archivo(string nombre, string contenido)
    {
        var ruta = Path.Combine(sitio.Archivos, $"{_prefijo}_{nombre}.csv");
        File.WriteAllText(ruta, contenido);
        return ruta;
    }

    /// <summary>Abre "Cargar", escoge "Consulta básica", sube los archivos y espera su validación.</summary>
    private static async Task Cargar(IPage pagina, params string[] archivos)
    {
        // Uploading is done only when one "Uploaded" entry exists per file. The enabled Continuar
        // button, given up to 20 s, marks the end of validation.
        await pagina.ClickAsync("button:has-text('Cargar')");
        await pagina.SelectOptionAsync(".modal select", new SelectOptionValue { Label = "Consulta básica" });
        await pagina.ClickAsync(".modal button[title='Cargar archivos']");
        await pagina.SetInputFilesAsync("input[type=file]", archivos);
        await Expect(pagina.Locator(".dxbs-upload-file:has-text('Uploaded')")).ToHaveCountAsync(archivos.Length);
        await pagina.ClickAsync("button:has-text('Aceptar')");
        await Expect(pagina.Locator("button:has-text('Continuar')")).ToBeEnabledAsync(new() { Timeout = 20000 });
    }

    private static async Task<string> Descargar(IPage pagina, ILocator enlace)
    {
        // The download is awaited around the click, so a fast download is not missed; its saved
        // file is then read as text.
        var descarga = await pagina.RunAndWaitForDownloadAsync(() => enlace.ClickAsync());
        return await File.ReadAllTextAsync((await descarga.PathAsync())!);
    }

    [Fact]
    public async Task Anonimo_va_al_ingreso_que_exige_usuario_y_clave_y_rechaza_la_clave_errada()
    {
        var pagina = await sitio.Abrir("/");
        Assert.Equal(sitio.Url + "/Login", pagina.Url);
        // Download links also redirect; the Login URL may carry a query, hence StartsWith.
        await pagina.GotoAsync(sitio.Url + "/DescargarLogResultados?resultadoId=" + Guid.NewGuid() + "&tipoCertificado=1");
        Assert.StartsWith(sitio.Url + "/Login", pagina.Url);
        // With MaxRedirects 0 the redirect response itself is returned, so its location header can
        // be read.
        var cargue = await pagina.APIRequest.PostAsync(sitio.Url + "/api/Upload/UploadChunkFile/", new() { MaxRedirects = 0 });
        Assert.StartsWith(sitio.Url + "/Login", cargue.Headers["location"]);
        // A new page in a new context, so the form starts empty.
        pagina = await sitio.Abrir("/Login");

        // Submitting an empty form shows both required-field messages in this order.
        await pagina.ClickAsync("button[type=submit]");
        await Expect(pagina.Locator(".validation-message")).ToHaveTextAsync(["El usuario es obligatorio", "La clave es obligatoria"]);

        // A wrong password shows an error, stays on Login and leaves the button usable for a
        // retry.
        await SitioWeb.Ingresar(pagina, "demo", "otra");
        await Expect(pagina.Locator(".validation-errors")).ToContainTextAsync("No se pudo iniciar la sesión");
        Assert.StartsWith(sitio.Url + "/Login", pagina.Url);
        await Expect(pagina.Locator("button[type=submit]")).ToBeEnabledAsync();
    }

    [Fact]
    public async Task El_ingreso_lleva_a_LoginUser_la_direccion_de_retorno_codificada_escapada_una_vez()
    {
        // The return URL is already encoded. The /LoginUser request is awaited from before
        // Ingresar, so it is caught.
        var pagina = await sitio.Abrir("/Login?returnUrl=%2FCargueArchivos");
        var ingreso = pagina.WaitForRequestAsync(x => x.Url.Contains("/LoginUser?"));
        await SitioWeb.Ingresar(pagina, "demo", "Demo2026*");
        // ParseQueryString decodes once. "%2FCargueArchivos" escaped twice would still read
        // "%2FCargueArchivos" after one decoding and fail EndsWith.
        var retorno = HttpUtility.ParseQueryString(new Uri((await ingreso).Url).Query)["returnUrl"];
        Assert.EndsWith("/CargueArchivos", retorno);
    }

    [Fact]
    public async Task Demo_entra_a_consultas_masivas_con_el_tiempo_del_token_y_cierra_sesion()
    {
        var pagina = await SesionDemo();
        // The heading confirms the landing page after login.
        await Expect(pagina.Locator("h4")).ToHaveTextAsync("Consultas masivas");
        var tiempo = pagina.Locator(".remainingTime");
        await Expect(tiempo).ToContainTextAsync("Validez token: 00:2");
        // The current text is captured and must then change, which shows that the timer ticks.
        await Expect(tiempo).Not.ToHaveTextAsync(await tiempo.InnerTextAsync());
        // RemainingSessionTime's tick also pings /SecurePing with the token, every 10 s at most.
        int Pings() => Regex.Matches(sitio.SalidaWeb, @"/SecurePing\); response=OK").Count;
        // Counts the matching lines in the site's console log.
        var pings = Pings();
        // Up to 40 polls of 500 ms, about 20 s, twice the ping interval.
        for (int i = 0; i < 40 && Pings() == pings; i++)
            await pagina.WaitForTimeoutAsync(500);
        Assert.True(Pings() > pings);

        // After logging out, opening "/" again must send the browser back to Login.
        await pagina.ClickAsync("text=Cerrar sesión");
        await pagina.WaitForURLAsync(sitio.Url + "/Login");
        await pagina.GotoAsync(sitio.Url + "/");
        Assert.Equal(sitio.Url + "/Login", pagina.Url);
    }

    [Fact]
    public async Task La_grilla_muestra_los_procesos_del_usuario_por_paginas_y_Refrescar_trae_los_nuevos()
    {
        var pagina = await SesionDemo();
        using var api = await sitio.ClienteApi("demo");
        // i runs from 0 to 10, making 11 processes. The grid shows 10 per page, so "-0" is
        // expected on the second page.
        for (int i = 0; i <= 10; i++)
        {
            var respuesta = await api.PostAsJsonAsync($"Procesos/IniciarProceso/Registraduria?guardarSoporte=false&tipoCertificado=1&nombreArchivo={_prefijo}-{i}.csv",
                new[] { new { TipoConsulta = "Registraduria", TipoIdentificacion = "CC", NumeroIdentificacion = $"{i}" } });
            respuesta.EnsureSuccessStatusCode();
            await Task.Delay(5);
        }

        // The grid was loaded before these processes existed, so it must be refreshed.
        await pagina.ClickAsync("button:has-text('Refrescar')");
        // Only process rows hold a progress bar; this count excludes other table rows.
        var filas = pagina.Locator(".procesos-grid tbody tr:has(.progress)");
        await Expect(pagina.Locator($".procesos-grid tr:has-text('{_prefijo}-10.csv')")).ToContainTextAsync("demo");
        await Expect(filas).ToHaveCountAsync(10);
        await Expect(pagina.Locator($".procesos-grid tr:has-text('{_prefijo}-0.csv')")).ToHaveCountAsync(0);

        // Exact name matching keeps other buttons whose name contains "2" from matching.
        await pagina.GetByRole(AriaRole.Button, new() { Name = "2", Exact = true }).ClickAsync();
        await Expect(pagina.Locator($".procesos-grid tr:has-text('{_prefijo}-0.csv')")).ToContainTextAsync("Terminado");
    }

    [Fact]
    public async Task Cargar_valida_los_archivos_con_su_log_de_errores_y_Continuar_envia_las_filas_buenas()
    {
        var pagina = await SesionDemo();
        var bueno = Archivo("bueno", "TipoConsulta,TipoIdentificacion,NumeroIdentificacion\nRegistraduria,CC,1001\nRegistraduria,CC,1002\nRegistraduria,CC,1001\nMigracion,CE,2001\n");
        var filaMala = Archivo("fila_mala", "TipoConsulta,TipoIdentificacion,NumeroIdentificacion\nRegistraduria,CC,3001\nXX,CC,3002\nRegistraduria,CC,\n");
        // Semicolons and other column names make the header invalid.
        var encabezadoMalo = Archivo("encabezado_malo", "Tipo;Documento\nRegistraduria;1\n");
        await Cargar(pagina, bueno, filaMala, encabezadoMalo);

        // Matches dialog rows by the prefixed file name.
        ILocator Fila(string texto) => pagina.Locator($".modal tr:has-text('{_prefijo}_{texto}')");
        // One entry per type and file; a bad header is reported once, under the first type.
        await Expect(Fila("encabezado_malo")).ToHaveCountAsync(1, new() { Timeout = 20000 });
        await Expect(Fila("encabezado_malo")).ToContainTextAsync("Formato inválido");
        await Expect(Fila("fila_mala")).ToContainTextAsync(new Regex("Terminado con errores.*Falló la validación de 2 registros", RegexOptions.Singleline));
        // The repeated 1001 row is dropped; the Migración row is its own entry.
        await Expect(Fila("bueno").Filter(new() { HasText = "Registraduría" })).ToContainTextAsync("2 registros válidos");
        await Expect(Fila("bueno").Filter(new() { HasText = "Migración" })).ToContainTextAsync("1 registro válido");

        // The log repeats the header, then holds one error per line.
        var log = (await Descargar(pagina, Fila("fila_mala").Locator("a[title='Descargar el log de errores']"))).Split('\n');
        Assert.Equal("TipoConsulta,TipoIdentificacion,NumeroIdentificacion", log[0]);
        Assert.Contains("Error en la línea 3, columna 1. Tipo de certificado 'XX' desconocido.", log[1]);
        Assert.Contains("Error en la línea 4, columna 3. El valor es obligatorio para NumeroIdentificacion", log[2]);
        Assert.Contains("tiene un formato inválido", await Descargar(pagina, Fila("encabezado_malo").Locator("a[title='Descargar el log de errores']")));

        // Continuar sends only the valid rows; the dialog closing marks the end of the send.
        await pagina.ClickAsync("button:has-text('Continuar')");
        await Expect(pagina.Locator(".modal")).ToHaveCountAsync(0, new() { Timeout = 20000 });
        await pagina.ClickAsync("button:has-text('Refrescar')");
        var proceso = pagina.Locator($".procesos-grid tr:has-text('{_prefijo}_fila_mala')");
        await Expect(proceso).ToContainTextAsync("Terminado");

        // The JSON result holds only the single valid row, 3001.
        var json = JsonSerializer.Deserialize<JsonElement[]>(await Descargar(pagina, proceso.Locator("a[title$='Json']")))!;
        Assert.Equal("3001", Assert.Single(json).GetProperty("NumeroIdentificacion").GetString());
        // The CSV result uses semicolons, although the uploaded file used commas.
        Assert.Contains("Registraduria;CC;3001", await Descargar(pagina, proceso.Locator("a[title$='csv']")));
    }

    [Fact]
    public async Task El_archivo_que_no_subio_entero_no_se_valida_y_tras_un_envio_fallido_Cancelar_sigue_habilitado()
    {
        var pagina = await SesionDemo();
        // Each file is 65 bytes. The fixture sets 40-byte chunks, so each file goes up in two
        // parts, index 0 and index 1.
        var bueno = Archivo("sisben", "TipoConsulta,TipoIdentificacion,NumeroIdentificacion\nDnp,CC,5001\n");
        var cortado = Archivo("cortado", "TipoConsulta,TipoIdentificacion,NumeroIdentificacion\nDnp,CC,5002\n");
        // The second part of "cortado" gets a server error: only its first 40 bytes reach the server.
        await pagina.RouteAsync("**/api/Upload/UploadChunkFile/", async ruta =>
        {
            // A request body matches when the file name is followed by "Index":1. A request with
            // no body is treated as empty.
            if (Encoding.UTF8.GetString(ruta.Request.PostDataBuffer ?? []).Contains("_cortado.csv\",\"Index\":1,"))
                await ruta.FulfillAsync(new() { Status = 500 });
            else
                await ruta.ContinueAsync();
        });
        await pagina.ClickAsync("button:has-text('Cargar')");
        await pagina.SelectOptionAsync(".modal select", new SelectOptionValue { Label = "Sisbén (DNP)" });
        await pagina.ClickAsync(".modal button[title='Cargar archivos']");
        await pagina.SetInputFilesAsync("input[type=file]", [bueno, cortado]);
        // One file fails and one completes, matching the route above.
        await Expect(pagina.Locator(".dxbs-upload-file:has-text('Error: 500')")).ToHaveCountAsync(1);
        await Expect(pagina.Locator(".dxbs-upload-file:has-text('Uploaded')")).ToHaveCountAsync(1);
        await pagina.ClickAsync("button:has-text('Aceptar')");
        await Expect(pagina.Locator("button:has-text('Continuar')")).ToBeEnabledAsync(new() { Timeout = 20000 });
        await Expect(pagina.Locator($".modal tr:has-text('{_prefijo}_sisben')")).ToContainTextAsync("1 registro válido");
        // A file that did not arrive whole gets no validation row.
        await Expect(pagina.Locator($".modal tr:has-text('{_prefijo}_cortado')")).ToHaveCountAsync(0);

        // DNP has no service in this site: the row fails, the popup stays open and usable.
        await pagina.ClickAsync("button:has-text('Continuar')");
        // The error appears on the file's own row, and the dialog stays open.
        await Expect(pagina.Locator($".modal tr:has-text('{_prefijo}_sisben')")).ToContainTextAsync("no se encuentra configurado", new() { Timeout = 20000 });
        await Expect(pagina.Locator(".modal button:has-text('Cancelar')")).ToBeEnabledAsync();
        await pagina.ClickAsync(".modal button:has-text('Cancelar')");
        await Expect(pagina.Locator(".modal")).ToHaveCountAsync(0);
    }

    [Fact]
    public async Task Cancelar_cierra_el_cargue_sin_enviar_nada()
    {
        var pagina = await SesionDemo();
        // Runs the full upload and validation before cancelling.
        await Cargar(pagina, Archivo("cancelado", "TipoConsulta,TipoIdentificacion,NumeroIdentificacion\nRegistraduria,CC,4001\n"));

        await pagina.ClickAsync(".modal button:has-text('Cancelar')");
        await Expect(pagina.Locator(".modal")).ToHaveCountAsync(0);
        // The API check catches any process created by this test's files, since their names start
        // with its prefix.
        using var api = await sitio.ClienteApi("demo");
        var procesos = await api.GetFromJsonAsync<List<ProcesoListaInfo>>("Procesos/GetProcesoLista");
        Assert.DoesNotContain(procesos!, x => x.NombreArchivo.StartsWith(_prefijo));
    }
}
