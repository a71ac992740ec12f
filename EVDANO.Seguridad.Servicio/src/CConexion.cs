/*
 * Keeps a single process-wide connectionProvider delegate. asignarProveedor must run before any
 * call to conexion(), which throws until a provider is set and otherwise returns whatever the
 * provider returns. obtenerProveedor returns the current delegate, which may be null.
 */
using System;
using System.Data.SqlClient;

namespace EVDANO.Seguridad.Servicio
{
    public class CConexion
    {
        private static connectionProvider proveedorConexion;
        public static void asignarProveedor(connectionProvider proveedor)
        {
            proveedorConexion = proveedor;            
        }
        public static SqlConnection conexion()
        {
            if (proveedorConexion == null) {
                throw new Exception("No se ha asignado un método al delegado Seguridad.Servicio.CConexion.traerConexion(). Use el método Seguridad.Servicio.CConexion.asignarProveedor");
            }
            return proveedorConexion();
        }

        public static connectionProvider obtenerProveedor()
        {
            return proveedorConexion;
        }


    }
}
