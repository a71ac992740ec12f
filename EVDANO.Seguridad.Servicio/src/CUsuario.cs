/*
 * Holds the signed-in user of the security database. autenticar reads the active row for a login,
 * then fills the module list and the operation dictionary that permiteOperacion and tienePermisos
 * depend on, so it must run before those are consulted. validarUsuario looks for other users
 * already holding a login, email or mobile, and esPasswordSeguro enforces the password rules by
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using EVDANO.CLib.Data;

namespace EVDANO.Seguridad.Servicio
{
    [Serializable]
    public class CModulo
    {
        public int id { get; set; }
        public string nombre { get; set; }
    }

    [Serializable]
    public class CUsuario
    {
        public int id;
        public string login;
        public string nombres;
        public string documento;
        public int unidad;
        public string email;
        public string movil;
        public bool autenticado;
        /// <summary>
        /// autenticar does not set tipoUsuario, requestCount or ip; they keep whatever the caller
        /// assigns.
        /// </summary>
        public int tipoUsuario;
        public DateTime loginTime;
        public DateTime lastRequestTime;
        public int requestCount;
        public string ip;
        public bool tienePermisos;

        /// <summary>Operaciones permitidas al usuario, por id de operación.</summary>
        public Dictionary<int, string> operaciones = new Dictionary<int, string>();
        public List<CModulo> modulos = new List<CModulo>();

        #region Autenticación

        /// <summary>
        /// Carga el usuario activo con ese login, sus módulos y sus operaciones. Devuelve false si no existe.
        /// </summary>
        public bool autenticar(string login)
        {
            SqlConnection conexion = CConexion.conexion();
            DataTable tabla;
            try
            {
                tabla = CSql.Select(conexion, @"
                    SELECT USU_ID, USU_LOGIN, USU_NOMBRES, USU_DOCUMENTO, USU_UNIDAD, USU_EMAIL, USU_MOVIL
                    FROM SEG_USU_USUARIO
                    WHERE USU_LOGIN = @login AND USU_ACTIVO = 1", new SqlParameter("login", login));
            }
            finally
            {
                // Closed in finally so a failing query does not leave the connection open; the row
                // count is checked only afterwards.
                CSql.Close(conexion);
            }
            // Zero rows and more than one row both fail, and the other fields then keep their
            // previous values.
            if (tabla.Rows.Count != 1)
            {
                autenticado = false;
                return false;
            }

            DataRow fila = tabla.Rows[0];
            id = Convert.ToInt32(fila["USU_ID"]);
            this.login = fila["USU_LOGIN"].ToString();
            // as string turns a DBNull column into null instead of throwing.
            nombres = fila["USU_NOMBRES"] as string;
            documento = fila["USU_DOCUMENTO"] as string;
            unidad = fila["USU_UNIDAD"] == DBNull.Value ? 0 : Convert.ToInt32(fila["USU_UNIDAD"]);
            email = fila["USU_EMAIL"] as string;
            movil = fila["USU_MOVIL"] as string;

            // Modules and operations are rebuilt from scratch, so a second autenticar keeps
            // nothing from an earlier login.
            modulos = CSeguridad.getUsuarioModulos(CConexion.conexion(), login).AsEnumerable()
                .Select(x => new CModulo { id = Convert.ToInt32(x["MOD_ID"]), nombre = x["MOD_NOMBRE"] as string }).ToList();
            operaciones = new Dictionary<int, string>();
            foreach (DataRow operacion in CSeguridad.getUsuarioOperaciones(CConexion.conexion(), login).Rows)
            {
                // Indexer assignment, so a repeated OPE_ID keeps the last name instead of throwing
                // as Add would.
                operaciones[Convert.ToInt32(operacion["OPE_ID"])] = operacion["OPE_NOMBRE"] as string;
            }

            // Only operations count here; a user with modules but no operations gets false.
            tienePermisos = operaciones.Count > 0;
            autenticado = true;
            loginTime = DateTime.Now;
            lastRequestTime = loginTime;
            return true;
        }

        public bool permiteOperacion(int operacion)
        {
            // Before autenticar the dictionary is empty, so every operation is refused.
            return operaciones.ContainsKey(operacion);
        }

        #endregion

        #region Validaciones

        /// <summary>
        /// Cuenta los usuarios, distintos de usuarioId, que ya usan el login, el correo o el móvil dados.
        /// Los valores vacíos no se comparan.
        /// </summary>
        public int validarUsuario(string login, string email, string movil, int usuarioId = 0)
        {
            List<string> condiciones = new List<string>();
            // With the default 0, every row with a nonzero id is compared, which is how a new user
            // is checked.
            List<SqlParameter> parametros = new List<SqlParameter> { new SqlParameter("usuario", usuarioId) };
            if (!string.IsNullOrEmpty(login)) { condiciones.Add("USU_LOGIN = @login"); parametros.Add(new SqlParameter("login", login)); }
            if (!string.IsNullOrEmpty(email)) { condiciones.Add("USU_EMAIL = @email"); parametros.Add(new SqlParameter("email", email)); }
            if (!string.IsNullOrEmpty(movil)) { condiciones.Add("USU_MOVIL = @movil"); parametros.Add(new SqlParameter("movil", movil)); }
            // With nothing to compare, the database is not queried.
            if (condiciones.Count == 0) return 0;

            SqlConnection conexion = CConexion.conexion();
            try
            {
                // For login "ana", email "" and movil "300" the query ends with USU_ID <> @usuario
                // AND (USU_LOGIN = @login OR USU_MOVIL = @movil). A row matching both values
                // counts once, so the result is a number of users, not of clashes. Only fixed
                // column texts are joined into the SQL; the values go as parameters.
                return Convert.ToInt32(CSql.Select(conexion,
                    "SELECT COUNT(*) AS total FROM SEG_USU_USUARIO WHERE USU_ID <> @usuario AND (" + string.Join(" OR ", condiciones) + ")",
                    parametros.ToArray()).Rows[0]["total"]);
            }
            finally
            {
                CSql.Close(conexion);
            }
        }

        /// <summary>
        /// Una contraseña segura tiene al menos 8 caracteres, una mayúscula, una minúscula y un dígito;
        /// si no los tiene se lanza una excepción con el motivo.
        /// </summary>
        public static bool esPasswordSeguro(string password)
        {
            // Never returns false; each failure throws with its reason. For "abcdefg1" the length
            // check passes, and the second check throws because there is no uppercase letter.
            if (string.IsNullOrEmpty(password) || password.Length < 8)
                throw new Exception("La contraseña debe tener al menos 8 caracteres");
            if (!password.Any(char.IsUpper) || !password.Any(char.IsLower) || !password.Any(char.IsDigit))
                throw new Exception("La contraseña debe tener mayúsculas, minúsculas y dígitos");
            return true;
        }

        #endregion
    }
}
