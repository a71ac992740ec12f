using EVDANO.Seguridad.Servicio;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Security.Cryptography;
using EVDANO.CLib;
using EVDANO.CLib.Data;

namespace EVDANO.Seguridad.Datos
{
	//clase encargda de realizar operaciones en la capa de datos
	public class BUsuarios
	{
		//variable de tipo sqlconnection para conectar con la fuente de datos
		private SqlConnection conexion;
		//prioedad encargada de realizar conexion con la fuente de datos
		private SqlConnection Conexion
		{
			get
			{
				return conexion;
			}
			set
			{
				conexion = value;
			}
		}

        #region Notificación

        public static string TituloUnidad { get; set; }

        public static NotificarAccion NotificarAccion { get; set; }

        public static CargarTiposUnidad CargarTiposUnidad { get; set; }

        public static List<TipoUnidad> TiposUnidad { get; set; }

        /// <summary>
        /// Registers the listener for user changes. The unit types are loaded right away, and stay
        /// null if no loader is given; CheckTiposUnidad can load them later.
        /// </summary>
        public static void RegistrarAccion(string tituloUnidad, NotificarAccion notificarAccion, CargarTiposUnidad cargarTiposUnidad)
        {
            TituloUnidad = tituloUnidad;
            NotificarAccion = notificarAccion;
            CargarTiposUnidad = cargarTiposUnidad;
            // With a null loader this sets TiposUnidad to null instead of keeping an earlier list.
            TiposUnidad = CargarTiposUnidad?.Invoke();
        }

        #endregion

        //constructor de la clase
        public BUsuarios()
        {
		
		}


		/// <summary>
		/// metodo encargado de actualizar el estado de un usuario a eliminado
		/// </summary>
		/// <param name="idUsuario">identificador del usuario a eliminar</param>
		public void eliminarUsuario(int idUsuario, int userId)
		{
			// Reads the login and deletes the user in one batch, then writes the audit entry and
			// notifies listeners.
			Conexion = CConexion.conexion();
			SqlCommand command = new SqlCommand();
			command.Connection = Conexion;
			try
			{
				Conexion.Open();
                // The login is read before the deletes so the audit entry can still name the user.
                // Group links are deleted before the user row. The last SELECT always returns one
                // row, so Rows[0] is present even for an unknown id; the login is then NULL and
                // ToString() gives an empty string.
                string login = CSql.Select(new SqlCommand(@"
                    declare @login varchar(50)
                    select @login=usu_login from SEG_USU_USUARIO
                    where USU_ID=@usuario
                    delete from SEG_UGR_USUARIOGRUPO
                    where USU_ID=@usuario 
                    delete from SEG_USU_USUARIO 
                    where USU_ID=@usuario
                    select @login as login", Conexion)
                { Parameters = { new SqlParameter("usuario", idUsuario) } }).Rows[0]["login"].ToString();
                // The audit entry and the notification run only after both deletes have succeeded.
                // This batch runs without a transaction.
                CAuditoria.log(EPermiso._4100205, idUsuario.ToString(), login, string.Empty, string.Empty, string.Empty, userId);
                // -1 is passed in the unit slot because the deleted row's unit is not read.
                NotificarAccion?.Invoke(UsuarioAcciones.Eliminar, idUsuario, -1);
            }
			catch (Exception ex)
			{
				// Only the message of the inner exception is kept, not the exception itself.
				throw new Exception("Error al eliminar un usuario: " + ex.Message);
			}
			finally
			{
				Conexion.Close();
			}
		}


		/// <summary>
		/// Actualiza los datos de un usuario existente en la bd
		/// </summary>
		/// <param name="usuarioId">id de usuario a actualizar</param>
		/// <param name="login">login</param>
		/// <param name="nombre">nombres (info del usuario)</param>
		/// <param name="password">contraseña</param>
		/// <param name="unidad">unidad de origen del usuario</param>
		/// <param name="grupos">listado de grupos donde va a estar accesible el usuario</param>
		/// <param name="activo">estado 1 activo, 0 no activo</param>
		/// <param name="userId">id de usuario  de autenticacion</param>
		public void actualizarUsuario(int usuarioId, string login, string nombre, string password, int unidad, int activo, List<int> grupos, int userId)
		{
			// Email, mobile, cargo, documento and municipio are passed as null. The null documento
			// leaves the stored value in place, and the null municipio is stored as "00000".
			actualizarUsuario(usuarioId, login, nombre, password, null, null, null, unidad, null, activo, grupos, userId, 0, null);
		}


		/// <summary>
		/// Actualiza los datos de un usuario existente en la bd
		/// </summary>
		/// <param name="usuarioId">id de usuario a actualizar</param>
		/// <param name="login">login</param>
		/// <param name="nombre">nombres (info del usuario)</param>
		/// <param name="password">contraseña</param>
		/// <param name="email">correo electrónico</param>
		/// <param name="cargo">cargo</param>
		/// <param name="unidad">unidad de origen del usuario</param>
		/// <param name="grupos">listado de grupos donde va a estar accesible el usuario</param>
		/// <param name="activo">estado 1 activo, 0 no activo</param>
		/// <param name="userId">id de usuario  de autenticacion</param>
		public void actualizarUsuario(int usuarioId, string login, string nombre, string password, string email, string cargo, int unidad, int activo, List<int> grupos, int userId)
		{
			// The null documento keeps the stored value, and the null municipio becomes "00000".
			actualizarUsuario(usuarioId, login, nombre, password, email, null, cargo, unidad, null, activo, grupos, userId, 0, null);
		}


		/// <summary>
		/// Actualiza los datos de un usuario existente en la bd
		/// </summary>
		/// <param name="usuarioId">id de usuario a actualizar</param>
		/// <param name="login">login</param>
		/// <param name="nombre">nombres (info del usuario)</param>
		/// <param name="password">contraseña</param>
		/// <param name="email">correo electrónico</param>
		/// <param name="cargo">cargo</param>
		/// <param name="unidad">unidad de origen del usuario</param>
		/// <param name="grupos">listado de grupos donde va a estar accesible el usuario</param>
		/// <param name="activo">estado 1 activo, 0 no activo</param>
		/// <param name="userId">id de usuario  de autenticacion</param>
		public void actualizarUsuario(int usuarioId, string login, string nombre, string password, string email, string movil, string cargo, int unidad, string documento, int activo, List<int> grupos, int userId, int origen)
		{
			actualizarUsuario(usuarioId, login, nombre, password, email, movil, cargo, unidad, documento, activo, grupos, userId, origen, null);
		}


		/// <summary>
		/// Actualiza los datos de un usuario existente en la bd
		/// </summary>
		/// <param name="usuarioId">id de usuario a actualizar</param>
		/// <param name="login">login</param>
		/// <param name="nombre">nombres (info del usuario)</param>
		/// <param name="password">contraseña</param>
		/// <param name="email">correo electrónico</param>
		/// <param name="cargo">cargo</param>
		/// <param name="unidad">unidad de origen del usuario</param>
		/// <param name="grupos">listado de grupos donde va a estar accesible el usuario</param>
		/// <param name="activo">estado 1 activo, 0 no activo</param>
		/// <param name="userId">id de usuario  de autenticacion</param>
		/// <param name="municipioId">municipio del usuario</param>
		public void actualizarUsuario(int usuarioId, string login, string nombre, string password, string email, string movil, string cargo, int unidad, string documento, int activo, List<int> grupos, int userId, int origen, string municipioId)
		{
            // An empty or null password means "keep the current one": nothing is checked or
            // encrypted here, and the UPDATE's isnull keeps USU_PASSWORD. A non-empty password is
            // checked by esPasswordSeguro and encrypted before anything touches the database.
            if (!string.IsNullOrEmpty(password))
            {
                CUsuario.esPasswordSeguro(password);
                password = CCryptor.Encrypt(password, CSeguridad.key);
            }

			//verificar primero que no exista el usuario como tal
			CUsuario objUsuario = new CUsuario();
			//si el usuario ya existe en la bd 
			if (objUsuario.validarUsuario(login, string.Empty, string.Empty, usuarioId)>0)
			{
				throw new Exception(string.Format("El usuario {0} ya existe", login));
			}
			//validar el correo ingresado
			if (email != string.Empty)
			{
				if (objUsuario.validarUsuario(string.Empty, email, string.Empty, usuarioId) > 0)
				{
					throw new Exception(string.Format("Ya existe un usuario con el correo {0}", email));
				}
			}
			//validar el movil ingresado
			if (movil != string.Empty)
			{
				if (objUsuario.validarUsuario(string.Empty, string.Empty, movil, usuarioId) > 0)
				{
					throw new Exception(string.Format("Ya existe un usuario con el móvil {0}", movil));
				}
			}

			// The user row and the full set of group links change in one transaction, so a failure
			// part way never leaves the groups half replaced.
			Conexion = CConexion.conexion();
			Conexion.Open();
			SqlTransaction transaction = Conexion.BeginTransaction();
			SqlCommand command = new SqlCommand()
			{
				Transaction = transaction,
				Connection = Conexion
			};
			try
			{
				// USU_PASSWORD and USU_DOCUMENTO use isnull, so a NULL parameter keeps the stored
				// value. The other columns are overwritten even with NULL; for example, email and
				// cargo are always overwritten.
				string query = @"UPDATE SEG_USU_USUARIO SET  USU_LOGIN=@login
                                    , USU_NOMBRES=@nombres
                                    , USU_PASSWORD=isnull(@password, USU_PASSWORD)
                                    , USU_ACTIVO=@activo
                                    , USU_UNIDAD = @unidad, USU_EMAIL = @email, USU_MOVIL = @movil
                                    , USU_CARGO = @cargo, UOR_ID=@origen
                                    , USU_DOCUMENTO=isnull(@documento, USU_DOCUMENTO)
                                    , USU_MUNID=@municipio

                                    WHERE USU_ID= @usuario ";
				command.CommandText = query;
				command.CommandType = CommandType.Text;
                // An empty or null municipio is stored as "00000", the same default crearUsuario
                // uses.
                municipioId = string.IsNullOrEmpty(municipioId) ? "00000" : municipioId;

                command.Parameters.Add(new SqlParameter("@login", login));
				command.Parameters.Add(new SqlParameter("@nombres", nombre));
				// An encrypted password is sent as-is; an empty one becomes DBNull so the isnull
				// above keeps the old hash.
				command.Parameters.Add(new SqlParameter("@password", string.IsNullOrEmpty(password) ? DBNull.Value : (object)password));
				command.Parameters.Add(new SqlParameter("@activo", activo));
				command.Parameters.Add(new SqlParameter("@unidad", unidad));
				command.Parameters.Add(new SqlParameter("@usuario", usuarioId));
				command.Parameters.Add(new SqlParameter("@email", email ?? (object)DBNull.Value));
				command.Parameters.Add(new SqlParameter("@movil", movil ?? (object)DBNull.Value));
				command.Parameters.Add(new SqlParameter("@cargo", cargo ?? (object)DBNull.Value));
				command.Parameters.Add(new SqlParameter("@origen", origen));
				command.Parameters.Add(new SqlParameter("@documento", string.IsNullOrEmpty(documento) ? DBNull.Value : (object)documento));
                command.Parameters.Add(new SqlParameter("@municipio", municipioId));
                command.ExecuteNonQuery();
				// The command is reused, so the parameters must be cleared before each new
				// statement, or the same names would be added twice.
				command.Parameters.Clear();
				//eliminar todos los grupos del usuario que se esta actualizando
				command.CommandText = "DELETE FROM SEG_UGR_USUARIOGRUPO WHERE USU_ID = @usuario";
				command.Parameters.Add(new SqlParameter("@usuario", usuarioId));
				command.ExecuteNonQuery();

				if (grupos.Count > 0)
				{
					foreach (int grupo in grupos)
					{
						command.Parameters.Clear();
						string strQuery = "INSERT INTO SEG_UGR_USUARIOGRUPO (USU_ID,GRU_ID) VALUES(@usu,@gru)";
						command.CommandText = strQuery;
						command.CommandType = CommandType.Text;
						command.Parameters.Add(new SqlParameter("@usu", usuarioId));
						command.Parameters.Add(new SqlParameter("@gru", grupo));
						command.ExecuteNonQuery();
					}

				}
				// The audit entry is written before the commit, so an exception from it lands in
				// the catch and rolls back the update, as in crearUsuario.
                CAuditoria.log(EPermiso._4100203, usuarioId.ToString(), login, string.Empty, string.Empty, string.Empty, userId);
				transaction.Commit();
                NotificarAccion?.Invoke(UsuarioAcciones.Actualizar, usuarioId, unidad);
            }
			catch (Exception ex)
			{
                // The rollback error is swallowed so the caller sees the original failure, wrapped
                // as the inner exception.
                try
                {
                    transaction.Rollback();
                }
                catch
                {

                }
                throw new Exception("Error al actualizar un usuario ", ex);
			}
			finally
			{
				Conexion.Close();
			}
		}


		/// <summary>
		/// Ingresar un nuevo usuario al sistema
		/// </summary>
		/// <param name="login">login</param>
		/// <param name="nombre">nombres (info del usuario)</param>
		/// <param name="password">contraseña</param>
		/// <param name="email">correo electrónico</param>
		/// <param name="cargo">cargo</param>
		/// <param name="unidad">unidad de origen del usuario</param>
		/// <param name="grupos">listado de grupos donde va a estar accesible el usuario</param>
		/// <param name="activo">estado 1 activo, 0 no activo</param>
		/// <param name="userId">id de usuario  de autenticacion</param>
		public int crearUsuario(string login, string nombre, string password, string email, string cargo, int unidad, int activo, List<int> grupos, int userId)
		{
			// Empty campoVerificacion and documento are stored as NULL further down.
			return crearUsuario(login, nombre, password, email, cargo, unidad, activo, grupos, userId, string.Empty, string.Empty);
		}


		/// <summary>
		/// Ingresar un nuevo usuario al sistema
		/// </summary>
		/// <param name="login">login</param>
		/// <param name="nombre">nombres (info del usuario)</param>
		/// <param name="password">contraseña</param>
		/// <param name="email">correo electrónico</param>
		/// <param name="cargo">cargo</param>
		/// <param name="unidad">unidad de origen del usuario</param>
		/// <param name="grupos">listado de grupos donde va a estar accesible el usuario</param>
		/// <param name="activo">estado 1 activo, 0 no activo</param>
		/// <param name="userId">id de usuario  de autenticacion</param>
		/// <param name="campoVerificacion">código de autorización del formulario de registro</param>
		public int crearUsuario(string login, string nombre, string password, string email, string cargo, int unidad, int activo, List<int> grupos, int userId, string campoVerificacion, string documento)
		{
			// A password is always generated on this path, so the password argument is replaced.
			return crearUsuario(login, nombre, password, email, null, cargo, unidad, activo, grupos, userId, campoVerificacion, documento, 0, true, null);
		}


		/// <summary>
		/// Ingresar un nuevo usuario al sistema
		/// </summary>
		/// <param name="login">login</param>
		/// <param name="nombre">nombres (info del usuario)</param>
		/// <param name="password">contraseña</param>
		/// <param name="unidad">unidad de origen del usuario</param>
		/// <param name="grupos">listado de grupos donde va a estar accesible el usuario</param>
		/// <param name="activo">estado 1 activo, 0 no activo</param>
		/// <param name="userId">id de usuario  de autenticacion</param>
		public int crearUsuario(string login, string nombre, string password, int unidad, int activo, List<int> grupos, int userId)
		{
			// Email and cargo are null here; a null email still goes through the email duplicate
			// check.
			return crearUsuario(login, nombre, password, null, null, unidad, activo, grupos, userId);
		}

        /// <summary>
        /// Ingresar un nuevo usuario al sistema
        /// </summary>
        /// <param name="login">login</param>
        /// <param name="nombre">nombres (info del usuario)</param>
        /// <param name="password">contraseña</param>
        /// <param name="email">correo electrónico</param>
        /// <param name="cargo">cargo</param>
        /// <param name="movil">número movil</param>
        /// <param name="unidad">unidad de origen del usuario</param>
        /// <param name="grupos">listado de grupos donde va a estar accesible el usuario</param>
        /// <param name="activo">estado 1 activo, 0 no activo</param>
        /// <param name="userId">id de usuario  de autenticacion</param>
        /// <param name="campoVerificacion">código de autorización del formulario de registro</param>
        public int crearUsuario(string login, string nombre, string password, string email, string movil, string cargo, int unidad, int activo, List<int> grupos, int userId, string campoVerificacion, string documento, int origen, bool generarPassword = true)
        {
            // The municipio is left null and becomes "00000" in the full overload.
            return crearUsuario(login, nombre, password, email, movil, cargo, unidad, activo, grupos, userId, campoVerificacion, documento, origen, generarPassword, null);
        }

        /// <summary>
        /// Ingresar un nuevo usuario al sistema
        /// </summary>
        /// <param name="login">login</param>
        /// <param name="nombre">nombres (info del usuario)</param>
        /// <param name="password">contraseña</param>
        /// <param name="email">correo electrónico</param>
        /// <param name="cargo">cargo</param>
        /// <param name="movil">número movil</param>
        /// <param name="unidad">unidad de origen del usuario</param>
        /// <param name="grupos">listado de grupos donde va a estar accesible el usuario</param>
        /// <param name="activo">estado 1 activo, 0 no activo</param>
        /// <param name="userId">id de usuario  de autenticacion</param>
        /// <param name="campoVerificacion">código de autorización del formulario de registro</param>
        public int crearUsuario(string login, string nombre, string password, string email, string movil, string cargo, int unidad, int activo, List<int> grupos, int userId, string campoVerificacion, string documento, int origen, bool generarPassword = true, string municipioId = "00000" )
		{
			// When generarPassword is true, the caller's password is discarded and an 8-character
			// one is used, with upper case, lower case and digits and no special characters.
			if (generarPassword)
				password = passwordAutomatico(8, true, true, true, false);

            // Both generated and supplied passwords go through the strength check, and only the
            // encrypted value is stored.
            CUsuario.esPasswordSeguro(password);
            password = CCryptor.Encrypt(password, CSeguridad.key);

            //verificar primero que no exista el usuario como tal
            CUsuario objUsuario = new CUsuario();
			//si el usuario ya existe en la bd 
			if (objUsuario.validarUsuario(login, string.Empty, string.Empty)>0)
			{
				throw new Exception(string.Format("El usuario {0} ya existe", login));
			}
			//validar el correo ingresado
			if (email != string.Empty)
			{
				if (objUsuario.validarUsuario(string.Empty, email, string.Empty) > 0)
				{
					throw new Exception(string.Format("Ya existe un usuario con el correo {0}", email));
				}
			}
			//validar el movil ingresado
			if (movil != string.Empty)
			{
				if (objUsuario.validarUsuario(string.Empty, string.Empty, movil) > 0)
				{
					throw new Exception(string.Format("Ya existe un usuario con el móvil {0}", movil));
				}
			}

			int idUsuario = 0;
			Conexion = CConexion.conexion();
			Conexion.Open();
			//creando un comando para que la transacion sea posible
			SqlTransaction transaccion = Conexion.BeginTransaction();
			string query = @"
                INSERT INTO SEG_USU_USUARIO(USU_LOGIN, USU_PASSWORD, USU_ACTIVO
                ,USU_NOMBRES, USU_UNIDAD, USU_EMAIL, USU_MOVIL, USU_CARGO, USU_DOCUMENTO, USU_CAMPOVERIFICACION
                ,UOR_ID, USU_MUNID
                )
                VALUES(@login,@password,@estado,@nombres,@unidad,@email,@movil,@cargo,@documento,@campoVerificacion
                ,@origen,@municipio
                ) select scope_identity()";
			SqlCommand command = new SqlCommand() { Connection = Conexion, Transaction = transaccion };
			try
			{
                municipioId = string.IsNullOrEmpty(municipioId) ? "00000" : municipioId;

                command.CommandType = CommandType.Text;
				command.CommandText = query;
				command.Parameters.Add(new SqlParameter("@login", login));
				command.Parameters.Add(new SqlParameter("@password", password));
				command.Parameters.Add(new SqlParameter("@estado", activo));
				command.Parameters.Add(new SqlParameter("@nombres", nombre));
				command.Parameters.Add(new SqlParameter("@unidad", unidad));
				command.Parameters.Add(new SqlParameter("@email", email ?? (object)DBNull.Value));
				command.Parameters.Add(new SqlParameter("@movil", movil ?? (object)DBNull.Value));
				command.Parameters.Add(new SqlParameter("@cargo", cargo ?? (object)DBNull.Value));
				command.Parameters.Add(new SqlParameter("@documento", string.IsNullOrEmpty(documento) ? DBNull.Value : (object)documento));
				command.Parameters.Add(new SqlParameter("@campoVerificacion", string.IsNullOrEmpty(campoVerificacion) ? DBNull.Value : (object)campoVerificacion));
				command.Parameters.Add(new SqlParameter("@origen", origen));
				command.Parameters.Add(new SqlParameter("@municipio", municipioId));
                // The returned value is a decimal, so it is converted to int.
                idUsuario = Convert.ToInt32(CSql.Select(command).Rows[0][0]);
				//codigo inserta los permisos de grupo
				if (grupos.Count > 0)
				{

					// Each group gets its own insert on the same command and transaction, with
					// typed Int parameters. A group listed twice is inserted twice.
					string strQuery = "INSERT INTO SEG_UGR_USUARIOGRUPO (USU_ID,GRU_ID) VALUES(@usuario,@grupo)";
					foreach (int grupo in grupos)
					{
						command.Parameters.Clear();
						command.CommandText = strQuery;
						command.CommandType = CommandType.Text;
						SqlParameter parametroUsuario = new SqlParameter("@usuario", SqlDbType.Int);
						SqlParameter parametroGrupo = new SqlParameter("@grupo", SqlDbType.Int);
						parametroUsuario.Value = idUsuario;
						parametroGrupo.Value = grupo;
						command.Parameters.Add(parametroUsuario);
						command.Parameters.Add(parametroGrupo);
						command.ExecuteNonQuery();
					}
				}

                // The audit entry is written before the commit, so an exception from it lands in
                // the catch and rolls back the new user. The origen is recorded in the entry.
                CAuditoria.log(EPermiso._4100202, idUsuario.ToString(), login, origen.ToString(), string.Empty, string.Empty, userId);
                transaccion.Commit();
                // Listeners are told only after the commit, so they never see a user that was
                // rolled back.
                NotificarAccion?.Invoke(UsuarioAcciones.Crear, idUsuario, unidad);
            }
			catch (Exception ex)
			{
                try
                {
                    transaccion.Rollback();
                }
                catch
                {

                }
                throw new Exception("Error al ingresar el usuario ", ex);
			}
			finally
			{
				Conexion.Close();
			}


			// Stays 0 only if an exception was thrown, and that exception leaves the method before
			// this return.
			return idUsuario;
		}

		/// <summary>
		/// Builds a random password of exactly longitud characters from the enabled classes,
		/// repeating until every enabled class appears at least once. At least one flag must be
		/// true, or no character is ever accepted.
		/// </summary>
		protected string passwordAutomatico(int longitud, bool mayuscula, bool minuscula, bool digtos, bool especiales)
		{

			bool password_ok;
			string password;
			do
			{
				bool mayusculas = false;
				bool minusculas = false;
				bool numeros = false;
				bool otros = false;
				password = string.Empty;
				int num_letra;
				for (int i = 0; i < longitud; i++)
				{
					num_letra = 0;
					// Each character first picks one of four classes with equal odds, from the
					// cryptographic generator. If the class is disabled, num_letra stays 0 and the
					// slot is retried.
					switch (RandomNumberGenerator.GetInt32(4))
					{
						// GetInt32's upper bound is exclusive: 65 + [0,26) gives 'A'..'Z', and 97
						// + [0,26) below gives 'a'..'z'.
						case 0: if (mayuscula) { num_letra = 65 + RandomNumberGenerator.GetInt32(91 - 65); mayusculas = true; } break;
						case 1: if (minuscula) { num_letra = 97 + RandomNumberGenerator.GetInt32(123 - 97); minusculas = true; } break;
						// 48 + [0,10) gives '0'..'9'.
						case 2: if (digtos) { num_letra = 48 + RandomNumberGenerator.GetInt32(58 - 48); numeros = true; } break;
						case 3:
							if (especiales)
							{
								// 33 printable non-alphanumeric ASCII codes are mapped: 0..15
								// become 32..47, 16..22 become 58..64, 23..28 become 91..96, and
								// 29..32 become 123..126. The space (32) is included.
								num_letra = RandomNumberGenerator.GetInt32(33);
								if (num_letra < 16) num_letra += 32;
								else if (num_letra < 23) num_letra += 42;
								else if (num_letra < 29) num_letra += 68;
								else num_letra += 94;
								otros = true;
							}
							break;
						default: break;
					}
					// 0 marks "no character produced"; i-- repeats this position so the length
					// stays exact.
					if (num_letra != 0)
					{
						password = password + ((char)num_letra);
					}
					else
					{
						i--;
					}
				}
				//comprobamos que la contraseña cumpla los requisitos
				if ((password.Length == longitud) && !(mayuscula && !mayusculas) && !(minuscula && !minusculas) && !(digtos && !numeros) && !(especiales && !otros))
				{
					password_ok = true;
				}
				else
				{
					password_ok = false;
				}
			} while (!password_ok);
			return password;
		}


		/// <summary>
		/// Obtener la información del usuario por su campo de verificación
		/// </summary>
		/// <param name="codigoVerificacion">código de verificación para consultar datos de usuario</param>
		/// <returns>resultado de la consulta</returns>
		public DataTable leerUsuarioPorCampoVertificacion(string codigoVerificacion)
		{
			// The lookup by verification code returns a DataTable that is empty when no row
			// matches.
			Conexion = CConexion.conexion();
			DataTable dtDatosUsuario = new DataTable();
			string query = @"
                SELECT 
                    USU_ID
                    , USU_LOGIN
                    , USU_PASSWORD
                    , USU_ACTIVO
                    , USU_NOMBRES
                    , USU_UNIDAD
                    , USU_DOCUMENTO
                    , USU_EMAIL
                    , USU_MOVIL
                    , USU_CARGO
                    , USU_CAMPOVERIFICACION
                    , UOR.UOR_ID
                    , ISNULL(UOR.UOR_INTERNO,1) AS UOR_INTERNO
                    , ISNULL(UOR.UOR_EXTERNO,1) AS UOR_EXTERNO
                    , ISNULL(UOR.UOR_PUBLICO,1) AS UOR_PUBLICO 
                FROM SEG_USU_USUARIO  USU
                LEFT JOIN SEG_UOR_USUARIOORIGEN UOR
                    ON USU.UOR_ID = UOR.UOR_ID
                WHERE USU_CAMPOVERIFICACION=@campoVerificacion";
			try
			{
				SqlCommand comando = new SqlCommand();
				comando.CommandText = query;
				comando.CommandType = CommandType.Text;
				comando.Connection = Conexion;
				// The parameter is typed varchar(20); longer codes are cut to that size.
				SqlParameter parametroCampoVerificacion = new SqlParameter("@campoVerificacion", SqlDbType.VarChar, 20);
				parametroCampoVerificacion.Value = codigoVerificacion;
				comando.Parameters.Add(parametroCampoVerificacion);
				SqlDataAdapter adaptador = new SqlDataAdapter(comando);
				adaptador.Fill(dtDatosUsuario);
                // Loads the unit types lazily, once, if they were not loaded at registration.
                CheckTiposUnidad();
            }
			catch (Exception ex)
			{
				throw new Exception("Error al obtener el usuario ", ex);
			}
			finally
			{
				Conexion.Close();
			}
			return dtDatosUsuario;
		}


		/// <summary>
		/// Obtener la información del usuario por su login
		/// </summary>
		/// <param name="login">login para consultar datos de usuario</param>
		/// <returns>resultado de la consulta</returns>
		public DataTable leerUsuarioPorLogin(string login)
		{
			Conexion = CConexion.conexion();
			DataTable dtDatosUsuario = new DataTable();
			string query = @"
                SELECT 
                    USU_ID
                    , USU_LOGIN
                    , USU_PASSWORD
                    , USU_ACTIVO
                    , USU_NOMBRES
                    , USU_UNIDAD
                    , USU_DOCUMENTO
                    , USU_EMAIL
                    , USU_MOVIL
                    , USU_CARGO
                    , USU_DOCUMENTO
                    , UOR.UOR_ID
                    , ISNULL(UOR.UOR_INTERNO,1) AS UOR_INTERNO
                    , ISNULL(UOR.UOR_EXTERNO,1) AS UOR_EXTERNO
                    , ISNULL(UOR.UOR_PUBLICO,1) AS UOR_PUBLICO 
                FROM SEG_USU_USUARIO USU
                LEFT JOIN SEG_UOR_USUARIOORIGEN UOR
                    ON USU.UOR_ID = UOR.UOR_ID
                WHERE USU_LOGIN=@login";
			try
			{
				SqlCommand comando = new SqlCommand();
				comando.CommandText = query;
				comando.CommandType = CommandType.Text;
				comando.Connection = Conexion;
				// The login parameter is typed varchar(50), the same length as the login read in
				// eliminarUsuario.
				SqlParameter parametroLogin = new SqlParameter("@login", SqlDbType.VarChar, 50);
				parametroLogin.Value = login;
				comando.Parameters.Add(parametroLogin);
				SqlDataAdapter adaptador = new SqlDataAdapter(comando);
				adaptador.Fill(dtDatosUsuario);
                CheckTiposUnidad();
            }
			catch (Exception ex)
			{
				throw new Exception("Error al obtener el usuario ", ex);
			}
			finally
			{
				Conexion.Close();
			}
			return dtDatosUsuario;
		}


		/// <summary>
		/// Devuelve los datos de un usuario con el usuario dado
		/// </summary>
		/// <param name="idUsuario">id de usuario al que se le hace la consulta</param>
		/// <returns>resultado de la consulta</returns>
		public DataTable leerUsuario(int idUsuario)
		{
			// Reads one user by id; the result has no rows if the id is unknown.
			DataTable dtDatosUsuario = new DataTable();
			try
			{
				Conexion = CConexion.conexion();
				string query = @"
                SELECT USU_ID
                    , USU_LOGIN
                    , USU_PASSWORD
                    , USU_ACTIVO
                    , USU_NOMBRES
                    , USU_UNIDAD 
                    , USU_DOCUMENTO
                    , USU_EMAIL
                    , USU_MOVIL
                    , USU_CARGO
                    , USU_MUNID
                    , USU.UOR_ID
                    , ISNULL(UOR.UOR_INTERNO,1) AS UOR_INTERNO
                    , ISNULL(UOR.UOR_EXTERNO,1) AS UOR_EXTERNO
                    , ISNULL(UOR.UOR_PUBLICO,1) AS UOR_PUBLICO
                FROM SEG_USU_USUARIO USU
                LEFT JOIN SEG_UOR_USUARIOORIGEN UOR
                    ON USU.UOR_ID = UOR.UOR_ID
                WHERE USU_ID=@usuario";

				SqlCommand comando = new SqlCommand();
				comando.CommandText = query;
				comando.CommandType = CommandType.Text;
				comando.Connection = Conexion;
				// Int parameter; the LEFT JOIN keeps users without an origin, with flags
				// defaulting to 1.
				SqlParameter parametroUsuario = new SqlParameter("@usuario", SqlDbType.Int);
				parametroUsuario.Value = idUsuario;
				comando.Parameters.Add(parametroUsuario);
				SqlDataAdapter adaptador = new SqlDataAdapter(comando);
				adaptador.Fill(dtDatosUsuario);
                CheckTiposUnidad();
            }
			catch (Exception ex)
			{
				throw new Exception("Error al obtener el usuario ", ex);
			}
			finally
			{
				Conexion.Close();
			}
			return dtDatosUsuario;
		}


		/// <summary>
		/// Devuelve los grupos a los que pertenece un usuario
		/// </summary>
		/// <param name="usuario">usuario al que se le consultan los grupos</param>
		/// <returns>datable con los grupos</returns>
		public DataTable leerUsuarioGrupos(long usuario)
		{
			Conexion = CConexion.conexion();
			DataTable dtGruposUsuario = new DataTable();
			string query = "SELECT USU_ID, GRU_ID FROM SEG_UGR_USUARIOGRUPO where USU_ID=@usuario";
			try
			{
				SqlCommand comando = new SqlCommand();
				comando.CommandText = query;
				comando.CommandType = CommandType.Text;
				comando.Connection = Conexion;
				// The long id is sent as SQL Int, so values outside the int range cannot be sent.
				SqlParameter parametroUsuario = new SqlParameter("@usuario", SqlDbType.Int);
				parametroUsuario.Value = usuario;
				comando.Parameters.Add(parametroUsuario);
				SqlDataAdapter adaptador = new SqlDataAdapter(comando);
				adaptador.Fill(dtGruposUsuario);
			}
			catch (Exception ex)
			{
				throw new Exception("Error al obtener los grupos por el usuario especificado", ex);
			}
			finally
			{
				Conexion.Close();
			}

			return dtGruposUsuario;

		}

		/// <summary>
		/// Carga los usuarios según los parámetros de búsqueda suministrados
		/// </summary>
		/// <param name="login">login usuario</param>
		/// <param name="nombres">nombres</param>
		/// <param name="modulos">módulos</param>
		/// <param name="grupos">grupos</param>
		/// <returns>consulta con los usuarios</returns>
		public string buscarUsuariosString(string login, string nombres, List<int> modulos, List<int> grupos)
		{
			// Builds the same search text as buscarUsuarios but does not run it; @login and
			// @nombres stay as parameter names the caller must supply.
			string where = " Where ";
			string query = @"SELECT  Distinct(SEG_USU_USUARIO.USU_ID),SEG_USU_USUARIO.USU_LOGIN
                as Login,SEG_USU_USUARIO.USU_NOMBRES as Nombres,case SEG_USU_USUARIO.USU_ACTIVO when 1 then 'Si' when 0 then 'No' end as Estado 
                FROM ((((( SEG_USU_USUARIO 
                    left outer join SEG_UGR_USUARIOGRUPO  
                        on SEG_USU_USUARIO.USU_ID=SEG_UGR_USUARIOGRUPO.USU_ID)
                    left outer join SEG_GRU_GRUPO  
                        on SEG_GRU_GRUPO.GRU_ID=SEG_UGR_USUARIOGRUPO.GRU_ID)
                    left outer join SEG_PGR_PERMISOGRUPO 
                        on SEG_PGR_PERMISOGRUPO.GRU_ID=SEG_GRU_GRUPO.GRU_ID) 
                    left outer join SEG_OPE_OPERACION 
                        on SEG_OPE_OPERACION.OPE_ID=SEG_PGR_PERMISOGRUPO.OPE_ID)left outer  join SEG_MOD_MODULO on
                SEG_MOD_MODULO.MOD_ID=SEG_OPE_OPERACION.MOD_ID) ";
			if (!string.IsNullOrEmpty(login))
			{
				query += where + " SEG_USU_USUARIO.USU_LOGIN like '%' + @login + '%' ";
				where = " And ";
			}
			if (!string.IsNullOrEmpty(nombres))
			{
				query += where + " SEG_USU_USUARIO.USU_NOMBRES like '%' + @nombres + '%' ";
				where = " And ";
			}
			//si existen módulos
			if (modulos.Count > 0)
			{
				string concatena = where + " (";
				string ultima = "";
				foreach (int mod in modulos)
				{
					if (mod != 0 && mod != -1)
					{
						// The ids are ints, so concatenating them adds only digits and an optional
						// sign to the text.
						query += concatena + " SEG_MOD_MODULO.MOD_ID=" + mod + "  ";
						concatena = " or ";
						ultima = ")";
					}
				}
				query = query + ultima;
				if (ultima != "")
					where = " And ";
			}
			//si existen grupos
			if (grupos.Count > 0)
			{
				string concatenaGrupos = where + " (";
				string ultimaGrupos = "";
				foreach (int gru in grupos)
				{
					if (gru != 0 && gru != -1)
					{
						query += concatenaGrupos + " SEG_GRU_GRUPO.GRU_ID=" + gru + "  ";
						concatenaGrupos = " or ";
						ultimaGrupos = ")";
					}
				}
				query = query + ultimaGrupos;
			}
			return query;
		}



		/// <summary>
		/// Carga los usuarios según los parámetros de búsqueda suministrados
		/// </summary>
		/// <param name="login">login usuario</param>
		/// <param name="nombres">nombres</param>
		/// <param name="modulos">módulos</param>
		/// <param name="grupos">grupos</param>
		/// <returns>consulta con los usuarios</returns>
		public DataTable buscarUsuarios(string login, string nombres, List<int> modulos, List<int> grupos)
		{

			Conexion = CConexion.conexion();
			DataTable dtUsuarios = new DataTable();
			string where = " Where ";
			// The joins reach modules through groups, permissions and operations, so one user can
			// appear on many rows; DISTINCT on the selected columns collapses them. Users without
			// groups are kept by the outer joins, unless a module or group filter is applied.
			string query = @"SELECT Distinct(SEG_USU_USUARIO.USU_ID)
                ,SEG_USU_USUARIO.USU_LOGIN as Login
                ,SEG_USU_USUARIO.USU_NOMBRES as Nombres
                ,case SEG_USU_USUARIO.USU_ACTIVO when 1 then 'Si' when 0 then 'No' end as Estado 
                FROM ((((( SEG_USU_USUARIO 
                    left outer join SEG_UGR_USUARIOGRUPO  
                        on SEG_USU_USUARIO.USU_ID=SEG_UGR_USUARIOGRUPO.USU_ID)
                    left outer join SEG_GRU_GRUPO  
                        on SEG_GRU_GRUPO.GRU_ID=SEG_UGR_USUARIOGRUPO.GRU_ID)
                    left outer join SEG_PGR_PERMISOGRUPO 
                        on SEG_PGR_PERMISOGRUPO.GRU_ID=SEG_GRU_GRUPO.GRU_ID) 
                    left outer join SEG_OPE_OPERACION 
                        on SEG_OPE_OPERACION.OPE_ID=SEG_PGR_PERMISOGRUPO.OPE_ID)
                    left outer  join SEG_MOD_MODULO 
                        on SEG_MOD_MODULO.MOD_ID=SEG_OPE_OPERACION.MOD_ID) ";
			// Login and names are matched as substrings with LIKE, and the values are passed as
			// parameters.
			if (!string.IsNullOrEmpty(login))
			{
				query += where + " SEG_USU_USUARIO.USU_LOGIN like '%' + @login + '%' ";
				where = " And ";
			}
			if (!string.IsNullOrEmpty(nombres))
			{
				query += where + " SEG_USU_USUARIO.USU_NOMBRES like '%' + @nombres + '%' ";
				where = " And ";
			}

			//si existen módulos
			if (modulos.Count > 0)
			{
				string concatena = where + " (";
				string ultima = "";
				foreach (int mod in modulos)
				{
					if (mod != 0 && mod != -1)
					{
						query += concatena + " SEG_MOD_MODULO.MOD_ID=" + mod + "  ";
						concatena = " or ";
						ultima = ")";
					}
				}
				query = query + ultima;
				// where switches to " And " only if at least one module condition was written, so
				// the group filter still starts with Where when no module was kept.
				if (ultima != "")
					where = " And ";
			}
			//si existen grupos
			if (grupos.Count > 0)
			{
				string concatenaGrupos = where + " (";
				string ultimaGrupos = "";
				foreach (int gru in grupos)
				{
					// 0 and -1 are skipped, so a list of only those values adds no filter.
					if (gru != 0 && gru != -1)
					{
						query += concatenaGrupos + " SEG_GRU_GRUPO.GRU_ID=" + gru + "  ";
						concatenaGrupos = " or ";
						ultimaGrupos = ")";
					}
				}
				query = query + ultimaGrupos;
			}

			try
			{
				SqlCommand comandoBuscarUsuarios = new SqlCommand();
				comandoBuscarUsuarios.CommandText = query;
				comandoBuscarUsuarios.CommandType = CommandType.Text;
				comandoBuscarUsuarios.Connection = Conexion;
				// Parameters are added only when their text was added to the query, matching the
				// conditions built above.
				if (!string.IsNullOrEmpty(login))
				{
					SqlParameter parametroLogin = new SqlParameter("@login", SqlDbType.VarChar, 50);
					parametroLogin.Value = login;
					comandoBuscarUsuarios.Parameters.Add(parametroLogin);
				}
				if (!string.IsNullOrEmpty(nombres))
				{
					SqlParameter parametroNombres = new SqlParameter("@nombres", SqlDbType.VarChar, 50);
					parametroNombres.Value = nombres;
					comandoBuscarUsuarios.Parameters.Add(parametroNombres);
				}
				SqlDataAdapter adaptador = new SqlDataAdapter(comandoBuscarUsuarios);
				adaptador.Fill(dtUsuarios);
			}
			catch (Exception ex)
			{
				// Only the message of the inner exception is kept.
				throw new Exception("Error al buscar usuario" + ex.Message);
			}
			finally
			{
				Conexion.Close();
			}
			return dtUsuarios;
		}

        /// <summary>
        /// Runs after each single-user read; the loader is called only while the list is still
        /// null.
        /// </summary>
        private void CheckTiposUnidad()
        {
            if (TiposUnidad == null && CargarTiposUnidad != null) { TiposUnidad = CargarTiposUnidad(); }
        }
	}
}
