/*
 * Checks that CCryptor round-trips a password under CSeguridad.key through both the static call
 * and the extension-method form, and that CException.getWebMessage joins an exception's message to
 * its inner message with a line-break tag.
 */
using EVDANO.CLib;
using EVDANO.Seguridad.Servicio;

namespace ZalvaZo.Tests.Comunes;

public class CCryptorTests
{
    [Fact]
    public void Cifra_y_descifra_con_la_misma_llave_en_ambas_formas()
    {
        var cifrado = CCryptor.Encrypt("Demo2026*", CSeguridad.key);

        Assert.NotEqual("Demo2026*", cifrado);
        Assert.Equal("Demo2026*", CCryptor.Decrypt(cifrado, CSeguridad.key));
        Assert.Equal("Demo2026*", cifrado.Decrypt(CSeguridad.key));
    }

    [Fact]
    public void El_mensaje_web_une_las_excepciones_internas()
    {
        var ex = new Exception("Error al ingresar el usuario ", new Exception("El usuario demo ya existe"));

        // The outer message keeps its trailing space before the tag.
        Assert.Equal("Error al ingresar el usuario <br />El usuario demo ya existe", CException.getWebMessage(ex));
    }
}
