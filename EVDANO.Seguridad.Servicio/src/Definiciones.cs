using System.Data.SqlClient;

namespace EVDANO.Seguridad.Servicio
{
    /// <summary>
    /// Entrega la conexión a la base de datos de seguridad; se asigna con CConexion.asignarProveedor.
    /// </summary>
    public delegate SqlConnection connectionProvider();

    /// <summary>
    /// Permisos especiales del mapa de páginas y operaciones auditadas por la administración de usuarios.
    /// </summary>
    public enum EPermiso
    {
        NoAutentificado = 1,
        Autentificado = 2,
        AccesoDirecto = 3,
        _4100202 = 4100202,
        _4100203 = 4100203,
        _4100205 = 4100205,
    }
}
