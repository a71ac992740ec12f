/*
 * Runs the security library's user, catalog, audit and SQL helpers against the seeded test
 * database. The constructor points CConexion at BaseDatos.Conexion. The user test creates a
 * uniquely named user, checks reads, search and duplicate rejection, then updates it and finally
 * deletes it. It also records the action callbacks and expects exactly create, update and delete,
 * in that order. The other tests depend on seed values, such as the demo user's modules and
 * operations and the audited operations of module 2.
 */
using System.Data;
using System.Data.SqlClient;
using EVDANO.CLib;
using EVDANO.CLib.Data;
using EVDANO.Seguridad.Datos;
using EVDANO.Seguridad.Servicio;

namespace ZalvaZo.Tests.Seguridad;

/// <summary>
/// Los trabajos de las librerías de seguridad heredadas contra el sustituto de SQL Server con la semilla.
/// </summary>
public class BaseDatosSeguridadTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this assignment runs before every test.
    /// </summary>
    public BaseDatosSeguridadTests() => CConexion.asignarProveedor(BaseDatos.Conexion);

    [Fact]
    public void Crea_lee_busca_actualiza_y_elimina_un_usuario()
    {
        var acciones = new List<(UsuarioAcciones, int)>();
        // The callback keeps only the action and the user id and ignores the third argument.
        BUsuarios.RegistrarAccion("Unidad", (accion, id, unidad) => acciones.Add((accion, id)), null);
        var usuarios = new BUsuarios();
        var demo = new CUsuario();
        // demo.id is passed as the acting user to create, update and delete.
        demo.autenticar("demo");
        // Eight hex characters from a new Guid keep the login unique, so rows left by earlier runs
        // don't trip the duplicate check.
        string login = "prueba_" + Guid.NewGuid().ToString("N")[..8];
        // Every seeded group is assigned on create. The update later narrows this to the first
        // group only, which is why a single group row is expected afterwards.
        List<int> grupos = CSeguridad.getGrupos().AsEnumerable().Select(g => Convert.ToInt32(g["GRU_ID"])).ToList();
        int unidad = Convert.ToInt32(CSeguridad.getUnidades().Rows[0][0]);

        int id = usuarios.crearUsuario(login, "Prueba", null, login + "@prueba.test", null, "Cargo", unidad, 1, grupos, demo.id, "", "", 0, true);
        try
        {
            DataRow fila = usuarios.leerUsuario(id).Rows[0];
            // The stored password is decrypted with CSeguridad.key. esPasswordSeguro throws on a
            // weak password, so passing means the created password met the rules.
            string password = CCryptor.Decrypt(fila["USU_PASSWORD"].ToString(), CSeguridad.key);
            Assert.True(CUsuario.esPasswordSeguro(password));
            Assert.Equal(grupos.Count, usuarios.leerUsuarioGrupos(id).Rows.Count);
            Assert.Single(usuarios.buscarUsuarios(login, "", [], [grupos[0]]).Rows);
            Assert.Equal(id, Convert.ToInt32(usuarios.leerUsuarioPorLogin(login).Rows[0]["USU_ID"]));
            // Reusing the login through the shorter overload must throw an Exception whose message
            // contains the duplicate wording.
            Assert.Contains("ya existe", Assert.Throws<Exception>(() => usuarios.crearUsuario(login, "Otro", null, 1, 1, [], demo.id)).Message);

            usuarios.actualizarUsuario(id, login, "Prueba Actualizada", "", unidad, 1, [grupos[0]], demo.id);
            fila = usuarios.leerUsuario(id).Rows[0];
            Assert.Equal("Prueba Actualizada", fila["USU_NOMBRES"]);
            // The update passes no password, and the stored one must stay the same.
            Assert.Equal(password, CCryptor.Decrypt(fila["USU_PASSWORD"].ToString(), CSeguridad.key));
            Assert.Single(usuarios.leerUsuarioGrupos(id).Rows);
        }
        finally
        {
            // Runs in finally, so the test user is removed even when an assertion above fails.
            usuarios.eliminarUsuario(id, demo.id);
        }
        Assert.Empty(usuarios.leerUsuario(id).Rows);
        // The recorded list must hold exactly these three entries for this id, in this order.
        Assert.Equal([(UsuarioAcciones.Crear, id), (UsuarioAcciones.Actualizar, id), (UsuarioAcciones.Eliminar, id)], acciones);
    }

    [Fact]
    public void La_busqueda_como_texto_filtra_por_grupo_aunque_ningun_modulo_cuente()
    {
        // buscarUsuariosString returns SQL text rather than rows, so it is run here through
        // CSql.Select. The module list holds only 0 and the group list holds 2, and the seed must
        // yield id 3 but not id 1.
        string consulta = new BUsuarios().buscarUsuariosString("", "", [0], [2]);

        using var conexion = BaseDatos.Conexion();
        var ids = CSql.Select(conexion, consulta).AsEnumerable().Select(f => Convert.ToInt32(f[0])).ToList();
        Assert.Contains(3, ids);
        Assert.DoesNotContain(1, ids);
    }

    [Fact]
    public void Autentica_al_usuario_activo_con_sus_modulos_y_operaciones()
    {
        var demo = new CUsuario();

        Assert.True(demo.autenticar("demo"));
        // Order() makes the checks independent of the order the library returns. The seed gives
        // modules 1 and 2 and operations 101 through 108.
        Assert.Equal([1, 2], demo.modulos.Select(m => m.id).Order());
        Assert.Equal(Enumerable.Range(101, 8), demo.operaciones.Keys.Order());
        // A seeded inactive user must fail authentication.
        Assert.False(new CUsuario().autenticar("inactivo"));
    }

    [Fact]
    public void Los_catalogos_traen_la_semilla()
    {
        Assert.All(new[] { CSeguridad.getUsuarios(), CSeguridad.getUnidades(), CSeguridad.getOrigenes(), CSeguridad.getModulo(), CSeguridad.getGrupos(), CSeguridad.getOperacion() },
            tabla => Assert.NotEmpty(tabla.Rows));
        Assert.Equal([108, 109], CSeguridad.getOperacionAuditarPorModulo(2).AsEnumerable().Select(f => Convert.ToInt32(f["OPE_ID"])).Order());
    }

    [Fact]
    public void Registra_una_entrada_de_auditoria()
    {
        // log returns the new audit row's id, which is used to read back the first key.
        int id = CAuditoria.log(EPermiso._4100203, "k1", "k2", "", "", "prueba", 1);

        using var conexion = BaseDatos.Conexion();
        Assert.Equal("k1", CSql.Select(conexion, "SELECT aud_Key1 FROM aud_Auditoria WHERE aud_Id = @id", new SqlParameter("id", id)).Rows[0][0]);
    }

    [Fact]
    public void CSql_lee_con_parametro_y_una_sentencia_mala_lanza_SqlException()
    {
        using var conexion = BaseDatos.Conexion();

        DataTable tabla = CSql.Select(conexion, "SELECT USU_ID, USU_LOGIN FROM SEG_USU_USUARIO WHERE USU_LOGIN = @login", new SqlParameter("login", "demo"));

        Assert.Equal("demo", ((DataRow)Assert.Single(tabla.Rows))["USU_LOGIN"]);
        // An invalid table must surface as SqlException itself.
        Assert.Throws<SqlException>(() => CSql.Select(conexion, "SELECT * FROM tabla_que_no_existe"));
    }
}
