using Comunes.Seguridad.API.Handlers;
using Comunes.Seguridad.API.Models;
using Comunes.Servicio.Controllers;
using Comunes.Servicio.Extensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Servicios.zalvaZo.Controllers
{
    /// <summary>
    /// Ingreso al sistema y consulta de permisos del usuario del token; el trabajo lo hace ILoginHandler.
    /// </summary>
    [Authorize]
    public class AuthenticateController : NEControllerBase
    {
        private readonly ILoginHandler _loginHandler;

        public AuthenticateController(ILoginHandler loginHandler)
        {
            _loginHandler = loginHandler;
        }

        /// <summary>
        /// 200 con el LoginToken; 401 con clave inválida, 409 con los mensajes del rechazo.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        public IResult Login([FromBody] LoginModel model) => _loginHandler.Login(model).ConvertToResult();

        [HttpPost]
        public IActionResult PermiteModulos([FromBody] int[] modulos) => _loginHandler.PermiteModulos(User.Identity?.Name, modulos);

        [HttpPost]
        public IActionResult PermiteOperaciones([FromBody] int[] operaciones) => _loginHandler.PermiteOperaciones(User.Identity?.Name, operaciones);
    }
}
