// Ejemplo de las librerías de seguridad heredadas (EVDANO.CLib, EVDANO.Seguridad.Servicio y
// EVDANO.Seguridad.Datos): corre cada trabajo una vez sobre el sustituto de SQL Server y datos inventados.
// Se inicia con examples/SeguridadEjemplo/run.sh.
using System.Data;
using System.Data.Odbc;
using System.Data.SqlClient;
using EVDANO.CLib;
using EVDANO.CLib.Data;
using EVDANO.Seguridad.Datos;
using EVDANO.Seguridad.Servicio;

string cadena = Environment.GetEnvironmentVariable("ZALVAZO_SQL")
    ?? "Server=127.0.0.1,1433;Database=zalvazo;User Id=sa;Password=zalvazo;Encrypt=False;TrustServerCertificate=True";
string cadenaOdbc = Environment.GetEnvironmentVariable("ZALVAZO_ODBC")
    ?? "Driver={PostgreSQL Unicode};Server=127.0.0.1;Port=5432;Database=zalvazo;Uid=postgres;Pwd=postgres";
// permisos.xml and Web.sitemap are read from the output folder, not from the working directory.
string carpeta = AppContext.BaseDirectory;

// Registered before the first catalog call, so the calls that connect through CConexion use this
// connection string.
CConexion.asignarProveedor(() => new SqlConnection(cadena));
BUsuarios.RegistrarAccion("Unidad", (accion, id, unidad) => Console.WriteLine($"  notificación: {accion} usuario {id} unidad {unidad}"), () => new List<TipoUnidad>());

// Catálogos
Mostrar("Usuarios", CSeguridad.getUsuarios());
DataTable unidades = Mostrar("Unidades", CSeguridad.getUnidades());
DataTable origenes = Mostrar("Orígenes", CSeguridad.getOrigenes());
DataTable modulos = Mostrar("Módulos", CSeguridad.getModulo());
DataTable grupos = Mostrar("Grupos activos", CSeguridad.getGrupos());
Mostrar("Operaciones", CSeguridad.getOperacion());
Mostrar("Operaciones a auditar", CSeguridad.getOperacionAuditar());
Mostrar("Operaciones a auditar del módulo 1", CSeguridad.getOperacionAuditarPorModulo(1));

// Permisos del usuario demo y su autenticación
Mostrar("Módulos de demo", CSeguridad.getUsuarioModulos(CConexion.conexion(), "demo"));
Mostrar("Operaciones de demo", CSeguridad.getUsuarioOperaciones(CConexion.conexion(), "demo"));
CUsuario demo = new CUsuario();
Console.WriteLine($"== Autenticar demo: {demo.autenticar("demo")} (id {demo.id}, módulos {string.Join(",", demo.modulos.Select(m => m.id))}, operaciones {string.Join(",", demo.operaciones.Keys)})");
Console.WriteLine($"== Autenticar inactivo: {new CUsuario().autenticar("inactivo")}");

// Usuarios: crear, leer, buscar, actualizar
BUsuarios usuarios = new BUsuarios();
// The time suffix keeps logins, emails and codes distinct between runs, e.g. at 14:05:09 the first
// login is "ejemplo1_140509"; two runs in the same second reuse the same values.
string sufijo = DateTime.Now.ToString("HHmmss");
// Assumes each catalog returned at least one row; Rows[0] throws on an empty table, as it does for
// modulos further down.
int unidad = Convert.ToInt32(unidades.Rows[0][0]);
int origen = Convert.ToInt32(origenes.Rows[0]["UOR_ID"]);
List<int> idsGrupos = grupos.AsEnumerable().Select(g => Convert.ToInt32(g["GRU_ID"])).ToList();
// The first user gets a null password and only the first active group; the stored password is
// decrypted with CSeguridad.key further down.
int id1 = usuarios.crearUsuario("ejemplo1_" + sufijo, "Ana Ejemplo", null, "ana" + sufijo + "@ejemplo.test", "300" + sufijo, "Analista", unidad, 1, idsGrupos.Take(1).ToList(), demo.id, "VER" + sufijo, "1001" + sufijo, origen, true);
// The second user gets an explicit password, every active group, null for the verification code
// and the value after it, and false as the last argument.
int id2 = usuarios.crearUsuario("ejemplo2_" + sufijo, "Luis Ejemplo", "Ejemplo2026", "luis" + sufijo + "@ejemplo.test", "310" + sufijo, "Auxiliar", unidad, 1, idsGrupos, demo.id, null, null, origen, false);
Console.WriteLine($"== Usuarios creados: {id1}, {id2}");
DataTable leido = Mostrar("Leer usuario " + id1, usuarios.leerUsuario(id1));
Console.WriteLine($"  contraseña generada: {CCryptor.Decrypt(leido.Rows[0]["USU_PASSWORD"].ToString(), CSeguridad.key)}");
Mostrar("Leer por login", usuarios.leerUsuarioPorLogin("ejemplo2_" + sufijo));
Mostrar("Leer por código de verificación", usuarios.leerUsuarioPorCampoVertificacion("VER" + sufijo));
Mostrar("Grupos del usuario " + id2, usuarios.leerUsuarioGrupos(id2));
Mostrar("Buscar por login 'ejemplo'", usuarios.buscarUsuarios("ejemplo", "", new List<int>(), new List<int>()));
Mostrar("Buscar por módulo " + modulos.Rows[0]["MOD_ID"], usuarios.buscarUsuarios("", "", new List<int> { Convert.ToInt32(modulos.Rows[0]["MOD_ID"]) }, new List<int>()));
usuarios.actualizarUsuario(id2, "ejemplo2_" + sufijo, "Luis Ejemplo Actualizado", "", "luis" + sufijo + "@ejemplo.test", "310" + sufijo, "Coordinador", unidad, "2002" + sufijo, 1, idsGrupos.Take(1).ToList(), demo.id, origen);
Mostrar("Actualizado", usuarios.leerUsuario(id2));

// Páginas contra el archivo de permisos
List<CPermisos> mapa = CSeguridad.getPermisosMapa(Path.Combine(carpeta, "permisos.xml"));
// Never authenticated, so each page is checked for both a logged-in and an anonymous user.
CUsuario anonimo = new CUsuario();
Console.WriteLine("== Páginas permitidas (demo / anónimo)");
foreach (string pagina in new[] { "/Login.aspx", "/Inicio.aspx", "/Ayuda.aspx", "/Consultas/Masiva.aspx", "/Auditoria/Consulta.aspx", "/Libre.aspx" })
{
    Console.WriteLine($"  {pagina}: {CSeguridad.paginaPermitida(pagina, demo, mapa)} / {CSeguridad.paginaPermitida(pagina, anonimo, mapa)}");
}

// Auditoría, exportación a CSV y mapa del sitio
Console.WriteLine($"== Auditoría: entrada {CAuditoria.log(101, "demo", "ejemplo", "", "", "Entrada del ejemplo", demo.id)}");
string csv = CExportFile.exportToCsvFile(CSeguridad.getUsuarios(), Path.Combine(Path.GetTempPath(), "usuarios_ejemplo.csv"), ";");
Console.WriteLine($"== CSV {csv}:{Environment.NewLine}{File.ReadAllText(csv).TrimEnd()}");
Console.WriteLine($"== Url de 'Usuarios' en Web.sitemap: {CXml.searchUrlInSitemap(Path.Combine(carpeta, "Web.sitemap"), "title", "Usuarios")}");

// ODBC sobre la base PostgreSQL que hay detrás del sustituto
using (OdbcConnection odbc = new OdbcConnection(cadenaOdbc))
{
    // ODBC binds "?" placeholders by position, not by parameter name.
    Mostrar("ODBC: usuario demo", COdbc.Select(odbc, "SELECT usu_id, usu_login FROM seg_usu_usuario WHERE usu_login = ?", new OdbcParameter("login", "demo")));
    COdbc.Close(odbc);
}

// Eliminar los usuarios del ejemplo
usuarios.eliminarUsuario(id1, demo.id);
usuarios.eliminarUsuario(id2, demo.id);
Console.WriteLine($"== Eliminados: quedan {usuarios.buscarUsuarios("ejemplo", "", new List<int>(), new List<int>()).Rows.Count} usuarios 'ejemplo'");

static DataTable Mostrar(string titulo, DataTable tabla)
{
    Console.WriteLine($"== {titulo}: {tabla.Rows.Count} filas");
    // Only the first three rows are printed; the count above covers them all.
    foreach (DataRow fila in tabla.Rows.Cast<DataRow>().Take(3))
    {
        Console.WriteLine("  " + string.Join(" | ", fila.ItemArray));
    }
    return tabla;
}
