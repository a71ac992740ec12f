/*
 * Exercises AlmacenClaves, which keeps a user and an encrypted password per EPS code in the
 * database and logs in to the ADRES portal over HTTP. Pagina starts a local HttpListener that
 * answers each successive request with the next page it was given. Given null, it returns a URL on
 * a freed port, so the connection fails. Each test uses a random EPS code, so its rows stay
 * separate. The login theory sets the static AlmacenClaves.UrlLoginAdres before calling
 * procesoLoginAdresXml.
 */
using System.Data.SqlClient;
using System.Net;
using System.Net.Sockets;
using System.Text;
using EVDANO.CLib.Data;
using Servicios.zalvaZo.Models.ServicioBDUA;

namespace ZalvaZo.Tests.ServiciosPrimarios;

/// <summary>
/// El almacén de claves EPS (dbo.acl_AlmacenClaves) y el login ADRES por HTTP contra páginas
/// servidas en 127.0.0.1 (la dirección de login es un ajuste de la clase, compartido con las
/// pruebas BDEX: por eso van en la misma colección).
/// </summary>
[Collection("PortalAdres")]
public class AlmacenClavesTests
{
    /// <summary>Los campos ocultos del formulario de login, como los corta ObtenerDatosHtmlView.</summary>
    internal const string FormularioLogin = "<form><input type=\"hidden\" name=\"__VIEWSTATE\" value=\"v\" />"
        + "<input type=\"hidden\" name=\"__VIEWSTATEGENERATOR\" value=\"g\" /><input type=\"hidden\" name=\"__EVENTVALIDATION\" value=\"e\" /></form>";

    /// <summary>
    /// "T" followed by five random digits.
    /// </summary>
    private static string Eps() => "T" + Random.Shared.Next(10000, 99999);

    private static int PuertoLibre()
    {
        // Binding port 0 lets the OS pick a free port. The listener is stopped at once so the port
        // can be reused below.
        var escucha = new TcpListener(IPAddress.Loopback, 0);
        escucha.Start();
        int puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
        escucha.Stop();
        return puerto;
    }

    /// <summary>Sirve cada página a una petición, en orden; sin páginas, la dirección queda en un puerto cerrado.</summary>
    internal static string Pagina(params string[]? paginas)
    {
        // With null pages nothing listens on this port, so any request to it fails to connect.
        string url = $"http://127.0.0.1:{PuertoLibre()}/";
        if (paginas != null)
        {
            var servidor = new HttpListener();
            servidor.Prefixes.Add(url);
            servidor.Start();
            // Runs in the background and serves exactly as many requests as there are pages, then
            // stops the listener.
            _ = Task.Run(async () =>
            {
                foreach (string html in paginas)
                {
                    // Requests are answered in arrival order regardless of path or method, so the
                    // Nth request gets the Nth page.
                    var contexto = await servidor.GetContextAsync();
                    byte[] cuerpo = Encoding.UTF8.GetBytes(html);
                    await contexto.Response.OutputStream.WriteAsync(cuerpo);
                    contexto.Response.Close();
                }
                servidor.Stop();
            });
        }
        return url + "login.aspx";
    }

    [Fact]
    public void Guarda_cifrada_lee_bloquea_y_desbloquea_la_clave_de_una_EPS()
    {
        string eps = Eps();
        var almacen = new AlmacenClaves();
        // A new EPS code has no stored row, and Consulta reports error 27 for that case.
        Assert.Equal(27, almacen.Consulta(eps, 1, BaseDatos.Cadena).ErrorId);

        almacen.GuardarParametros(eps, 1, "usuarioXml", "Clave*1", BaseDatos.Cadena);
        var claves = almacen.Consulta(eps, 1, BaseDatos.Cadena);
        // Consulta returns the decrypted password, while the query below checks that the stored
        // column differs from the plain text.
        Assert.Equal(("usuarioXml", "Clave*1", false, 0), (claves.Usuario, claves.Clave, claves.ParametrosBloqueados, claves.ErrorId));
        using (var conexion = BaseDatos.Conexion())
        {
            Assert.NotEqual("Clave*1", CSql.Select(conexion, "SELECT acl_Clave FROM dbo.acl_AlmacenClaves WHERE acl_Eps = @eps", new SqlParameter("eps", eps)).Rows[0][0]);
        }

        // After blocking, Consulta still returns the row but flags it and sets a non-zero error
        // with the blocked message.
        almacen.BloquearParametros(eps, 1, BaseDatos.Cadena);
        var bloqueadas = almacen.Consulta(eps, 1, BaseDatos.Cadena);
        Assert.True(bloqueadas.ParametrosBloqueados);
        Assert.NotEqual(0, bloqueadas.ErrorId);
        Assert.Contains("Consulta bloqueada", bloqueadas.ErrorMensaje);

        // Saving again clears the block and replaces the password.
        almacen.GuardarParametros(eps, 1, "usuarioXml", "Clave*2", BaseDatos.Cadena);
        claves = almacen.Consulta(eps, 1, BaseDatos.Cadena);
        Assert.Equal(("Clave*2", false, 0), (claves.Clave, claves.ParametrosBloqueados, claves.ErrorId));
    }

    /// <summary>
    /// With null pages the request fails with 100 and nothing is blocked. The locked-account text
    /// gives 23, and a page without the form gives 100. The form followed by a failed-login page
    /// gives 22. All three block the keys. The form followed by a sign-out link succeeds with 0. An
    /// empty user gives 6.
    /// </summary>
    [Theory]
    [InlineData(null, "usuarioXml", 100, "Falló HacerGetRequestPaginaWeb login", false)]
    [InlineData(new[] { "<p>Esta cuenta ha sido bloqueada</p>" }, "usuarioXml", 23, "bloqueada por intentos fallidos", true)]
    [InlineData(new[] { "<html>sin formulario</html>" }, "usuarioXml", 100, "Falló procesoLoginAdresXml login", true)]
    [InlineData(new[] { FormularioLogin, "<p>El inicio de sesión ha fallado</p>" }, "usuarioXml", 22, "no son correctos", true)]
    [InlineData(new[] { FormularioLogin, "<a title=\"Cerrar sesión\">Cerrar sesión</a>" }, "usuarioXml", 0, "", false)]
    [InlineData(null, "", 6, "No se pudo hacer login", false)]
    public void El_login_ADRES_informa_su_fallo_y_bloquea_las_claves_solo_si_la_pagina_respondio(string[]? html, string usuario, int codigo, string texto, bool bloquea)
    {
        string eps = Eps();
        var almacen = new AlmacenClaves();
        almacen.GuardarParametros(eps, 1, "usuarioXml", "Clave*1", BaseDatos.Cadena);
        // A static setting, shared by every AlmacenClaves in the process.
        AlmacenClaves.UrlLoginAdres = Pagina(html);

        string pagina = "";
        CookieCollection cookie = null;
        CookieContainer contenedor = null;
        HttpWebResponse respuesta = null;
        // The ref arguments receive the page, cookies, container and response. Only the returned
        // result is checked here.
        var login = almacen.Consulta(eps, 1, BaseDatos.Cadena).procesoLoginAdresXml(eps, usuario, "Clave*1", BaseDatos.Cadena, 5000, ref pagina, ref cookie, ref contenedor, ref respuesta);

        Assert.Equal(codigo, login.ErrorCodigo);
        Assert.Contains(texto, login.ErrorMensaje);
        Assert.Equal(bloquea, almacen.Consulta(eps, 1, BaseDatos.Cadena).ParametrosBloqueados);
    }

    [Fact]
    public void Lee_los_campos_ocultos_del_formulario_de_login()
    {
        string html = "<html><input type=\"hidden\" name=\"__VIEWSTATEGENERATOR\" id=\"g\" value=\"CA+0/B=:\" /></html>";
        // Takes the text between "value=" and "/>" after the named field, without quotes. Passing
        // true URL-encodes it, so + / = : become %2B %2F %3D %3A.
        Assert.Equal("CA+0/B=:", AlmacenClaves.ObtenerDatosHtmlView(html, "__VIEWSTATEGENERATOR", "value=", "/>"));
        Assert.Equal("CA%2B0%2FB%3D%3A", AlmacenClaves.ObtenerDatosHtmlView(html, "__VIEWSTATEGENERATOR", "value=", "/>", true));
    }
}
