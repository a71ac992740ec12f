/*
 * Credentials kept under a Guid key in LoginMiddleware.Logins. Both fields are required, with
 * Spanish messages for form validation.
 */
using System.ComponentModel.DataAnnotations;

namespace Comunes.Seguridad.API.Models
{
    public class LoginInfo
    {
        [Required(ErrorMessage = "El usuario es obligatorio")]
        public string UserName { get; set; }

        [Required(ErrorMessage = "La clave es obligatoria")]
        [DataType(DataType.Password)]
        public string Password { get; set; }
    }
}
