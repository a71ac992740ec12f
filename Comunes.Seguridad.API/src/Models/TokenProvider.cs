/*
 * Holds the current JWT and login key of a session, and raises OnChange whenever either value
 * actually changes. SetupTokens sets the JWT and then the key, raising up to two events. Setting
 * an equal value raises none, and CleanTokens clears both.
 */
namespace Comunes.Seguridad.API.Models
{
    [Serializable]
    public class TokenProvider
    {
        private string? _jWTToken;
        public string? JWTToken
        {
            get => _jWTToken;
            set
            {
                if (_jWTToken != value)
                {
                    _jWTToken = value;
                    NotifyStateChanged();
                }
            }
        }
        private string? _loginToken;
        public string? LoginToken
        {
            get => _loginToken;
            set
            {
                if (_loginToken != value)
                {
                    _loginToken = value;
                    NotifyStateChanged();
                }
            }
        }

        public event Action? OnChange;

        public void SetupTokens(string jwtToken, string loginToken)
        {
            JWTToken = jwtToken;
            LoginToken = loginToken;
        }

        public void SetupTokens(LoginToken loginToken)
        {
            // A null LoginToken clears both values; LoginToken receives the session Guid, not the
            // JWT.
            JWTToken = loginToken?.Token;
            LoginToken = loginToken?.Guid;
        }
        public void CleanTokens()
        {
            JWTToken = null;
            LoginToken = null;
        }

        private void NotifyStateChanged() => OnChange?.Invoke();
    }
}
