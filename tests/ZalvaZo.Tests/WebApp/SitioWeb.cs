using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using Comunes.Seguridad.API.Models;
using Microsoft.Playwright;

namespace ZalvaZo.Tests.WebApp;

/// <summary>
/// El sitio web (003) y el back end (006) corriendo como programas, desde su salida de compilación,
/// cada uno en un puerto libre de 127.0.0.1, y el Chromium de Debian manejado por Playwright. Usa el
/// sustituto de SQL Server que arranca run-tests.sh; si no está escuchando, lo arranca con
/// stubs/SqlServer/start.sh y al final lo detiene. Al terminar detiene los dos programas.
/// </summary>
public class SitioWeb : IAsyncLifetime
{
    private static readonly string Raiz = BuscarRaiz();
    private readonly List<Process> _procesos = [];
    private readonly StringBuilder _salidaWeb = new();
    private IPlaywright? _playwright;
    private bool _sqlIniciado;

    public string Url { get; private set; } = "";
    public string UrlApi { get; private set; } = "";
    public string Uploads { get; } = Directory.CreateTempSubdirectory("zalvazo-uploads").FullName;
    /// <summary>Carpeta para los archivos que las pruebas suben.</summary>
    public string Archivos { get; } = Directory.CreateTempSubdirectory("zalvazo-archivos").FullName;
    public IBrowser Navegador { get; private set; } = null!;

    /// <summary>Lo que el sitio web lleva escrito en su consola (su log).</summary>
    public string SalidaWeb { get { lock (_salidaWeb) return _salidaWeb.ToString(); } }

    public async Task InitializeAsync()
    {
        if (!await Escucha(1433))
        {
            Correr("bash", Path.Combine(Raiz, "stubs/SqlServer/start.sh"));
            _sqlIniciado = true;
        }
        int puertoApi = PuertoLibre(), puertoWeb = PuertoLibre();
        UrlApi = $"http://127.0.0.1:{puertoApi}/api/";
        Url = $"http://127.0.0.1:{puertoWeb}";
        Iniciar("Servicios.zalvaZo", "Servicios.zalvaZo", null, $"--Urls=http://127.0.0.1:{puertoApi}");
        // Partes de 40 bytes: cada archivo de las pruebas llega al cargue en varias partes. Sisbén (DNP) queda sin
        // servicio configurado: su envío al back end falla en el sitio web.
        Iniciar("ZalvaZoWebApp", "ZalvaZoWebApp", _salidaWeb, $"--Urls={Url}", $"--ZalvaZoServices:UrlBase={UrlApi}",
            $"--PublicIPAddressUrl={Url}/Ping", $"--UploadFiles:Uploads={Uploads}", "--UploadFiles:ChunkSize=40", "--ZalvaZoServices:Dnp=");
        foreach (var puerto in new[] { puertoApi, puertoWeb })
        {
            for (int i = 0; !await Escucha(puerto); i++)
            {
                if (i > 120 || _procesos.Any(x => x.HasExited)) throw new Exception("No arrancó el programa en el puerto " + puerto + "\n" + SalidaWeb);
                await Task.Delay(500);
            }
        }
        // Room for a busy machine (the whole test run shares it).
        Assertions.SetDefaultExpectTimeout(15000);
        _playwright = await Playwright.CreateAsync();
        Navegador = await _playwright.Chromium.LaunchAsync(new()
        {
            ExecutablePath = "/usr/bin/chromium",
            Headless = true,
            Args = ["--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update", "--disable-sync", "--no-first-run"]
        });
    }

    public async Task DisposeAsync()
    {
        if (Navegador != null) await Navegador.CloseAsync();
        _playwright?.Dispose();
        foreach (var proceso in _procesos)
        {
            if (!proceso.HasExited) proceso.Kill(entireProcessTree: true);
            proceso.WaitForExit(10000);
        }
        if (_sqlIniciado) Correr("bash", Path.Combine(Raiz, "stubs/SqlServer/stop.sh"));
        Directory.Delete(Uploads, true);
        Directory.Delete(Archivos, true);
    }

    /// <summary>Una página nueva (sin sesión) en la dirección dada, ya conectada a su circuito.</summary>
    public async Task<IPage> Abrir(string ruta = "/")
    {
        var pagina = await (await Navegador.NewContextAsync(new() { ViewportSize = new() { Width = 1400, Height = 900 } })).NewPageAsync();
        var conectada = pagina.WaitForConsoleMessageAsync(new() { Predicate = x => x.Text.Contains("WebSocket connected") });
        await pagina.GotoAsync(Url + ruta);
        await conectada;
        await pagina.WaitForTimeoutAsync(500);
        return pagina;
    }

    /// <summary>Llena el ingreso y lo envía; repite lo escrito si el primer render interactivo lo borró.</summary>
    public static async Task Ingresar(IPage pagina, string usuario, string clave)
    {
        foreach (var (selector, texto) in new[] { ("input.form-control >> nth=0", usuario), ("input[type=password]", clave) })
        {
            for (int i = 0; i < 5 && await pagina.InputValueAsync(selector) != texto; i++)
            {
                await pagina.FillAsync(selector, texto);
                await pagina.WaitForTimeoutAsync(300);
            }
        }
        await pagina.ClickAsync("button[type=submit]");
    }

    /// <summary>Un cliente del back end con el token del usuario, como lo obtiene el sitio web.</summary>
    public async Task<HttpClient> ClienteApi(string usuario, string clave = "Demo2026*")
    {
        var cliente = new HttpClient { BaseAddress = new Uri(UrlApi) };
        var respuesta = await cliente.PostAsJsonAsync("Authenticate/Login", new LoginModel { UserName = usuario, Password = clave, Guid = Guid.NewGuid().ToString(), CultureName = "es-CO" });
        respuesta.EnsureSuccessStatusCode();
        var token = (await respuesta.Content.ReadFromJsonAsync<LoginToken>())!.Token;
        cliente.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return cliente;
    }

    private void Iniciar(string carpeta, string ensamblado, StringBuilder? salida, params string[] argumentos)
    {
        // La misma configuración (Debug/Release) con que se compilaron estas pruebas.
        var configuracion = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/')).Parent!.Name;
        var inicio = new ProcessStartInfo("dotnet") { WorkingDirectory = Path.Combine(Raiz, carpeta), RedirectStandardOutput = true, RedirectStandardError = true };
        inicio.ArgumentList.Add($"bin/{configuracion}/net10.0/{ensamblado}.dll");
        foreach (var argumento in argumentos) inicio.ArgumentList.Add(argumento);
        var proceso = new Process { StartInfo = inicio };
        DataReceivedEventHandler leer = (_, e) => { if (salida != null && e.Data != null) lock (salida) salida.AppendLine(e.Data); };
        proceso.OutputDataReceived += leer;
        proceso.ErrorDataReceived += leer;
        proceso.Start();
        proceso.BeginOutputReadLine();
        proceso.BeginErrorReadLine();
        _procesos.Add(proceso);
    }

    private static void Correr(string programa, string argumento)
    {
        using var proceso = Process.Start(programa, argumento);
        proceso.WaitForExit();
        if (proceso.ExitCode != 0) throw new Exception($"{argumento} terminó con {proceso.ExitCode}");
    }

    private static async Task<bool> Escucha(int puerto)
    {
        using var cliente = new TcpClient();
        try { await cliente.ConnectAsync("127.0.0.1", puerto); return true; } catch (SocketException) { return false; }
    }

    private static int PuertoLibre()
    {
        var escucha = new TcpListener(System.Net.IPAddress.Loopback, 0);
        escucha.Start();
        var puerto = ((System.Net.IPEndPoint)escucha.LocalEndpoint).Port;
        escucha.Stop();
        return puerto;
    }

    private static string BuscarRaiz()
    {
        var carpeta = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(carpeta.FullName, "ZalvaZo.sln"))) carpeta = carpeta.Parent!;
        return carpeta.FullName;
    }
}
