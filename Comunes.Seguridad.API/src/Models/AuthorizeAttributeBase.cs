/*
 * An Authorize attribute whose Roles string is given directly or built from numeric IDs with a
 * prefix; a user in any one listed role passes.
 */
using Microsoft.AspNetCore.Authorization;

namespace Comunes.Seguridad.API.Models
{
    public class AuthorizeAttributeBase : AuthorizeAttribute
    {
        public AuthorizeAttributeBase(string roles)
        {
            Roles = roles;
        }

        public AuthorizeAttributeBase(string prefix, params int[] roles)
        {
            // Example: prefix "M" with 3 and 7 gives "M3, M7".
            Roles = prefix + string.Join($", {prefix}", roles);
        }

        public static string GetRolesFromParameters<T>(string prefix, params T[] values) where T : Enum
        {
            // The same shape without the space: "O" with enum values 4 and 9 gives "O4,O9", and an
            // empty list gives the prefix alone.
            return prefix + string.Join($",{prefix}", values.Select(x => $"{(int)(object)x}"));
        }
    }
}
