/*
 * A serializable snapshot of a user: identity, contact data, session counters, permission IDs, and
 * the validation result set by ApplicationUser (1 for a single match, 2 for duplicates, 0
 * otherwise). Operations and Modules are JsonIgnore, so they are lost whenever the object goes
 * through JSON, as in ApplicationUser.Data. NEAPIUserManager fills it, or FillData does from a
 * CUsuarioEx. Dispose empties the permission lists.
 */
using System.Text.Json.Serialization;

namespace Comunes.Seguridad.API.Models
{
    [Serializable]
    public class NEUser : IDisposable
    {
        [JsonIgnore]
        public List<int>? Operations { get; set; }
        [JsonIgnore]
        public List<int>? Modules { get; set; }

        public string? Nombres { get; set; }
        public string? Documento { get; set; }
        public int Unidad { get; set; }
        public string? EMail { get; set; }
        public string? Movil { get; set; }
        public bool Autenticado { get; set; }
        public int TipoUsuario { get; set; }
        public DateTime LoginTime { get; set; }
        public DateTime LastRequestTime { get; set; }
        public int RequestCount { get; set; }
        public string? IP { get; set; }
        public string? Login { get; set; }
        public int Id { get; set; }
        public bool TienePermisos { get; set; }

        public int ValidarUsuario { get; set; }
        public string? ValidarUsuarioText { get; set; }

        /// <summary>
        /// Calls usuario.FillData first so its Operations and Modules lists reflect the loaded
        /// operaciones and modulos. Those list objects are then shared with the CUsuarioEx, not
        /// copied.
        /// </summary>
        public void FillData(CUsuarioEx usuario)
        {
            usuario.FillData();
            Operations = usuario.Operations;
            Modules = usuario.Modules;
            Nombres = usuario.nombres;
            Documento = usuario.documento;
            Unidad = usuario.unidad;
            EMail = usuario.email;
            Movil = usuario.movil;
            Autenticado = usuario.autenticado;
            TipoUsuario = usuario.tipoUsuario;
            LoginTime = usuario.loginTime;
            LastRequestTime = usuario.lastRequestTime;
            RequestCount = usuario.requestCount;
            IP = usuario.ip;
            Login = usuario.login;
            Id = usuario.id;
            TienePermisos = usuario.tienePermisos;
        }

        #region Disposable
        private bool _isDisposed = false;
        /// <summary>
        /// Clear empties the list objects themselves, which after FillData are also the
        /// CUsuarioEx's lists.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                _isDisposed = true;
                Modules?.Clear();
                Modules = null;
                Operations?.Clear();
                Operations = null;
                if (disposing)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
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
