/*
 * Looks up users of the security database by login and builds the ApplicationUser objects that
 * carry them through ASP.NET Identity. Each public check starts with FindUsers, and a login counts
 * only when exactly one active row matches. Permission IDs come from a raw SQL query over the
 * user's active groups on the EF Core context's own connection. CheckPassword decrypts the stored
 * password and compares it with the one supplied. CreateApplicationUser turns a row plus its
 * permissions into an NEUser snapshot stamped with the caller's IP and UTC times.
 */
using Comunes.Seguridad.API.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using EVDANO.CLib;
using EVDANO.Seguridad.Servicio;
using Seguridad.Data;
using System.Data.Common;

namespace Comunes.Seguridad.API.Helpers
{
    public class NEAPIUserManager : IDisposable
    {
        private readonly ZalvaZoSeguridadContext _securityContext;
        private readonly ILogger<NEAPIUserManager> _logger;
        private readonly IHttpContextAccessor _contextAccessor;

        public NEAPIUserManager(ZalvaZoSeguridadContext securityContext, ILogger<NEAPIUserManager> logger, IHttpContextAccessor contextAccessor)
        {
            _securityContext = securityContext;
            _logger = logger;
            _contextAccessor = contextAccessor;
        }

        /// <summary>
        /// Always returns a user that is not marked authenticated. With exactly one active row it
        /// carries validation code 1 and the user's permissions. Otherwise it holds an empty NEUser
        /// with code 2 for duplicates, or 0 for a missing or inactive login.
        /// </summary>
        public ApplicationUser FindByName(string userName)
        {
            var users = FindUsers(userName);
            return users.Count == 1 && users[0].Activo == true
                ? CreateApplicationUser(users[0], false)
                : new ApplicationUser(userName, new NEUser(), users.Count > 1 ? 2 : 0);
        }

        /// <summary>
        /// Three outcomes are possible. A missing, inactive or duplicated login gives an
        /// ApplicationUser with code 0 or 2. A wrong password or an unreadable stored value gives
        /// null. A match gives an authenticated user with code 1, so callers must check both null
        /// and ValidarUsuario.
        /// </summary>
        public ApplicationUser? CheckPassword(string userName, string password)
        {
            var users = FindUsers(userName);
            if (users.Count != 1 || users[0].Activo != true)
            {
                _logger.LogWarning("Login rejected for missing, inactive, or duplicate user {UserName}", userName);
                return new ApplicationUser(userName, new NEUser(), users.Count > 1 ? 2 : 0);
            }

            var usuario = users[0];
            try
            {
                // The comparison is ordinal, so case and every character must match. An exception
                // from decryption is treated as a failed check and is not propagated.
                if (!string.Equals(CCryptor.Decrypt(usuario.Password, CSeguridad.key), password, StringComparison.Ordinal))
                {
                    _logger.LogWarning("Invalid password for user {UserName}", userName);
                    return null;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not decrypt the stored password for user {UserName}", userName);
                return null;
            }

            _logger.LogInformation("CheckPassword for user {UserName} was OK", userName);
            return CreateApplicationUser(usuario, true);
        }

        public bool VerifyUser(string userName)
        {
            var users = FindUsers(userName);
            return users.Count == 1 && users[0].Activo == true;
        }

        /// <summary>
        /// Only rejects a null or empty name, with no database lookup.
        /// </summary>
        public bool IsAuthorized(string userName)
        {
            _logger.LogDebug("Verificando usuario; userName={userName}", userName);
            if (string.IsNullOrEmpty(userName))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// True when at least one given module ID is among the user's. A blank login, a null array,
        /// an empty array, or a missing, inactive or duplicated user gives false. Example: user
        /// modules {3, 7} and modulos [7, 9] share 7, so the result is true.
        /// </summary>
        public bool PermiteModulos(string loginName, int[] modulos)
        {
            if (string.IsNullOrWhiteSpace(loginName) || modulos == null)
            {
                _logger.LogWarning("loginName {loginName} o modulos {modulos} inválidas", loginName, modulos);
                return false;
            }
            var users = FindUsers(loginName);
            if (users.Count == 1 && users[0].Activo == true)
            {
                var permitted = GetPermissionIds(users[0].UsuarioId, "mod_id");
                return permitted.Intersect(modulos).Any();
            }
            return false;
        }

        /// <summary>
        /// Same rules as PermiteModulos, applied to operation IDs.
        /// </summary>
        public bool PermiteOperaciones(string loginName, int[] operaciones)
        {
            if (string.IsNullOrWhiteSpace(loginName) || operaciones == null)
            {
                _logger.LogWarning("loginName {loginName} o operaciones {operaciones} inválidas", loginName, operaciones);
                return false;
            }
            var users = FindUsers(loginName);
            if (users.Count == 1 && users[0].Activo == true)
            {
                var permitted = GetPermissionIds(users[0].UsuarioId, "ope_id");
                return permitted.Intersect(operaciones).Any();
            }
            return false;
        }

        /// <summary>
        /// Take(2) is enough to tell none, one and several matches apart. A blank name returns an
        /// empty list without a query, and AsNoTracking keeps the rows out of the change tracker.
        /// </summary>
        private List<global::Seguridad.Models.POCO.Usuario> FindUsers(string userName)
        {
            return string.IsNullOrWhiteSpace(userName)
                ? []
                : _securityContext.Usuario.AsNoTracking()
                    .Where(usuario => usuario.Login == userName)
                    .Take(2)
                    .ToList();
        }

        /// <summary>
        /// Runs two permission queries. TienePermisos is true when any operation exists, a null
        /// Unidad becomes 0, and IP stays null when there is no current HttpContext.
        /// </summary>
        private ApplicationUser CreateApplicationUser(global::Seguridad.Models.POCO.Usuario usuario, bool authenticated)
        {
            var operations = GetPermissionIds(usuario.UsuarioId, "ope_id");
            var modules = GetPermissionIds(usuario.UsuarioId, "mod_id");

            var neUser = new NEUser
            {
                Id = usuario.UsuarioId,
                Login = usuario.Login,
                Nombres = usuario.Nombres,
                Documento = usuario.Documento,
                Unidad = usuario.Unidad ?? 0,
                EMail = usuario.Email,
                Movil = usuario.Movil,
                IP = _contextAccessor.HttpContext?.Connection.RemoteIpAddress?.ToString(),
                Autenticado = authenticated,
                TienePermisos = operations.Length > 0,
                Operations = [.. operations],
                Modules = [.. modules],
                LoginTime = DateTime.UtcNow,
                LastRequestTime = DateTime.UtcNow
            };

            return new ApplicationUser(usuario.Login, neUser, 1);
        }

        /// <summary>
        /// Only the two known column names are allowed, because the name is spliced into the SQL
        /// text while the user ID travels as a parameter; any other value throws.
        /// </summary>
        private int[] GetPermissionIds(int userId, string idColumn)
        {
            if (idColumn is not ("mod_id" or "ope_id"))
            {
                throw new ArgumentOutOfRangeException(nameof(idColumn));
            }

            var connection = _securityContext.Database.GetDbConnection();
            // The connection is opened here only if it was not already open, and the finally block
            // closes only what was opened here.
            var closeConnection = connection.State != System.Data.ConnectionState.Open;
            if (closeConnection)
            {
                connection.Open();
            }
            try
            {
                using var command = connection.CreateCommand();
                // Both columns are read from ope_Operacion through the user's groups whose
                // gru_activo is 1; DISTINCT drops an ID granted by several groups.
                command.CommandText = $@"SELECT DISTINCT o.{idColumn}
                    FROM dbo.ugr_UsuarioGrupo ug
                    INNER JOIN dbo.gru_Grupo g ON g.gru_id = ug.gru_id
                    INNER JOIN dbo.pgr_PermisoGrupo pg ON pg.gru_id = g.gru_id
                    INNER JOIN dbo.ope_Operacion o ON o.ope_id = pg.ope_id
                    WHERE ug.usu_id = @userId AND g.gru_activo = 1";
                var parameter = command.CreateParameter();
                parameter.ParameterName = "@userId";
                parameter.Value = userId;
                command.Parameters.Add(parameter);

                using var reader = command.ExecuteReader();
                var ids = new List<int>();
                while (reader.Read())
                {
                    ids.Add(reader.GetInt32(0));
                }
                return ids.ToArray();
            }
            finally
            {
                if (closeConnection)
                {
                    connection.Close();
                }
            }
        }

        #region Disposable

        private bool _disposed = false;

        /// <summary>
        /// Only the first call has an effect: it marks the instance disposed and logs on an
        /// explicit call. Nothing held in the fields is disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
                if (disposing)
                {
                    _logger.LogDebug("Dispose NEUserManager");
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
