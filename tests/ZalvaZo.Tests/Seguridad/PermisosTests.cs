/*
 * Tests page authorization and password rules in the security library. Mapa writes a small
 * permission map to a temp file, parses it with getPermisosMapa and deletes the file. Each theory
 * case then asks paginaPermitida about a URL for a user who holds only operation 102, and only
 * when authenticated. Further tests check how operations and modules are copied into NEUser, that
 * weak passwords are rejected by exception, and the length and character classes of passwords made
 * by passwordAutomatico through a subclass.
 */
using Comunes.Seguridad.API.Models;
using EVDANO.Seguridad.Datos;
using EVDANO.Seguridad.Servicio;

namespace ZalvaZo.Tests.Seguridad;

public class PermisosTests
{
    private static List<CPermisos> Mapa()
    {
        string archivo = Path.GetTempFileName();
        // One entry lists "101, 102" with a space after the comma, and another mixes 1 with an
        // operation id.
        File.WriteAllText(archivo, """
            <permisos>
              <siteMapNode url="/Login.aspx" permisos="1" />
              <siteMapNode url="/Inicio.aspx" permisos="2" />
              <siteMapNode url="/Ayuda.aspx" permisos="3" />
              <siteMapNode url="/Consultas/Masiva.aspx" permisos="101, 102" />
              <siteMapNode url="/Mixta.aspx" permisos="1,102" />
            </permisos>
            """);
        try { return CSeguridad.getPermisosMapa(archivo); }
        finally { File.Delete(archivo); }
    }

    /// <summary>
    /// The cases expect the following: a page marked 1 is open only to anonymous users, one marked
    /// 2 only to authenticated users, and one marked 3 to everyone. A list opens when the user
    /// holds any listed operation. A page absent from the map is open. The refused authenticated
    /// Login case shows that /Login.aspx applies to the URL under /app/.
    /// </summary>
    [Theory]
    [InlineData("http://x/app/LOGIN.aspx", false, true)]
    [InlineData("http://x/app/Login.aspx", true, false)]
    [InlineData("http://x/app/Inicio.aspx", false, false)]
    [InlineData("http://x/app/Inicio.aspx", true, true)]
    [InlineData("http://x/app/Ayuda.aspx", false, true)]
    [InlineData("http://x/app/Consultas/Masiva.aspx", false, false)]
    [InlineData("http://x/app/Consultas/Masiva.aspx", true, true)]
    [InlineData("http://x/app/Mixta.aspx", true, true)]
    [InlineData("http://x/app/Libre.aspx", false, true)]
    public void La_pagina_se_permite_segun_sus_operaciones_y_la_autenticacion(string url, bool autenticado, bool permitida)
    {
        var usuario = new CUsuario { autenticado = autenticado };
        // Only authenticated users get operation 102, so the anonymous cases hold no operations.
        if (autenticado) usuario.operaciones[102] = "Consultar";

        Assert.Equal(permitida, CSeguridad.paginaPermitida(url, usuario, Mapa()));
    }

    [Fact]
    public void Sin_mapa_de_permisos_ninguna_pagina_se_permite()
    {
        // With a null map even an unlisted page is refused, although the same page is open when
        // the map lacks it.
        Assert.False(CSeguridad.paginaPermitida("/Libre.aspx", new CUsuario(), null));
    }

    [Fact]
    public void Las_operaciones_y_modulos_del_usuario_pasan_al_NEUser()
    {
        // One module and one operation. FillData is expected to copy exactly these ids into
        // NEUser.
        var usuario = new CUsuarioEx { modulos = [new CModulo { id = 2 }] };
        usuario.operaciones[101] = "Consultar";
        var neUser = new NEUser();
        neUser.FillData(usuario);

        Assert.True(usuario.permiteOperacion(101));
        // An operation id that was never added returns false.
        Assert.False(usuario.permiteOperacion(109));
        Assert.Equal([101], neUser.Operations);
        Assert.Equal([2], neUser.Modules);
    }

    [Theory]
    [InlineData("Corta1A")]
    [InlineData("sinmayusculas1")]
    [InlineData("SINMINUSCULAS1")]
    [InlineData("SinDigitosAqui")]
    [InlineData(null)]
    public void Una_contrasena_insegura_se_rechaza(string password)
    {
        // Each value breaks one rule: only seven characters, no uppercase, no lowercase, no digit,
        // or null. Each must throw rather than return false.
        Assert.Throws<Exception>(() => CUsuario.esPasswordSeguro(password));
    }

    private class Generador : BUsuarios
    {
        /// <summary>
        /// A subclass of BUsuarios, so the test can call passwordAutomatico.
        /// </summary>
        public string Generar(int longitud, bool mayuscula, bool minuscula, bool digitos, bool especiales) =>
            passwordAutomatico(longitud, mayuscula, minuscula, digitos, especiales);
    }

    [Fact]
    public void La_contrasena_generada_tiene_el_largo_y_solo_las_clases_pedidas()
    {
        var generador = new Generador();
        // Repeated twenty times because the output is random. Every 8-character password with
        // upper, lower and digits must be alphanumeric and pass esPasswordSeguro.
        for (int i = 0; i < 20; i++)
        {
            string password = generador.Generar(8, true, true, true, false);
            Assert.Equal(8, password.Length);
            Assert.True(password.All(char.IsAsciiLetterOrDigit) && CUsuario.esPasswordSeguro(password), password);
        }
        Assert.Matches("^[0-9]{5}$", generador.Generar(5, false, false, true, false));
        string especiales = generador.Generar(30, false, false, false, true);
        // Specials only: 30 printable ASCII characters from space to tilde, with no letters or
        // digits.
        Assert.True(especiales.Length == 30 && especiales.All(c => c >= ' ' && c <= '~' && !char.IsAsciiLetterOrDigit(c)), especiales);
    }
}
