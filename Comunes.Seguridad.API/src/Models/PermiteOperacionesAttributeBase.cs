/*
 * An Authorize attribute taking a ready roles string; its Prefix "O" can build one with
 * GetRolesFromParameters, such as "O4,O9".
 */
using Microsoft.AspNetCore.Authorization;

namespace Comunes.Seguridad.API.Models
{
    public class PermiteOperacionesAttributeBase : AuthorizeAttributeBase
    {
        public const string Prefix = "O";

        public PermiteOperacionesAttributeBase(string roles) : base(roles)
        {
        }
    }
}
