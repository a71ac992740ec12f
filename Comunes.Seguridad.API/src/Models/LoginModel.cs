/*
 * Sign-in form data plus session details such as expiration, culture and client IP. In the
 * LoginToken subclass, Guid is the value TokenProvider.SetupTokens stores as its LoginToken.
 */
using System.ComponentModel.DataAnnotations;

namespace Comunes.Seguridad.API.Models
{
    [Serializable]
    public class LoginModel
    {
        [Required(ErrorMessage = "El usuario es obligatorio")]
        public string UserName { get; set; }

        [Required(ErrorMessage = "La clave es obligatoria")]
        [DataType(DataType.Password)]
        public string Password { get; set; }

        public string Guid { get; set; }

        public DateTime Expiration { get; set; }

        public double ExpirationMinutes { get; set; } = -1;

        public string CultureName { get; set; }

        public string UserIP { get; set; }
    }
}
