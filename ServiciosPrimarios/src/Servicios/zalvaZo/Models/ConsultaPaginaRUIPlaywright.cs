/*
 * Looks up a person on the RUI page by document type and number, using a database table as a cache
 * and falling back to a headless Chromium page. ConsultarAfiliadoRUI resets the error state and
 * stores the connection string, then ConsultarDatosRUI validates the inputs and asks
 * ValidarCacheRUI whether a fresh enough row exists. If one does, ConsultarAfiliadoRUICache reads
 * it; otherwise the page is opened, PostConsultaRUIPlaywrightAsync runs the query, and
 * CrearObjetosAfiliadoRUI parses the returned HTML. The parsed HTML is saved as support through
 * MetodosComunes.GuardarSoporte, and GuardarAfiliadoRUI inserts or updates the cache row. Failures
 * are written to idError and mensajeErrorDescripcion instead of thrown, and ConsultarDatosRUI
 * moves to each later step only while idError is still 0.
 */
using Comunes.Servicio;
using ZalvaZo.Comunes;
using Servicios.zalvaZo.Models;
using Servicios.zalvaZo.Models.Servicios;
using Microsoft.Extensions.Configuration;
using Microsoft.Playwright;
using EVDANO.CLib.Data;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace Servicios.zalvaZo.Models
{
    /// <summary>
    /// All methods of one query share the error fields and the connection string kept on the
    /// instance, so one instance serves one query at a time and only ConsultarAfiliadoRUI resets
    /// that state.
    /// </summary>
    public class ConsultaPaginaRUIPlaywright
    {
        /// <summary>
        /// Error code of the current query, where 0 means no error so far; every step checks it
        /// before acting and overwrites it from MensajeError.ValidarTipoError results.
        /// </summary>
        private int idError;
        /// <summary>
        /// Message paired with idError; it is copied into the AfiliadoRUI handed back, so it stays
        /// empty on success.
        /// </summary>
        private string mensajeErrorDescripcion;

        /// <summary>
        /// Set only by ConsultarAfiliadoRUI and read by every database step; calling
        /// ConsultarDatosRUI directly keeps the last value, or the empty string on a new instance.
        /// </summary>
        private string ConexionStringActual = "";

        /// <summary>
        /// Página de consulta RUI. Es un ajuste: quien usa la clase la apunta a otra dirección.
        /// </summary>
        public static string UrlRUI { get; set; } = "https://ventanillasocial.dnp.gov.co/#servicios";

        /// <summary>
        /// The caller owns the returned browser and must dispose it. The page lives inside that
        /// browser, and the Playwright driver that runs it is released when the browser closes.
        /// </summary>
        public static async Task<(IBrowser Browser, IPage Page)> AbrirPaginaRUIAsync()
        {
            // A new Playwright driver is started on every call and nothing here keeps a reference
            // to it, so the Disconnected handler below is its only release.
            var playwright = await Microsoft.Playwright.Playwright.CreateAsync();
            var browser = await playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
            {
                Headless = true
            });
            // Ties the driver's lifetime to the browser: when ConsultarDatosRUI disposes the
            // browser, the disconnect fires and the driver is disposed with it.
            browser.Disconnected += (_, _) => playwright.Dispose();
            var page = await browser.NewPageAsync();
            return (browser, page);
        }

        /// <summary>
        /// Consulta RUI por tipo y número de documento.
        /// </summary>
        public async Task<AfiliadoRUI> ConsultarAfiliadoRUI(
            string tipoDocumento, string numeroDocumento,
            string ConexionString, IBlobServices blobService, IConfiguration configuration)
        {
            // Clears the error left by any earlier query on this instance; without this reset
            // every later step would see the old nonzero code and skip its work.
            idError = 0;
            mensajeErrorDescripcion = "";
            ConexionStringActual = ConexionString;

            return await ConsultarDatosRUI(tipoDocumento, numeroDocumento, blobService, configuration);
        }

        /// <summary>
        /// Consulta del afiliado RUI usando cache.
        /// Si el registro existe en cache y no ha expirado, lo retorna directamente.
        /// </summary>
        public async Task<AfiliadoRUI> ConsultarDatosRUI(
            string tipoDocumento, string numeroDocumento,
            IBlobServices blobService, IConfiguration configuration)
        {
            // The query time is UTC moved back a fixed five hours; this one value is compared with
            // the cache cutoff, stored as rui_FechaConsulta and returned, so all three use the
            // same clock.
            DateTime fechaConsulta = DateTime.UtcNow.AddHours(-5);

            // Uppercasing lets input such as "cc" map to "3", but the original tipoDocumento, in
            // the case the caller gave, is what ValidarCacheRUI searches the cache for.
            string tipoIDAConsultar = CodigoTipoDocRUI(tipoDocumento.ToUpper());
            // For an unsupported type, CodigoTipoDocRUI returns a message text instead of a code.
            // That text goes through ValidarTipoError here, and every later step runs only while
            // idError stays 0. No entry of ValidarTipoError knows that text, so a non-numeric
            // value is passed as is (code 100).
            var resultado = MensajeError.ValidarTipoError(tipoIDAConsultar, !int.TryParse(tipoIDAConsultar, out _));
            this.idError = resultado.ErrorCodigo;
            this.mensajeErrorDescripcion = resultado.ErrorMensaje;

            if (this.idError == 0)
            {
                // Runs only for a supported type and reuses the number check of
                // ConsultaPaginaPuntajeSisbenPlaywright.
                resultado = MensajeError.ValidarTipoError(ConsultaPaginaPuntajeSisbenPlaywright.ValidarNumeroIdentificacion(numeroDocumento), false);
                this.idError = resultado.ErrorCodigo;
                this.mensajeErrorDescripcion = resultado.ErrorMensaje;
            }

            if (this.idError == 0)
            {
                // A cache check that throws returns false, so database trouble there leads to a
                // live page query instead of stopping the lookup.
                if (!ValidarCacheRUI(tipoDocumento, numeroDocumento, fechaConsulta, ConexionStringActual))
                {
                    if (this.idError == 0)
                    {
                        // A fresh browser is launched for each live query and disposed in the
                        // finally block even when the page step throws, which also releases its
                        // driver.
                        var (browser, page) = await AbrirPaginaRUIAsync();
                        string html;
                        try
                        {
                            // On failure this returns the error message instead of HTML, so the
                            // idError check below, not the string, decides whether html is parsed.
                            html = await PostConsultaRUIPlaywrightAsync(page, tipoIDAConsultar, numeroDocumento);
                        }
                        finally
                        {
                            await browser.DisposeAsync();
                        }

                        if (this.idError == 0)
                        {
                            // Parsing also saves the HTML as support and writes the cache row, so
                            // a successful live query makes the next ValidarCacheRUI for the same
                            // document find a fresh row.
                            AfiliadoRUI afiliadoRUI = await CrearObjetosAfiliadoRUI(tipoDocumento, numeroDocumento, html, fechaConsulta, blobService, configuration);

                            if (this.idError == 0)
                            {
                                return afiliadoRUI;
                            }
                        }
                    }
                }
                else
                {
                    // Reached only when ValidarCacheRUI found a row inside the cache window; the
                    // read itself has no date filter and relies on that check.
                    AfiliadoRUI afiliadoRUI = ConsultarAfiliadoRUICache(tipoDocumento, numeroDocumento);
                    if (this.idError == 0)
                    {
                        return afiliadoRUI;
                    }
                }
            }

            // Reached whenever a step left idError nonzero: the caller still gets an object, with
            // every data field null, an empty support GUID, and the code and message of the
            // failing step.
            return AfiliadoRUI.CrearAfiliadoRUI(
                tipoDocumento, numeroDocumento, null,
                null, null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null, null,
                this.idError, this.mensajeErrorDescripcion, fechaConsulta, "");
        }

        /// <summary>
        /// Selecciona el tipo de documento, escribe en el campo #ruiNumDoc y ejecuta la consulta.
        /// Devuelve el HTML del resultado.
        /// </summary>
        public async Task<string> PostConsultaRUIPlaywrightAsync(IPage page, string tipoIdentificacion, string numeroIdentificacion)
        {
            string html = "";
            var resultado = MensajeError.ValidarTipoError(html, false);

            // Called from ConsultarDatosRUI, idError is 0 here; a direct caller with a pending
            // error gets that error message back and the page is never touched.
            if (this.idError == 0)
            {
                // Every failure below, including a selector timeout and the two deliberate throws,
                // ends in the catch of this method and comes back as the error message.
                try
                {
                    // 1) Navegar a la página principal
                    await page.GotoAsync(UrlRUI);

                    // 2) Abrir modal haciendo click en el enlace que ejecuta AbrirModalRUI()
                    await page.ClickAsync("a[onclick*='AbrirModalRUI']");

                    // 3) Esperar a que el modal aparezca
                    await page.WaitForSelectorAsync("#ruiTipoDoc", new PageWaitForSelectorOptions
                    {
                        Timeout = 15000
                    });

                    // 4) Seleccionar tipo de documento y escribir número
                    await page.SelectOptionAsync("#ruiTipoDoc", tipoIdentificacion);
                    // FillAsync clears the field before typing, so the number is entered exactly
                    // once even if the modal kept an earlier value.
                    await page.FillAsync("#ruiNumDoc", numeroIdentificacion);

                    // 5) Ejecutar consulta pulsando el botón "Consultar"
                    await page.ClickAsync("#btnConsultarRUI");

                    // 6) Esperar a que aparezca el bloque de resultado
                    await page.WaitForSelectorAsync("#ruiResultado", new PageWaitForSelectorOptions
                    {
                        State = WaitForSelectorState.Visible,
                        Timeout = 30000
                    });

                    // 6.b) Esperar a que el resultado RUI deje de mostrar estado temporal
                    const int maxRUIWaitMs = 30000; // hasta 30s
                    // Polling deadline; with the 500 ms pause at the end of each pass, the block
                    // is read at most about 60 times.
                    var endTime = DateTime.UtcNow.AddMilliseconds(maxRUIWaitMs);
                    string rawTexto = "";
                    // Stays true while no text has been read or the last text read was the
                    // temporary one.
                    bool isTemporalTexto = true;
                    while (DateTime.UtcNow < endTime)
                    {
                        try
                        {
                            // The text is read through script so that a missing element yields an
                            // empty string instead of an exception.
                            rawTexto = await page.EvaluateAsync<string>(
                                "() => { const el = document.getElementById('ruiResultado'); return el ? el.innerText.trim() : ''; }");
                        }
                        catch
                        {
                            // A failed read counts as empty text, and the loop simply tries again
                            // on the next pass.
                            rawTexto = "";
                        }

                        // Empty text leaves isTemporalTexto as it was, so empty reads all the way
                        // to the deadline still count as temporary and lead to the throw below.
                        if (!string.IsNullOrEmpty(rawTexto))
                        {
                            var txtLower = rawTexto.ToLowerInvariant();
                            // Lower-casing makes the checks case-insensitive: "Consultando..."
                            // becomes "consultando..." and matches the first test.
                            isTemporalTexto = txtLower.Contains("consultando") ||
                                              txtLower.Contains("cargando") ||
                                              txtLower.Contains("consultar...");
                            // Text that is not temporary but has none of these markers keeps the
                            // loop waiting; if that lasts to the deadline, isTemporalTexto is
                            // false and the HTML is taken anyway.
                            bool hasIdentifyingData = txtLower.Contains("documento no encontrado") ||
                                                      txtLower.Contains("clasificación rui") ||
                                                      txtLower.Contains("consulta realizada") ||
                                                      txtLower.Contains("fuente:");

                            if (!isTemporalTexto && hasIdentifyingData)
                                break;
                        }

                        // The half-second pause keeps the loop from reading the page back to back.
                        await Task.Delay(500);
                    }

                    // When the 30 s run out with the temporary text still shown, there is no
                    // result to read. The catch below turns this into the error.
                    if (isTemporalTexto)
                        throw new Exception("El resultado RUI siguió en estado temporal tras " + maxRUIWaitMs / 1000 + " s");

                    // 7) Extraer el HTML del resultado
                    html = await page.Locator("#ruiResultado").InnerHTMLAsync();
                    // The extracted HTML is checked like any other value, and a nonzero code turns
                    // into the exception below.
                    resultado = MensajeError.ValidarTipoError(html, false);
                    this.idError = resultado.ErrorCodigo;
                    this.mensajeErrorDescripcion = resultado.ErrorMensaje;

                    if (this.idError == 0)
                        return html;

                    // This throw lands in the catch of this same method, so the text passed to
                    // ValidarTipoError there starts with "Falló PostConsultaRUIPlaywrightAsync: "
                    // followed by "Error en la consulta RUI: ".
                    throw new Exception("Error en la consulta RUI: " + mensajeErrorDescripcion);
                }
                catch (Exception ex)
                {
                    resultado = MensajeError.ValidarTipoError("Falló PostConsultaRUIPlaywrightAsync: " + ex.Message, true);
                    this.idError = resultado.ErrorCodigo;
                    this.mensajeErrorDescripcion = resultado.ErrorMensaje;
                    // The string returned here is the error message, not page HTML, so callers
                    // must test idError before parsing it.
                    return this.mensajeErrorDescripcion;
                }
            }
            else
            {
                return this.mensajeErrorDescripcion;
            }
        }

        /// <summary>
        /// Turns the result HTML into an AfiliadoRUI, saves the HTML as support and upserts the
        /// cache row. The not-found branch returns its object only while idError is 0 and otherwise
        /// null; the found branch returns its object even if saving set an error, and
        /// ConsultarDatosRUI then discards it by idError. Any exception becomes an error code and a
        /// null result.
        /// </summary>
        public async Task<AfiliadoRUI> CrearObjetosAfiliadoRUI(
            string tipoIdentificacion, string numeroIdentificacion, string html,
            DateTime fechaConsulta, IBlobServices blobService, IConfiguration configuration)
        {
            try
            {
                // This match is case-sensitive, so the HTML must hold exactly "Documento no
                // encontrado", while the polling loop tested a lower-cased copy of the text.
                if (html.Contains("Documento no encontrado"))
                {
                    int soporteId = 0;
                    string soporteGuid = "";

                    string jsonPrincipal = "AfiliadoRUI";
                    // One connection serves both the support save and the read of its GUID, and it
                    // is closed when the block ends.
                    using (SqlConnection conex = new(ConexionStringActual))
                    {
                        var retorno = await MetodosComunes.GuardarSoporte(
                            tipoIdentificacion,
                            numeroIdentificacion,
                            fechaConsulta,
                            html,
                            jsonPrincipal,
                            ConexionStringActual,
                            blobService,
                            configuration,
                            conex);
                        soporteId = retorno.Value;
                        // A zero id records an error but does not stop the steps: the GUID lookup
                        // and the cache write still run with id 0, and the error travels in the
                        // object built below.
                        if (soporteId == 0)
                        {
                            var resultado = MensajeError.ValidarTipoError("Error Registro Soporte", false);
                            this.idError = resultado.ErrorCodigo;
                            this.mensajeErrorDescripcion = resultado.ErrorMensaje;
                        }
                        soporteGuid = MetodosComunes.ObtenerSoporteGuid(soporteId, conex);
                    }

                    // ExisteAfiliado is 0 and every data field is null, so GuardarAfiliadoRUI
                    // takes its short branch that writes only the flag, date and support id.
                    AfiliadoRUI afiliadoRUINoExistente = AfiliadoRUI.CrearAfiliadoRUI(
                        tipoIdentificacion,
                        numeroIdentificacion,
                        0, // No existe afiliado
                        null, null, null, null, null, null, null, null, null, null,
                        null, null, null, null, null, null, null, null,
                        idError,
                        mensajeErrorDescripcion,
                        fechaConsulta,
                        soporteGuid
                    );
                    GuardarAfiliadoRUI(afiliadoRUINoExistente, soporteId);
                    if (this.idError == 0)
                    {
                        return afiliadoRUINoExistente;
                    }
                }
                else
                {
                    // From here on the page is taken to show a person; a field whose pattern does
                    // not match simply stays null.
                    int existeAfiliado = 1;
                    // The patterns key on exact inline styles and labels of the result block, so a
                    // change in that markup makes the matching field null instead of raising an
                    // error.
                    string nombreCompleto = ExtraerTextoRegex(html, @"font-size:1\.05rem;font-weight:800;color:#0f172a;text-transform:uppercase[^>]*>(.*?)</div>");
                    string edadGenero = ExtraerTextoRegex(html, @"fa-birthday-cake[^>]*></i>(.*?)</div>");
                    string? edad = null, genero = null;
                    if (!string.IsNullOrEmpty(edadGenero))
                    {
                        // Age and gender share one line split on the middle dot: "30 años · F"
                        // gives edad "30 años" and genero "F", and with no dot genero stays null.
                        var partes = edadGenero.Split('·');
                        edad = partes.Length > 0 ? partes[0].Trim() : null;
                        genero = partes.Length > 1 ? partes[1].Trim() : null;
                    }

                    string? localidad = ExtraerTextoRegex(html, @"fa-map-marker[^>]*></i><span>(.*?)</span>");
                    // These start as empty strings, not null, so with no location found the DANE
                    // lookup gets "" for both, while a location without the separator gives a null
                    // departamento.
                    string? ciudad = "", departamento = "";
                    if (!string.IsNullOrEmpty(localidad))
                    {
                        // Splits on an em dash with a space on each side: "Ciudad — Departamento"
                        // gives ciudad "Ciudad" and departamento "Departamento".
                        var partes = localidad.Split(new[] { " — " }, StringSplitOptions.None);
                        ciudad = partes.Length > 0 ? partes[0].Trim() : null;
                        departamento = partes.Length > 1 ? partes[1].Trim() : null;
                    }

                    string departamentoCodigo = "";
                    string municipioCodigo = "";
                    // The DANE codes come back through the ref parameters and stay "" when the
                    // lookup fills nothing.
                    MetodosComunes.ObtenerMunicipioyDepartamentoCodigoDANE(departamento, ciudad, ConexionStringActual, ref municipioCodigo, ref departamentoCodigo);

                    string? clasificacionRUI = ExtraerTextoRegex(html, @"Clasificación RUI</div><div[^>]*>(.*?)</div>");
                    // Both description badges, here and for Sisbén IV, are found only by their
                    // background colour, so a badge drawn in another colour yields null.
                    string? descripcionClasificacionRUI = ExtraerTextoRegex(html, @"background:#15803d;color:#fff[^>]*>(.*?)</div>");
                    string? fuente = ExtraerTextoRegex(html, @"Fuente: <strong>(.*?)</strong>");
                    string? nacionalidad = ExtraerTextoRegex(html, @"Nacionalidad</td><td[^>]*>(.*?)</td>");

                    string? grupoSisbenIV = ExtraerTextoRegex(html, @"Grupo Sisbén IV</div><div[^>]*>(.*?)</div>");
                    string? descripcionGrupoSisbenIV = ExtraerTextoRegex(html, @"background:#1976d2;color:#fff[^>]*>(.*?)</div>");

                    // The strong tag after "Municipio Encuesta:" holds the municipality and the div
                    // that follows it holds the department.
                    string? departamentoSisben = ExtraerTextoRegex(html, @"Municipio Encuesta: <strong>[^<]*</strong></div><div[^>]*>(.*?)</div>");
                    string? municipioSisben = ExtraerTextoRegex(html, @"Municipio Encuesta: <strong>(.*?)</strong>");

                    string departamentoSisbenCodigo = "";
                    string municipioSisbenCodigo = "";
                    // Same DANE lookup as for the residence, now for the Sisbén survey place.
                    MetodosComunes.ObtenerMunicipioyDepartamentoCodigoDANE(departamentoSisben, municipioSisben, ConexionStringActual, ref municipioSisbenCodigo, ref departamentoSisbenCodigo);

                    string? vigenciaSisben = ExtraerTextoRegex(html, @"Vigencia hasta <strong>(.*?)</strong>");

                    int soporteId = 0;
                    string soporteGuid = "";

                    string jsonPrincipal = "AfiliadoRUI";
                    // Same support save and GUID read as in the not-found branch, with the same
                    // handling of a zero id.
                    using (SqlConnection conex = new(ConexionStringActual))
                    {
                        var retorno = await MetodosComunes.GuardarSoporte(
                            tipoIdentificacion,
                            numeroIdentificacion,
                            fechaConsulta,
                            html,
                            jsonPrincipal,
                            ConexionStringActual,
                            blobService,
                            configuration,
                            conex);
                        soporteId = retorno.Value;
                        if (soporteId == 0)
                        {
                            var resultado = MensajeError.ValidarTipoError("Error Registro Soporte", false);
                            this.idError = resultado.ErrorCodigo;
                            this.mensajeErrorDescripcion = resultado.ErrorMensaje;
                        }
                        soporteGuid = MetodosComunes.ObtenerSoporteGuid(soporteId, conex);
                    }

                    AfiliadoRUI afiliadoRUI = AfiliadoRUI.CrearAfiliadoRUI(
                        tipoIdentificacion,
                        numeroIdentificacion,
                        existeAfiliado,
                        nombreCompleto,
                        edad,
                        genero,
                        ciudad,
                        departamento,
                        municipioCodigo,
                        departamentoCodigo,
                        clasificacionRUI,
                        descripcionClasificacionRUI,
                        fuente,
                        nacionalidad,
                        grupoSisbenIV,
                        descripcionGrupoSisbenIV,
                        municipioSisben,
                        departamentoSisben,
                        municipioSisbenCodigo,
                        departamentoSisbenCodigo,
                        vigenciaSisben,
                        idError,
                        mensajeErrorDescripcion,
                        fechaConsulta,
                        soporteGuid
                    );
                    // The cache write runs before returning; a failure there only sets idError,
                    // which ConsultarDatosRUI then uses to replace this object with the error
                    // object.
                    GuardarAfiliadoRUI(afiliadoRUI, soporteId);
                    return afiliadoRUI;
                }
                // Reached only from the not-found branch when idError is nonzero.
                return null;
            }
            catch (Exception ex)
            {
                // Any exception while parsing, looking up codes or saving ends here, and the
                // result is null.
                var resultado = MensajeError.ValidarTipoError("Error creacion AfiliadoRUI: " + ex.Message, true);
                this.idError = resultado.ErrorCodigo;
                this.mensajeErrorDescripcion = resultado.ErrorMensaje;
                return null;
            }
        }

        /// <summary>
        /// Verifica si existe un registro en cache del afiliado RUI
        /// y si aun esta dentro del tiempo minimo configurado.
        /// </summary>
        public bool ValidarCacheRUI(string tipoIdentificacion, string numeroIdentificacion,
            DateTime fechaConsulta, string conexionString)
        {
            using (SqlConnection conex = new(conexionString))
            {
                try
                {
                    // The cutoff is computed in SQL as fechaConsulta minus the TiempoCacheRUI
                    // hours from par_Parametro: with 24 and a query at 10:00, rows dated 10:00 the
                    // day before or later count as cached.
                    string selectTiempoCache =
                        @"DECLARE @horaMinimaCache DATETIME = (DATEADD(HOUR,-(SELECT CONVERT(INT,par_Valor) FROM par_Parametro (NOLOCK) WHERE par_Parametro = 'TiempoCacheRUI' AND par_GrupoParametro = 'Consulta'),@horaVariable))
                        ;SELECT @horaMinimaCache AS horaMinimaCache";

                    // If the parameter row is missing, the subquery yields NULL, so the cutoff
                    // comes back NULL, the conversion throws and the catch reports no cache.
                    DateTime horaMinimaCache = Convert.ToDateTime(CSql.Select(conex, selectTiempoCache, new SqlParameter("horaVariable", fechaConsulta)).Rows[0]["horaMinimaCache"]);

                    string selectCache =
                        @"SELECT *
                        FROM consulta.rui_RuiAfiliado (NOLOCK)
                        WHERE rui_IdentificacionTipo = @TipoIdentificacion
                            AND rui_IdentificacionNumero = @NumeroIdentificacion
                            AND rui_FechaConsulta >= @horaMinimaCache";

                    var dt = CSql.Select(conex, selectCache,
                        new SqlParameter("TipoIdentificacion", tipoIdentificacion),
                        new SqlParameter("NumeroIdentificacion", numeroIdentificacion),
                        new SqlParameter("horaMinimaCache", horaMinimaCache));

                    // Any matching row is enough; its contents are read again afterwards by
                    // ConsultarAfiliadoRUICache.
                    return dt.Rows.Count > 0;
                }
                catch (Exception)
                {
                    // Every failure, including a bad connection string, means no cache and
                    // therefore a live query.
                    return false;
                }
            }
        }

        /// <summary>
        /// Lee el registro de cache y lo convierte en un AfiliadoRUI.
        /// </summary>
        public AfiliadoRUI? ConsultarAfiliadoRUICache(string tipoIdentificacion, string numeroIdentificacion)
        {
            try
            {
                using (SqlConnection conex = new(ConexionStringActual))
                {
                    // No date filter here; freshness was checked by ValidarCacheRUI just before
                    // this read.
                    string selectCache =
                        @"SELECT *
                        FROM consulta.rui_RuiAfiliado (NOLOCK)
                        WHERE rui_IdentificacionTipo = @TipoIdentificacion
                            AND rui_IdentificacionNumero = @NumeroIdentificacion";

                    var dt = CSql.Select(conex, selectCache,
                        new SqlParameter("TipoIdentificacion", tipoIdentificacion),
                        new SqlParameter("NumeroIdentificacion", numeroIdentificacion));

                    // Only the first row is read; with no row, Rows[0] throws and the catch
                    // returns null with an error.
                    int existeAfiliado = Convert.ToInt32(dt.Rows[0]["rui_ExisteAfiliado"]);

                    // Convert.ToString turns a NULL column into "", so cached fields come back as
                    // empty strings where a live parse gives null.
                    string _tipoIdentificacion = Convert.ToString(dt.Rows[0]["rui_IdentificacionTipo"]);
                    string _numeroIdentificacion = Convert.ToString(dt.Rows[0]["rui_IdentificacionNumero"]);
                    string nombreCompleto = Convert.ToString(dt.Rows[0]["rui_NombreCompleto"]);
                    string edad = Convert.ToString(dt.Rows[0]["rui_Edad"]);
                    string genero = Convert.ToString(dt.Rows[0]["rui_Genero"]);
                    string ciudadResidencia = Convert.ToString(dt.Rows[0]["rui_CiudadNombre"]);
                    string departamentoResidencia = Convert.ToString(dt.Rows[0]["rui_DepartamentoNombre"]);
                    string municipioCodigo = Convert.ToString(dt.Rows[0]["rui_CiudadCodigo"]);
                    string departamentoCodigo = Convert.ToString(dt.Rows[0]["rui_DepartamentoCodigo"]);
                    string clasificacionRUI = Convert.ToString(dt.Rows[0]["rui_ClasificacionRUI"]);
                    string descripcionClasificacionRUI = Convert.ToString(dt.Rows[0]["rui_DescripcionClasificacionRUI"]);
                    string fuente = Convert.ToString(dt.Rows[0]["rui_Fuente"]);
                    string nacionalidad = Convert.ToString(dt.Rows[0]["rui_Nacionalidad"]);
                    string grupoSisbenIV = Convert.ToString(dt.Rows[0]["rui_GrupoSisbenIV"]);
                    string descripcionGrupoSisbenIV = Convert.ToString(dt.Rows[0]["rui_DescripcionGrupoSisbenIV"]);
                    string municipioSisben = Convert.ToString(dt.Rows[0]["rui_MunicipioSisbenNombre"]);
                    string departamentoSisben = Convert.ToString(dt.Rows[0]["rui_DepartamentoSisbenNombre"]);
                    string municipioSisbenCodigo = Convert.ToString(dt.Rows[0]["rui_MunicipioSisbenCodigo"]);
                    string departamentoSisbenCodigo = Convert.ToString(dt.Rows[0]["rui_DepartamentoSisbenCodigo"]);
                    string vigenciaSisben = Convert.ToString(dt.Rows[0]["rui_VigenciaSisben"]);
                    string fechaConsulta = Convert.ToString(dt.Rows[0]["rui_FechaConsulta"]);
                    // sco_Id is converted to int first, so a row without a support id throws and
                    // ends in the catch.
                    string soporteGuid = MetodosComunes.ObtenerSoporteGuid(Convert.ToInt32(dt.Rows[0]["sco_Id"]), conex);
                    // The stored date goes through string form and
                    // MetodosComunes.ConvertFormatoSoloFechaHora before being parsed back into a
                    // DateTime for the object.
                    fechaConsulta = MetodosComunes.ConvertFormatoSoloFechaHora(fechaConsulta);

                    // idError and the message are still 0 and empty here, since nothing in this
                    // method sets them before this return.
                    return AfiliadoRUI.CrearAfiliadoRUI(
                        tipoIdentificacion,
                        numeroIdentificacion,
                        existeAfiliado,
                        nombreCompleto,
                        edad,
                        genero,
                        ciudadResidencia,
                        departamentoResidencia,
                        municipioCodigo,
                        departamentoCodigo,
                        clasificacionRUI,
                        descripcionClasificacionRUI,
                        fuente,
                        nacionalidad,
                        grupoSisbenIV,
                        descripcionGrupoSisbenIV,
                        municipioSisben,
                        departamentoSisben,
                        municipioSisbenCodigo,
                        departamentoSisbenCodigo,
                        vigenciaSisben,
                        idError,
                        mensajeErrorDescripcion,
                        Convert.ToDateTime(fechaConsulta),
                        soporteGuid
                    );
                }
            }
            catch (Exception ex)
            {
                var resultado = MensajeError.ValidarTipoError("Error consulta cache RUI: " + ex.Message, true);
                this.idError = resultado.ErrorCodigo;
                this.mensajeErrorDescripcion = resultado.ErrorMensaje;
                return null;
            }
        }

        /// <summary>
        /// Guarda o actualiza el registro del afiliado RUI en la tabla de cache.
        /// </summary>
        public void GuardarAfiliadoRUI(AfiliadoRUI afiliadoRUI, int soporteId)
        {
            try
            {
                using (SqlConnection conex = new(ConexionStringActual))
                {
                    // Upsert keyed by document type and number: this read chooses between UPDATE
                    // and INSERT, and ExisteAfiliado then chooses between the full and the short
                    // column list.
                    string selectExistente =
                        @"SELECT *
                        FROM consulta.rui_RuiAfiliado (NOLOCK)
                        WHERE rui_IdentificacionTipo = @TipoIdentificacion
                            AND rui_IdentificacionNumero = @NumeroIdentificacion";

                    var dt = CSql.Select(conex, selectExistente,
                        new SqlParameter("TipoIdentificacion", afiliadoRUI.TipoIdentificacion),
                        new SqlParameter("NumeroIdentificacion", afiliadoRUI.NumeroIdentificacion));

                    if (dt.Rows.Count > 0)
                    {
                        // Only a value of exactly 1 counts as a found person; any other value
                        // takes the short branch.
                        if (afiliadoRUI.ExisteAfiliado == 1)
                        {
                            string updateRegistroCompleto =
                            @"UPDATE consulta.rui_RuiAfiliado
                                        SET rui_ExisteAfiliado = @existeAfiliado,
                                            rui_NombreCompleto = @nombreCompleto,
                                            rui_Edad = @edad,
                                            rui_Genero = @genero,
                                            rui_CiudadNombre = @ciudad,
                                            rui_DepartamentoNombre = @departamento,
                                            rui_CiudadCodigo = @ciudadCodigo,
                                            rui_DepartamentoCodigo = @departamentoCodigo,                                    
                                            rui_ClasificacionRUI = @clasificacionRUI,
                                            rui_DescripcionClasificacionRUI = @descripcionClasificacionRUI,
                                            rui_Fuente = @fuente,
                                            rui_Nacionalidad = @nacionalidad,
                                            rui_GrupoSisbenIV = @grupoSisbenIV,
                                            rui_DescripcionGrupoSisbenIV = @descripcionGrupoSisbenIV,
                                            rui_MunicipioSisbenNombre = @municipioSisben,
                                            rui_DepartamentoSisbenNombre = @departamentoSisben,
                                            rui_MunicipioSisbenCodigo = @municipioSisbenCodigo,
                                            rui_DepartamentoSisbenCodigo = @departamentoSisbenCodigo,                                            
                                            rui_VigenciaSisben = @vigenciaSisben,
                                            rui_FechaConsulta = @fechaConsulta,
                                            sco_Id = @soporteId
                                        WHERE rui_IdentificacionTipo = @tipoDocumento
                                            AND rui_IdentificacionNumero = @numeroDocumento";

                            // Null fields are sent as DBNull.Value so the column is written as SQL
                            // NULL, since a SqlParameter whose value is null is not sent at all.
                            CSql.Execute(conex, updateRegistroCompleto,
                                new SqlParameter("existeAfiliado", afiliadoRUI.ExisteAfiliado),
                                new SqlParameter("nombreCompleto", (object?)afiliadoRUI.NombreCompleto ?? DBNull.Value),
                                new SqlParameter("edad", (object?)afiliadoRUI.Edad ?? DBNull.Value),
                                new SqlParameter("genero", (object?)afiliadoRUI.Genero ?? DBNull.Value),
                                new SqlParameter("ciudad", (object?)afiliadoRUI.CiudadRUINombre ?? DBNull.Value),
                                new SqlParameter("departamento", (object?)afiliadoRUI.DepartamentoRUINombre ?? DBNull.Value),
                                new SqlParameter("ciudadCodigo", (object?)afiliadoRUI.CiudadRUICodigo ?? DBNull.Value),
                                new SqlParameter("departamentoCodigo", (object?)afiliadoRUI.DepartamentoRUICodigo ?? DBNull.Value),
                                new SqlParameter("clasificacionRUI", (object?)afiliadoRUI.ClasificacionRUI ?? DBNull.Value),
                                new SqlParameter("descripcionClasificacionRUI", (object?)afiliadoRUI.DescripcionClasificacionRUI ?? DBNull.Value),
                                new SqlParameter("fuente", (object?)afiliadoRUI.Fuente ?? DBNull.Value),
                                new SqlParameter("nacionalidad", (object?)afiliadoRUI.Nacionalidad ?? DBNull.Value),
                                new SqlParameter("grupoSisbenIV", (object?)afiliadoRUI.GrupoSisbenIV ?? DBNull.Value),
                                new SqlParameter("descripcionGrupoSisbenIV", (object?)afiliadoRUI.DescripcionGrupoSisbenIV ?? DBNull.Value),
                                new SqlParameter("municipioSisben", (object?)afiliadoRUI.MunicipioSisbenNombre ?? DBNull.Value),
                                new SqlParameter("departamentoSisben", (object?)afiliadoRUI.DepartamentoSisbenNombre ?? DBNull.Value),
                                new SqlParameter("municipioSisbenCodigo", (object?)afiliadoRUI.MunicipioSisbenCodigo ?? DBNull.Value),
                                new SqlParameter("departamentoSisbenCodigo", (object?)afiliadoRUI.DepartamentoSisbenCodigo ?? DBNull.Value),
                                new SqlParameter("vigenciaSisben", (object?)afiliadoRUI.VigenciaSisben ?? DBNull.Value),
                                new SqlParameter("fechaConsulta", afiliadoRUI.FechaConsulta),
                                new SqlParameter("soporteId", soporteId),
                                new SqlParameter("tipoDocumento", afiliadoRUI.TipoIdentificacion),
                                new SqlParameter("numeroDocumento", afiliadoRUI.NumeroIdentificacion)
                            );
                        }
                        else
                        {
                            // A not-found result updates only the flag, date and support id,
                            // leaving any person data from an earlier found result in the row.
                            string updateRegistroNoExistente =
                                @"UPDATE consulta.rui_RuiAfiliado
                                SET rui_ExisteAfiliado = @existeAfiliado,
                                    rui_FechaConsulta = @fechaConsulta,
                                    sco_Id = @soporteId
                                WHERE rui_IdentificacionTipo = @tipoDocumento
                                    AND rui_IdentificacionNumero = @numeroDocumento";

                            CSql.Execute(conex, updateRegistroNoExistente,
                                new SqlParameter("existeAfiliado", afiliadoRUI.ExisteAfiliado),
                                new SqlParameter("fechaConsulta", afiliadoRUI.FechaConsulta),
                                new SqlParameter("soporteId", soporteId),
                                new SqlParameter("tipoDocumento", afiliadoRUI.TipoIdentificacion),
                                new SqlParameter("numeroDocumento", afiliadoRUI.NumeroIdentificacion)
                            );
                        }
                    }
                    else
                    {
                        if (afiliadoRUI.ExisteAfiliado == 1)
                        {
                            string insertRegistroCompleto =
                            @"INSERT INTO consulta.rui_RuiAfiliado
                                (rui_IdentificacionTipo, rui_IdentificacionNumero, rui_ExisteAfiliado,
                                rui_NombreCompleto, rui_Edad, rui_Genero, rui_DepartamentoNombre, rui_CiudadNombre,
                                rui_DepartamentoCodigo, rui_CiudadCodigo, rui_ClasificacionRUI, rui_DescripcionClasificacionRUI, rui_Fuente,
                                rui_Nacionalidad, rui_GrupoSisbenIV, rui_DescripcionGrupoSisbenIV,
                                rui_DepartamentoSisbenNombre, rui_MunicipioSisbenNombre, 
                                rui_DepartamentoSisbenCodigo, rui_MunicipioSisbenCodigo, 
                                rui_VigenciaSisben, rui_FechaConsulta, sco_Id)
                                VALUES
                                (@tipoDocumento, @numeroDocumento, @existeAfiliado,
                                @nombreCompleto, @edad, @genero, @departamento, @ciudad, @departamentoCodigo, @ciudadCodigo,
                                @clasificacionRUI, @descripcionClasificacionRUI, @fuente,
                                @nacionalidad, @grupoSisbenIV, @descripcionGrupoSisbenIV,
                                @departamentoSisben, @municipioSisben, @departamentoSisbenCodigo, @municipioSisbenCodigo, @vigenciaSisben,
                                @fechaConsulta, @soporteId)";

                            CSql.Execute(conex, insertRegistroCompleto,
                                new SqlParameter("tipoDocumento", afiliadoRUI.TipoIdentificacion),
                                new SqlParameter("numeroDocumento", afiliadoRUI.NumeroIdentificacion),
                                new SqlParameter("existeAfiliado", afiliadoRUI.ExisteAfiliado),
                                new SqlParameter("nombreCompleto", (object?)afiliadoRUI.NombreCompleto ?? DBNull.Value),
                                new SqlParameter("edad", (object?)afiliadoRUI.Edad ?? DBNull.Value),
                                new SqlParameter("genero", (object?)afiliadoRUI.Genero ?? DBNull.Value),
                                new SqlParameter("ciudad", (object?)afiliadoRUI.CiudadRUINombre ?? DBNull.Value),
                                new SqlParameter("departamento", (object?)afiliadoRUI.DepartamentoRUINombre ?? DBNull.Value),
                                new SqlParameter("ciudadCodigo", (object?)afiliadoRUI.CiudadRUICodigo ?? DBNull.Value),
                                new SqlParameter("departamentoCodigo", (object?)afiliadoRUI.DepartamentoRUICodigo ?? DBNull.Value),
                                new SqlParameter("clasificacionRUI", (object?)afiliadoRUI.ClasificacionRUI ?? DBNull.Value),
                                new SqlParameter("descripcionClasificacionRUI", (object?)afiliadoRUI.DescripcionClasificacionRUI ?? DBNull.Value),
                                new SqlParameter("fuente", (object?)afiliadoRUI.Fuente ?? DBNull.Value),
                                new SqlParameter("nacionalidad", (object?)afiliadoRUI.Nacionalidad ?? DBNull.Value),
                                new SqlParameter("grupoSisbenIV", (object?)afiliadoRUI.GrupoSisbenIV ?? DBNull.Value),
                                new SqlParameter("descripcionGrupoSisbenIV", (object?)afiliadoRUI.DescripcionGrupoSisbenIV ?? DBNull.Value),
                                new SqlParameter("municipioSisben", (object?)afiliadoRUI.MunicipioSisbenNombre ?? DBNull.Value),
                                new SqlParameter("departamentoSisben", (object?)afiliadoRUI.DepartamentoSisbenNombre ?? DBNull.Value),
                                new SqlParameter("municipioSisbenCodigo", (object?)afiliadoRUI.MunicipioSisbenCodigo ?? DBNull.Value),
                                new SqlParameter("departamentoSisbenCodigo", (object?)afiliadoRUI.DepartamentoSisbenCodigo ?? DBNull.Value),
                                new SqlParameter("vigenciaSisben", (object?)afiliadoRUI.VigenciaSisben ?? DBNull.Value),
                                new SqlParameter("fechaConsulta", afiliadoRUI.FechaConsulta),
                                new SqlParameter("soporteId", soporteId)
                            );
                        }
                        else
                        {
                            // New not-found rows get only the key, flag, date and support id; the
                            // other columns are left out of the INSERT.
                            string insertRegistroNoExistente =
                            @"INSERT INTO consulta.rui_RuiAfiliado
                                (rui_IdentificacionTipo, rui_IdentificacionNumero, rui_ExisteAfiliado,
                                 rui_FechaConsulta, sco_Id)
                                VALUES
                                (@tipoDocumento, @numeroDocumento, @existeAfiliado,
                                 @fechaConsulta, @soporteId)";

                            CSql.Execute(conex, insertRegistroNoExistente,
                                new SqlParameter("tipoDocumento", afiliadoRUI.TipoIdentificacion),
                                new SqlParameter("numeroDocumento", afiliadoRUI.NumeroIdentificacion),
                                new SqlParameter("existeAfiliado", afiliadoRUI.ExisteAfiliado),
                                new SqlParameter("fechaConsulta", afiliadoRUI.FechaConsulta),
                                new SqlParameter("soporteId", soporteId)
                            );
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are recorded, not thrown, so the caller goes on and sees the failure only
                // through idError.
                var resultado = MensajeError.ValidarTipoError("Error GuardarAfiliadoRUI: " + ex.Message, true);
                this.idError = resultado.ErrorCodigo;
                this.mensajeErrorDescripcion = resultado.ErrorMensaje;
            }
        }

        /// <summary>
        /// Maps an uppercase document type to the option value chosen in the page's #ruiTipoDoc
        /// select. Lower-case or unknown input falls to the default, whose message text is what
        /// ConsultarDatosRUI sees as non-numeric.
        /// </summary>
        public static string CodigoTipoDocRUI(string tipoDocConsultar)
        {
            switch (tipoDocConsultar)
            {
                case "RC":
                    return "1";
                case "TI":
                    return "2";
                case "CC":
                    return "3";
                case "CE":
                    return "4";
                case "PE":
                    return "8";
                case "PT":
                    return "9";
                default:
                    return "El tipo de documento a consultar no es permitido en la página de RUI";
            }
        }

        /// <summary>
        /// Returns the first capture group of the first match with inner tags removed and
        /// whitespace trimmed, or null for no match, an empty result or any regex exception. Groups
        /// are lazy, so a capture ends at the first matching closing tag: a captured
        /// "&lt;b&gt;Ana&lt;/b&gt; " before "&lt;/div&gt;" becomes "Ana".
        /// </summary>
        private static string? ExtraerTextoRegex(string html, string pattern)
        {
            try
            {
                // RegexOptions.Singleline es crucial para que '.' capture saltos de línea
                var match = Regex.Match(html, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (match.Success)
                {
                    // Limpiar cualquier etiqueta HTML remanente dentro de la captura y hacer Trim
                    var resultado = Regex.Replace(match.Groups[1].Value, @"<[^>]+>", "").Trim();
                    // A capture made only of tags or spaces ends up empty and is reported as null,
                    // the same as a failed match.
                    return string.IsNullOrEmpty(resultado) ? null : resultado;
                }
            }
            catch { }
            return null;
        }
    }
}
