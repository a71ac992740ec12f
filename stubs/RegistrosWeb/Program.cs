// Stand-in for the two registry web sites that ServiciosPrimarios (008) consults and that cannot be
// reached here (a plain stand-in so the project's code can run; not the real sites):
//  - the ADRES portal: login.aspx, the login form that AlmacenClaves reads and posts (hidden
//    __VIEWSTATE, __VIEWSTATEGENERATOR and __EVENTVALIDATION fields, user and password fields, the
//    login button, a multipart post), with a session cookie; and ConsultaBDEX.aspx, the BDEX consult
//    behind that session, which AfiliacionBDEX reads;
//  - the RUI page at /, as ConsultaPaginaRUIPlaywright drives it (link that opens the modal, document
//    type and number, button, a short "Consultando..." state, then the result or "Documento no
//    encontrado").
// People and ADRES accounts come from datos.json beside the program. Start it with
// --urls http://127.0.0.1:PORT.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Net.Http.Headers;

var app = WebApplication.CreateBuilder(args).Build();
var datos = JsonSerializer.Deserialize<Datos>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "datos.json")),
    new JsonSerializerOptions(JsonSerializerDefaults.Web));
// Hidden form states handed out by the login page, and open sessions (cookie value -> user).
var estadosFormulario = new ConcurrentDictionary<string, bool>();
var sesiones = new ConcurrentDictionary<string, string>();
const string CookieSesion = ".DOTNETNUKE";
// Document types of the RUI form: option value, the type it stands for, its label.
(string Codigo, string Tipo, string Nombre)[] tiposRui =
[
    ("1", "RC", "Registro civil"), ("2", "TI", "Tarjeta de identidad"), ("3", "CC", "Cédula de ciudadanía"),
    ("4", "CE", "Cédula de extranjería"), ("8", "PE", "Permiso especial de permanencia"), ("9", "PT", "Permiso por protección temporal")
];

app.MapGet("/login.aspx", (HttpContext http) => Pagina(Sesion(http) is string usuario ? Inicio(usuario) : Login("")));

app.MapPost("/login.aspx", async (HttpContext http) =>
{
    var campos = await LeerFormulario(http.Request);
    if (!campos.TryGetValue("__VIEWSTATE", out string estado) || !estadosFormulario.TryRemove(estado, out _))
    {
        return Results.BadRequest("__VIEWSTATE no válido");
    }
    campos.TryGetValue("dnn$ctr$Login$Login_DNN$txtUsername", out string usuario);
    campos.TryGetValue("dnn$ctr$Login$Login_DNN$txtPassword", out string clave);
    var cuenta = datos.CuentasAdres.FirstOrDefault(c => c.Usuario == usuario && c.Clave == clave);
    string error = cuenta == null ? "El inicio de sesión ha fallado. El usuario o la contraseña no son correctos."
        : cuenta.Estado == "bloqueada" ? "Esta cuenta ha sido bloqueada por demasiados intentos fallidos."
        : cuenta.Estado == "caducada" ? "Tu Contraseña caducó. Debe cambiarla para continuar."
        : null;
    if (error != null)
    {
        return Pagina(Login(error));
    }
    string sesion = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    sesiones[sesion] = usuario;
    http.Response.Cookies.Append(CookieSesion, sesion, new CookieOptions { Path = "/", HttpOnly = true });
    return Pagina(Inicio(usuario));
});

app.MapGet("/ConsultaBDEX.aspx", (HttpContext http, string tipoDocumento, string numeroDocumento) =>
{
    if (Sesion(http) == null)
    {
        return Results.Unauthorized();
    }
    var persona = datos.Personas.FirstOrDefault(p => p.Tipo == tipoDocumento && p.Numero == numeroDocumento && p.Bdex != null);
    string cuerpo = persona == null
        ? $"<p>No hay registros en BDEX para {WebUtility.HtmlEncode(tipoDocumento)} {WebUtility.HtmlEncode(numeroDocumento)}.</p>"
        : "<table id=\"afiliadoBdex\">" + string.Concat(new (string Campo, string Titulo, string Valor)[]
        {
            ("TipoIdentificacion", "Tipo de documento", persona.Tipo), ("NumeroIdentificacion", "Número de documento", persona.Numero),
            ("PrimerApellido", "Primer apellido", persona.PrimerApellido), ("SegundoApellido", "Segundo apellido", persona.SegundoApellido),
            ("PrimerNombre", "Primer nombre", persona.PrimerNombre), ("SegundoNombre", "Segundo nombre", persona.SegundoNombre),
            ("Estado", "Estado", persona.Bdex.Estado), ("Entidad", "Entidad", persona.Bdex.Entidad),
            ("FechaAfiliacion", "Fecha de afiliación", persona.Bdex.FechaAfiliacion), ("Tipo", "Tipo de afiliado", persona.Bdex.Tipo)
        }.Select(f => $"\n<tr><th>{f.Titulo}</th><td id=\"{f.Campo}\">{WebUtility.HtmlEncode(f.Valor)}</td></tr>")) + "\n</table>";
    return Pagina($"<h1>Consulta BDEX</h1>\n{cuerpo}");
});

app.MapGet("/", () => Pagina($$"""
    <h1>Servicios</h1>
    <a href="#servicios" onclick="AbrirModalRUI(); return false;">Consulta RUI</a>
    <div id="modalRUI" style="display:none">
    <select id="ruiTipoDoc">{{string.Concat(tiposRui.Select(t => $"<option value=\"{t.Codigo}\">{t.Nombre}</option>"))}}</select>
    <input id="ruiNumDoc" type="text" />
    <button id="btnConsultarRUI" type="button">Consultar</button>
    <div id="ruiResultado" style="display:none"></div>
    </div>
    <script>
    function AbrirModalRUI() { document.getElementById('modalRUI').style.display = 'block'; }
    document.getElementById('btnConsultarRUI').onclick = async function () {
        const resultado = document.getElementById('ruiResultado');
        resultado.style.display = 'block';
        resultado.textContent = 'Consultando...';
        const consulta = new URLSearchParams({ tipo: ruiTipoDoc.value, numero: ruiNumDoc.value });
        const [respuesta] = await Promise.all([fetch('rui/consulta?' + consulta), new Promise(fin => setTimeout(fin, 400))]);
        resultado.innerHTML = await respuesta.text();
    };
    </script>
    """));

// The result block in the markup that ConsultaPaginaRUIPlaywright.CrearObjetosAfiliadoRUI reads.
app.MapGet("/rui/consulta", (string tipo, string numero) =>
{
    string tipoDocumento = tiposRui.FirstOrDefault(t => t.Codigo == tipo).Tipo;
    var persona = datos.Personas.FirstOrDefault(p => p.Tipo == tipoDocumento && p.Numero == numero && p.Rui != null);
    if (persona == null)
    {
        return Results.Content("<div>Documento no encontrado</div>", "text/html; charset=utf-8");
    }
    string T(string texto) => WebUtility.HtmlEncode(texto);
    string nombre = string.Join(" ", new[] { persona.PrimerNombre, persona.SegundoNombre, persona.PrimerApellido, persona.SegundoApellido }.Where(n => n != ""));
    DateTime nacimiento = DateTime.Parse(persona.FechaNacimiento), hoy = DateTime.Today;
    int edad = hoy.Year - nacimiento.Year - (nacimiento > hoy.AddYears(nacimiento.Year - hoy.Year) ? 1 : 0);
    var rui = persona.Rui;
    return Results.Content(
        $"<div style=\"font-size:1.05rem;font-weight:800;color:#0f172a;text-transform:uppercase\">{T(nombre)}</div>\n" +
        $"<div><i class=\"fa fa-birthday-cake\"></i> {edad} años · {T(persona.Genero)}</div>\n" +
        $"<div><i class=\"fa fa-map-marker\"></i><span>{T(persona.Municipio)} — {T(persona.Departamento)}</span></div>\n" +
        $"<div>Clasificación RUI</div><div>{T(rui.Clasificacion)}</div>\n" +
        $"<div style=\"background:#15803d;color:#fff\">{T(rui.DescripcionClasificacion)}</div>\n" +
        $"<table><tr><td>Nacionalidad</td><td>{T(persona.Nacionalidad)}</td></tr></table>\n" +
        $"<div>Grupo Sisbén IV</div><div>{T(rui.GrupoSisben)}</div>\n" +
        $"<div style=\"background:#1976d2;color:#fff\">{T(rui.DescripcionGrupoSisben)}</div>\n" +
        $"<div>Municipio Encuesta: <strong>{T(persona.Municipio)}</strong></div><div>{T(persona.Departamento)}</div>\n" +
        $"<div>Vigencia hasta <strong>{T(rui.VigenciaSisben)}</strong></div>\n" +
        $"<div>Fuente: <strong>{T(rui.Fuente)}</strong></div>", "text/html; charset=utf-8");
});

app.Run();

IResult Pagina(string cuerpo) => Results.Content($"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\" /></head><body>\n{cuerpo}\n</body></html>", "text/html; charset=utf-8");

string Sesion(HttpContext http) =>
    http.Request.Cookies.TryGetValue(CookieSesion, out string sesion) && sesiones.TryGetValue(sesion, out string usuario) ? usuario : null;

string Inicio(string usuario) => $"<p>Bienvenido, {WebUtility.HtmlEncode(usuario)}</p>\n<a href=\"login.aspx\" title=\"Cerrar sesión\">Cerrar sesión</a>";

// The login form; each one carries a new form state, good for one post.
string Login(string error)
{
    string estado = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
    estadosFormulario[estado] = true;
    return $"""
        <form method="post" action="login.aspx" enctype="multipart/form-data">
        <input type="hidden" name="__VIEWSTATE" id="__VIEWSTATE" value="{estado}" />
        <input type="hidden" name="__VIEWSTATEGENERATOR" id="__VIEWSTATEGENERATOR" value="CA0B0334" />
        <input type="hidden" name="__EVENTVALIDATION" id="__EVENTVALIDATION" value="{Convert.ToBase64String(RandomNumberGenerator.GetBytes(16))}" />
        <p class="error">{error}</p>
        <label>Usuario <input type="text" name="dnn$ctr$Login$Login_DNN$txtUsername" /></label>
        <label>Contraseña <input type="password" name="dnn$ctr$Login$Login_DNN$txtPassword" /></label>
        <input type="submit" name="dnn$ctr$Login$Login_DNN$cmdLogin" id="dnn_ctr_Login_Login_DNN_cmdLogin" value="Ingresar" />
        </form>
        """;
}

// Fields of a multipart/form-data body. The parts are split on the boundary by hand, since the
// HTTP login separates them with bare line feeds where a browser uses CRLF.
static async Task<Dictionary<string, string>> LeerFormulario(HttpRequest request)
{
    string limite = "--" + HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(request.ContentType).Boundary).Value;
    string cuerpo = await new StreamReader(request.Body).ReadToEndAsync();
    var campos = new Dictionary<string, string>();
    foreach (string parte in cuerpo.Split(limite))
    {
        Match campo = Regex.Match(parte, "name=\"([^\"]*)\"\r?\n\r?\n(.*?)\r?\n?$", RegexOptions.Singleline);
        if (campo.Success)
        {
            campos[campo.Groups[1].Value] = campo.Groups[2].Value;
        }
    }
    return campos;
}

record Datos(List<CuentaAdres> CuentasAdres, List<Persona> Personas);
record CuentaAdres(string Usuario, string Clave, string Estado);
record Persona(string Tipo, string Numero, string PrimerApellido, string SegundoApellido, string PrimerNombre, string SegundoNombre,
    string FechaNacimiento, string Genero, string Nacionalidad, string Municipio, string Departamento, Bdex Bdex, Rui Rui);
record Bdex(string Estado, string Entidad, string FechaAfiliacion, string Tipo);
record Rui(string Clasificacion, string DescripcionClasificacion, string GrupoSisben, string DescripcionGrupoSisben, string VigenciaSisben, string Fuente);
