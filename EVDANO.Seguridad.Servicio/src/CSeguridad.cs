/*
 * Static data-access and page-authorization helpers for the security module. The catalog readers
 * each take a connection from CConexion, fill a DataTable, close the connection in finally, and
 * wrap any failure in a new Exception. The per-user queries instead take a caller-supplied
 * connection and hand it to CSql.Close when done. getPermisosMapa loads url/permission pairs from
 * an XML file, and paginaPermitida matches a requested URL against that list and checks the listed
 * operation ids against a CUsuario.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Xml.XPath;
using EVDANO.CLib.Data;

#endregion

namespace EVDANO.Seguridad.Servicio {
	public class CSeguridad {
		public static string key = "00000000-0000-0000-0000-000000000000";

		#region Usuario

        /// <summary>
        /// Returns USU_ID and USU_LOGIN for every user row, unfiltered and unordered.
        /// </summary>
        public static DataTable getUsuarios()
        {
            SqlConnection conexion = CConexion.conexion();
            SqlCommand comando = new SqlCommand("SELECT USU_ID,USU_LOGIN FROM SEG_USU_USUARIO", conexion);
            DataTable tabla = new DataTable();
            try
            {
                SqlDataAdapter da = new SqlDataAdapter(comando);
                da.Fill(tabla);
            }
            catch (Exception e)
            {
                // Only the message text of the original error is kept; the original exception is
                // not attached as InnerException.
                throw new Exception("Error al obtener todos los usuarios: " + e.Message);
            }
            finally
            {
                conexion.Close();
            }
            return tabla;
        }
        #endregion
        #region Unidades
        /// <summary>
        /// Unlike the adapter-based readers, this one goes through CSql.Select, orders units by
        /// name, and chains the original exception as InnerException.
        /// </summary>
        public static DataTable getUnidades()
        {
            SqlConnection conexion = CConexion.conexion();
            DataTable tabla = null;
            try
            {
                tabla = CSql.Select(conexion, @"
                    SELECT * 
                    from SEG_UNI_UNIDAD 
                    order by UNI_NOMBRE");
            }
            catch (Exception e)
            {
                throw new Exception("Error obteniendo unidades: ", e);
            }
            finally
            {
                CSql.Close(conexion);
            }
            return tabla;
        }
        #endregion
        #region Países
        /// <summary>
        /// Returns every column of SEG_UOR_USUARIOORIGEN with no ordering.
        /// </summary>
        public static DataTable getOrigenes()
        {
            SqlConnection conexion = CConexion.conexion();
            DataTable tabla = new DataTable();
            string query = "SELECT * FROM SEG_UOR_USUARIOORIGEN";
            try
            {
                SqlCommand command = new SqlCommand();
                command.CommandText = query;
                command.CommandType = CommandType.Text;
                command.Connection = conexion;
                SqlDataAdapter adapter = new SqlDataAdapter(command);
                adapter.Fill(tabla);
            }
            catch (Exception e)
            {
                throw new Exception("Error leyendo catalogo de origenes" + e.Message);
            }
            finally
            {
                conexion.Close();
            }
            return tabla;
        }
        #endregion
        #region Operacion 

        /// <summary>
        /// Returns every operation's id and name, ordered by name.
        /// </summary>
        public static DataTable getOperacion()
        {
            SqlConnection conexion = CConexion.conexion();
            SqlCommand comando = new SqlCommand("SELECT OPE_ID,OPE_NOMBRE FROM SEG_OPE_OPERACION ORDER BY OPE_NOMBRE ", conexion);
            DataTable tabla = new DataTable();
            try
            {
                SqlDataAdapter da = new SqlDataAdapter(comando);
                da.Fill(tabla);
            }
            catch (Exception e)
            {
                throw new Exception("Error al obtener todas las operaciones " + e.Message);
            }
            finally
            {
                conexion.Close();
            }
            return tabla;
        }

        /// <summary>
        /// Same as getOperacion, but keeps only operations whose OPE_AUDITAR flag is 1.
        /// </summary>
        public static DataTable getOperacionAuditar()
        {
            SqlConnection conexion = CConexion.conexion();
            SqlCommand comando = new SqlCommand("SELECT OPE_ID,OPE_NOMBRE FROM SEG_OPE_OPERACION WHERE OPE_AUDITAR = 1 ORDER BY OPE_NOMBRE ", conexion);
            DataTable tabla = new DataTable();
            try
            {
                SqlDataAdapter da = new SqlDataAdapter(comando);
                da.Fill(tabla);
            }
            catch (Exception e)
            {
                throw new Exception("Error al obtener todas las operaciones para auditar " + e.Message);
            }
            finally
            {
                conexion.Close();
            }
            return tabla;
        }

        public static DataTable getOperacionAuditarPorModulo(int modulo)
        {
            SqlConnection conexion = CConexion.conexion();
            DataTable tabla = new DataTable();
            try
            {
                SqlCommand comando = new SqlCommand();
                comando.Connection = conexion;
                comando.CommandText = "SELECT OPE_ID,OPE_NOMBRE FROM SEG_OPE_OPERACION WHERE OPE_AUDITAR = 1 AND MOD_ID = @modulo ORDER BY OPE_NOMBRE ";
                comando.CommandType = CommandType.Text;
                comando.Parameters.AddWithValue("@modulo", modulo);
                SqlDataAdapter da = new SqlDataAdapter(comando);
                da.Fill(tabla);
            }
            catch (Exception e)
            {
                throw new Exception("Error al obtener las operaciones por modulo " + e.Message);
            }
            finally
            {
                conexion.Close();
            }
            return tabla;
        }

        #endregion
        #region Modulo

        /// <summary>
        /// Returns the id and name of every module, unordered.
        /// </summary>
        public static DataTable getModulo()
        {
            SqlConnection conexion = CConexion.conexion();
            DataTable tabla = new DataTable();
            try
            {
                SqlCommand comando = new SqlCommand();
                comando.Connection = conexion;
                comando.CommandText = "select MOD_ID,MOD_NOMBRE from SEG_MOD_MODULO";
                comando.CommandType = CommandType.Text;
                SqlDataAdapter da = new SqlDataAdapter(comando);
                da.Fill(tabla);
            }
            catch (Exception e)
            {
                throw new Exception("error al obtener todos los modulos " + e.Message);
            }
            finally
            {
                conexion.Close();
            }
            return tabla;
        }
        #endregion
        #region grupo

        public static DataTable getGrupos()
        {
            SqlConnection conexion = CConexion.conexion();
            string query = "select GRU_ID,GRU_NOMBRE from SEG_GRU_GRUPO where GRU_ACTIVO=@estado";
            DataTable tabla = new DataTable();
            try
            {
                SqlCommand comando = new SqlCommand();
                comando.Connection = conexion;
                comando.CommandText = query;
                comando.CommandType = CommandType.Text;
                comando.Parameters.AddWithValue("@estado", 1);
                SqlDataAdapter da = new SqlDataAdapter(comando);
                da.Fill(tabla);
            }
            catch (Exception e)
            {
                throw new Exception("Error al obtener todos los grupos " + e.Message);
            }
            finally
            {
                conexion.Close();
            }
            return tabla;
        }
        #endregion

        #region Permisos usuario
        /// <summary>
        /// Joins from the login through group membership, group permissions and operations to
        /// modules, and returns each module once because of DISTINCT. Only groups with GRU_ACTIVO =
        /// 1 count, so a user whose only groups are inactive gets an empty table. The caller owns
        /// opening the connection, but this method passes it to CSql.Close in finally.
        /// </summary>
        public static DataTable getUsuarioModulos(SqlConnection conexion, string usuario)
        {
            DataTable tabla = null;
            try
            {
                tabla = CSql.Select(conexion, @"
                    SELECT 
                    DISTINCT
                    MOD.MOD_ID, 
                    MOD.MOD_NOMBRE 
                    FROM SEG_MOD_MODULO MOD
                    INNER JOIN SEG_OPE_OPERACION OPE
                    ON MOD.MOD_ID = OPE.MOD_ID 
                    INNER JOIN SEG_PGR_PERMISOGRUPO PGR
                    ON PGR.OPE_ID = OPE.OPE_ID
                    INNER JOIN SEG_UGR_USUARIOGRUPO UGR
                    ON UGR.GRU_ID = PGR.GRU_ID
                    INNER JOIN SEG_USU_USUARIO USU
                    ON USU.USU_ID = UGR.USU_ID
                    INNER JOIN SEG_GRU_GRUPO GRU
                    ON UGR.GRU_ID = GRU.GRU_ID
                    WHERE USU.USU_LOGIN = @usuario AND GRU.GRU_ACTIVO = 1", new SqlParameter("usuario", usuario));
            }
            catch (Exception e)
            {
                throw new Exception("Error obteniendo los módulos del usuario: ", e);
            }
            finally
            {
                CSql.Close(conexion);
            }
            return tabla;
        }

        /// <summary>
        /// Uses the same join as getUsuarioModulos but returns one row per distinct module and
        /// operation pair. If two active groups both grant operation 7, the user still gets a
        /// single row for it. The caller's connection is again passed to CSql.Close afterward.
        /// </summary>
        public static DataTable getUsuarioOperaciones(SqlConnection conexion, string usuario)
        {
            DataTable tabla = null;
            try
            {
                tabla = CSql.Select(conexion, @"
                    SELECT 
                    DISTINCT
                    MOD.MOD_ID, 
                    MOD.MOD_NOMBRE,
                    OPE.OPE_ID,
                    OPE.OPE_NOMBRE
                    FROM SEG_MOD_MODULO MOD
                    INNER JOIN SEG_OPE_OPERACION OPE
                    ON MOD.MOD_ID = OPE.MOD_ID 
                    INNER JOIN SEG_PGR_PERMISOGRUPO PGR
                    ON PGR.OPE_ID = OPE.OPE_ID
                    INNER JOIN SEG_UGR_USUARIOGRUPO UGR
                    ON UGR.GRU_ID = PGR.GRU_ID
                    INNER JOIN SEG_USU_USUARIO USU
                    ON USU.USU_ID = UGR.USU_ID
                    INNER JOIN SEG_GRU_GRUPO GRU
                    ON UGR.GRU_ID = GRU.GRU_ID
                    WHERE USU.USU_LOGIN = @usuario AND GRU.GRU_ACTIVO = 1", new SqlParameter("usuario", usuario));
            }
            catch (Exception e)
            {
                throw new Exception("Error obteniendo los permisos del usuario: ", e);
            }
            finally
            {
                CSql.Close(conexion);
            }
            return tabla;
        }
        #endregion

        /// <summary>
        /// Reads the file as UTF-8 and adds one CPermisos for each siteMapNode that is a direct
        /// child of a permisos element anywhere in the document, taking its url and permisos
        /// attributes. XPathNavigator.GetAttribute returns an empty string when an attribute is
        /// missing, so such nodes are still added with an empty path or an empty operation list.
        /// </summary>
        public static List<CPermisos> getPermisosMapa(string filePath)
        {
            StreamReader pXMLReader = null;
            List<CPermisos> pNodos = new List<CPermisos>();

            try
            {
                pXMLReader = new StreamReader(filePath, Encoding.UTF8);
                XPathDocument doc = new XPathDocument(pXMLReader);
                XPathNodeIterator iterator = doc.CreateNavigator().Select("//permisos/siteMapNode");

                while (iterator.MoveNext())
                {
                    // A node whose entry cannot be built is skipped silently, and the remaining
                    // nodes are still read.
                    try
                    {
                        pNodos.Add(new CPermisos(iterator.Current.GetAttribute("url", ""), iterator.Current.GetAttribute("permisos", "")));
                    }
                    catch {
                        
                    }
                }
            }
            catch
            {
                // A bare throw keeps the original stack, so a missing file or malformed XML
                // reaches the caller while the finally block still runs.
                throw;
            }
            finally
            {
                // pXMLReader is still null here if opening the file threw.
                if (pXMLReader != null)
                {
                    pXMLReader.Close();
                }
            }
            return pNodos;
        }
        /// <summary>
        /// Returns false when there is no map. Otherwise the URL is upper-cased and tested for
        /// ending with each entry's upper-cased path, so "/App/Admin/Usuarios.aspx" matches the
        /// path "admin/usuarios.aspx". The first matching entry wins. An entry with an empty path
        /// matches every URL, because EndsWith("") is true. A null url throws.
        /// </summary>
        public static bool paginaPermitida(string url, CUsuario usuario, List<CPermisos> mapaPermisos)
        {
            if (mapaPermisos == null) return false;
            bool pEncontrado = false;
            url = url.ToUpper();

            int i;
            // i is declared outside the loop so that, after the break, it still indexes the
            // matched entry.
            for (i=0;i<mapaPermisos.Count;i++) {
                if (url.EndsWith(mapaPermisos[i].path.ToUpper()))
                {
                    pEncontrado = true;
                    break;
                }
            }

            bool pPermitido = false;
            // If no entry matched, the page is not managed by the map and is allowed. If one
            // matched, the result depends only on that entry's operation list.
            if (pEncontrado)
            {
                //Validar si el usuario tiene permiso
                string[] pOperaciones = mapaPermisos[i].operaciones.Split(',');
                // operaciones is split on commas and each piece goes through int.Parse. Spaces
                // around a number are accepted, but an empty list or a non-numeric piece throws
                // FormatException, for example "" or "3,x".
                foreach (string op in pOperaciones)
                {
                    int iOperacion = int.Parse(op);
    
                    //Requiere autenticacion
                    if (usuario.permiteOperacion(iOperacion))
                    {
                        // The user holds this operation id.
                        pPermitido = true;
                    }

                    //Extrae Opcion NO Autentificados
                    if (iOperacion == (int)EPermiso.NoAutentificado)
                    {
                        // This assignment overwrites any grant from the same iteration: the
                        // special NoAutentificado id admits only anonymous users.
                        pPermitido = usuario.autenticado ? false : true;
                    }

                    //Extrae Opcion Autentificados
                    if (iOperacion == (int)EPermiso.Autentificado)
                    {
                        // The special Autentificado id admits any signed-in user, whatever
                        // operations they hold.
                        pPermitido = usuario.autenticado ? true : false;
                    }

                    //Abortar cuando es página de acceso directo
                    if (iOperacion == (int)EPermiso.AccesoDirecto)
                    {
                        // AccesoDirecto is checked last, so it grants access regardless of the
                        // earlier checks in the same iteration.
                        pPermitido = true;
                    }


                    // pPermitido is always false at the start of each iteration, because any true
                    // value has already caused a break. The page is therefore allowed if any
                    // single listed id allows it. For "5,7" with a user who holds only 7, the
                    // first pass stays false and the second returns true.
                    if (pPermitido) { break; }
                }
            }
            else
            {
                //Páginas no administradas por seguridad (no tienen permisos asignados) = acceso libre
                pPermitido = true;
            }

            return pPermitido;
        }

    }
}
