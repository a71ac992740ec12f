/*
 * Contract for the login logic: issuing a token from credentials and checking a login's access to
 * module or operation codes.
 */
using Comunes.Seguridad.API.Models;
using Microsoft.AspNetCore.Mvc;

namespace Comunes.Seguridad.API.Handlers
{
    public interface ILoginHandler
    {
       IActionResult Login(LoginModel model);

       IActionResult PermiteModulos(string login, int[] modulos);
       IActionResult PermiteOperaciones(string login, int[] operaciones);
    }
}
