/*
 * Writes one audit row to aud_Auditoria and returns its new id. The int overload builds a
 * parameterized insert followed by select scope_identity(), runs it through CSql on a connection
 * from CConexion, and reads the id from the first row of the result. The EPermiso and Object
 * overloads cast their operation to int and delegate to it.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using EVDANO.CLib.Data;

namespace EVDANO.Seguridad.Servicio
{
    public class CAuditoria
    {
        /// <summary>
        /// The four keys and the description are passed through as given, and the row's user is
        /// idUsuario.
        /// </summary>
        public static int log(int operacion, string key1, string key2, string key3, string key4, string descripcion, int idUsuario)
        {
            SqlCommand pComando = new SqlCommand(@"insert into aud_Auditoria (
	                ope_Id
                    ,usu_id
                    ,aud_Fecha
                    ,aud_Comentario
	                ,aud_Key1
	                ,aud_Key2
	                ,aud_Key3
	                ,aud_Key4 )
                values (
	                @operacion	
	                , @idUsuario
	                , @fechaHora
	                , @descripcion
	                , @key1
	                , @key2
	                , @key3
	                , @key4 )

                select scope_identity() as id ", CConexion.conexion());
            pComando.Parameters.Add(new SqlParameter("operacion", operacion));
            pComando.Parameters.Add(new SqlParameter("key1", key1));
            pComando.Parameters.Add(new SqlParameter("key2", key2));
            pComando.Parameters.Add(new SqlParameter("key3", key3));
            pComando.Parameters.Add(new SqlParameter("key4", key4));
            pComando.Parameters.Add(new SqlParameter("descripcion", descripcion));
            // The timestamp comes from this process's local clock through DateTime.Now, not from
            // the database server.
            pComando.Parameters.Add(new SqlParameter("fechaHora", DateTime.Now));
            pComando.Parameters.Add(new SqlParameter("idUsuario", idUsuario));

            var pTabla = CSql.Select(pComando);
            // The result is already in a DataTable, which holds its rows apart from the
            // connection, so the command is closed before the id is read.
            CSql.Close(pComando);

            // scope_identity() comes back as a SQL decimal, so the boxed value is unboxed as
            // decimal first and then narrowed to int. Casting the boxed value straight to int
            // would throw InvalidCastException.
            return (int)(decimal)pTabla.Rows[0]["id"];
        }
        public static int log(EPermiso operacion, string key1, string key2, string key3, string key4, string descripcion, int idUsuario)
        {
            return log((int)operacion, key1, key2, key3, key4, descripcion, idUsuario);
        }
        /// <summary>
        /// (int) applied to an object is an unbox. It succeeds only when the boxed value is an int,
        /// or an enum whose underlying type is int, and otherwise throws InvalidCastException.
        /// </summary>
        public static int log(Object operacion, string key1, string key2, string key3, string key4, string descripcion, int idUsuario)
        {
            return log((int)operacion, key1, key2, key3, key4, descripcion, idUsuario);
        }
    }
}
