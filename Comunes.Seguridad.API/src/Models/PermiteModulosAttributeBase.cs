/*
 * An Authorize attribute taking a ready roles string; its Prefix "M" can build one with
 * GetRolesFromParameters, such as "M3,M7".
 */
using Microsoft.AspNetCore.Authorization;

namespace Comunes.Seguridad.API.Models
{
    public class PermiteModulosAttributeBase : AuthorizeAttributeBase
    {
        public const string Prefix = "M";
        public PermiteModulosAttributeBase(string roles) : base(roles)
        {
        }
    }
}
