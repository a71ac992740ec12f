/*
 * Base API controller whose actions route as api/{controller}/{action}.
 */
using Microsoft.AspNetCore.Mvc;

namespace Comunes.Servicio.Controllers;

[ApiController]
[Route("api/[controller]/[action]")]
public class NEControllerBase : ControllerBase
{
    public const string ValidIP = nameof(ValidIP);
}
