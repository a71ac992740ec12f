using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Servicios.zalvaZo.Models;

namespace ZalvaZo.Tests.ServiciosPrimarios;

/// <summary>Las pruebas que cuentan los procesos hijos del proceso de pruebas corren solas, sin otras en paralelo.</summary>
[CollectionDefinition("NavegadorRUI", DisableParallelization = true)]
public class NavegadorRUI;

/// <summary>
/// La consulta RUI en Chromium (el de Debian, que Playwright busca como su chrome-headless-shell)
/// contra una página servida en 127.0.0.1.
/// </summary>
[Collection("NavegadorRUI")]
public class ConsultaRUINavegadorTests
{
    /// <summary>Los procesos hijos de este: entre ellos, el conductor de Playwright (node).</summary>
    private static int Hijos() => Directory.GetDirectories("/proc").Count(d =>
    {
        try { string stat = File.ReadAllText(d + "/stat"); return stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1] == Environment.ProcessId.ToString(); }
        catch { return false; }
    });

    [Fact]
    public async Task Una_consulta_RUI_que_sigue_cargando_es_un_error_sin_cache_y_no_deja_el_conductor_de_Playwright()
    {
        string revision = Regex.Match(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, ".playwright/package/browsers.json")),
            "\"chromium-headless-shell\",\\s*\"revision\": \"(\\d+)\"").Groups[1].Value;
        string navegadores = Directory.CreateTempSubdirectory("zalvazo-navegadores").FullName;
        string carpeta = Path.Combine(navegadores, "chromium_headless_shell-" + revision,
            RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "chrome-headless-shell-linux-arm64" : "chrome-headless-shell-linux64");
        Directory.CreateDirectory(carpeta);
        File.CreateSymbolicLink(Path.Combine(carpeta, "chrome-headless-shell"), "/usr/bin/chromium");
        Environment.SetEnvironmentVariable("PLAYWRIGHT_BROWSERS_PATH", navegadores);
        // El portal se queda en su texto de espera.
        ConsultaPaginaRUIPlaywright.UrlRUI = AlmacenClavesTests.Pagina("<a href=\"#\" onclick=\"AbrirModalRUI()\">RUI</a>"
            + "<select id=\"ruiTipoDoc\"><option value=\"3\">CC</option></select><input id=\"ruiNumDoc\" />"
            + "<button id=\"btnConsultarRUI\" onclick=\"ruiResultado.textContent = 'Consultando...'\">Consultar</button><div id=\"ruiResultado\"></div>");
        string numero = CompensacionTests.Numero();
        int antes = Hijos();
        var rui = new ConsultaPaginaRUIPlaywright();

        var afiliado = await rui.ConsultarAfiliadoRUI("CC", numero, BaseDatos.Cadena, new ConsultasTests.Soportes(), ConsultasTests.Configuracion);

        Assert.Equal((100, (int?)null), (afiliado.ErrorCodigo, afiliado.ExisteAfiliado));
        Assert.False(rui.ValidarCacheRUI("CC", numero, DateTime.UtcNow.AddHours(-5), BaseDatos.Cadena));
        for (int i = 0; i < 50 && Hijos() > antes; i++) await Task.Delay(100);
        Assert.Equal(antes, Hijos());
        Directory.Delete(navegadores, true);
    }
}
