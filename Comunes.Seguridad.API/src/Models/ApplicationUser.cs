/*
 * An Identity user that carries an NEUser snapshot. The constructor writes the validation code and
 * its message onto the given NEUser and keeps it in Usuario. It stores the object's JSON,
 * compressed with CompressString, in Data; Operations and Modules are JsonIgnore, so Data omits
 * them.
 */
using Comunes.Servicio.Extensions;
using Microsoft.AspNetCore.Identity;
using System.Text.Json;

namespace Comunes.Seguridad.API.Models
{
    [Serializable]
    public class ApplicationUser : IdentityUser
    {
        public NEUser? Usuario { get; set; }
        public string? Data { get; set; }

        public ApplicationUser(string userName, NEUser usuario, int validarUsuario) : base(userName)
        {
            usuario.ValidarUsuario = validarUsuario;
            usuario.ValidarUsuarioText = validarUsuario switch
            {
                1 => string.Empty,
                0 => "El usuario no existe",
                2 => "Hay más de un usuario",
                _ => "Error validando usuario"
            };
            Usuario = usuario;
            Data = JsonSerializer.Serialize(usuario).CompressString();
        }
    }
}
