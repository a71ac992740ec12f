/*
 * A login session record: LoginModel data plus the JWT, the session start and the user snapshot.
 * The first Dispose call disposes and drops Usuario. An explicit Dispose then forces two full
 * garbage collections around a wait for finalizers, and later calls do nothing.
 */
namespace Comunes.Seguridad.API.Models
{
    [Serializable]
    public class LoginToken : LoginModel, IDisposable
    {
        public string? Token { get; set; }
        public DateTime SessionStart { get; set; }

        public NEUser? Usuario { get; set; }
        public string? Data { get; set; }

        #region Disposable
        private bool _isDisposed = false;
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                _isDisposed = true;
                Usuario?.Dispose();
                Usuario = null;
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
