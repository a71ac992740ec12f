/*
 * Decides whether an HTTP request may reach its endpoint. Endpoints that allow anonymous access or
 * have no authorize metadata pass at once. All other endpoints need an authenticated user with a
 * name and must pass an IVerifyIP check. Role requirements are then checked as numbered modules
 * ("M") and operations ("O"), either through NEAPIUserManager when one is registered or through
 * the user's role claims. Every failure sets status 401 on the response.
 */
using Comunes.Seguridad.API.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Security.Claims;

namespace Comunes.Seguridad.API.Helpers
{
	public static class NEAuthorizathionHelper
	{
		public static bool CheckEndPoint(HttpContext? context, ILogger? logger)
		{
			// The Authorization header is only used to log whether a token was sent.
			string? authorization = context?.Request?.Headers?.Authorization.FirstOrDefault();
			Endpoint? endpoint = context?.GetEndpoint();
			// A null endpoint, and therefore a null context, also passes: the second condition
			// becomes null == null.
			if ((endpoint != null && endpoint.Metadata?.GetMetadata<IAllowAnonymous>() != null) || endpoint?.Metadata?.GetMetadata<IAuthorizeData>() == null)
			{
				logger?.LogInformation("CheckEndPoint para '{user}' exitoso; validContext={context}; token={validToken}", context?.User?.Identity?.Name ?? "Unknown", context != null, authorization != null);
				return true;
			}
			return false;
		}

		public static bool CheckAuthorization(HttpContext? context, IEnumerable<IAuthorizationRequirement> requirements)
		{
			ILogger<IAuthorizationRequirement>? logger = context?.RequestServices.GetService<ILogger<IAuthorizationRequirement>>();
			string? authorization = context?.Request?.Headers?.Authorization.FirstOrDefault();
			Endpoint? endpoint = context?.GetEndpoint();
			// Same shortcut as CheckEndPoint, so a null context returns true here before the null
			// check below can reject it.
			if ((endpoint != null && endpoint.Metadata?.GetMetadata<IAllowAnonymous>() != null) || endpoint?.Metadata?.GetMetadata<IAuthorizeData>() == null)
			{
				logger?.LogInformation("CheckAuthorization para '{user}' exitoso; validContext={context}; token={validToken}", context?.User?.Identity?.Name ?? "Unknown", context != null, authorization != null);
				return true;
			}
			// A user who is authenticated but has a blank name is rejected just like an anonymous
			// user.
			if (context == null || context.User?.Identity?.IsAuthenticated != true || string.IsNullOrWhiteSpace(context.User?.Identity?.Name))
			{
				if (context != null)
				{
					context.Response.StatusCode = StatusCodes.Status401Unauthorized;
				}
				logger?.LogInformation("CheckAuthorization para '{user}' falló; validContext={context}; token={validToken}", context?.User?.Identity?.Name ?? "Unknown", context != null, authorization != null);
				return false;
			}
			bool authorized = false;
			try
			{
				string? remoteIP = context.Connection.RemoteIpAddress?.ToString();
				ClaimsPrincipal principal = context.User;
				// IVerifyIP decides first; if it fails, the role loop is skipped and the finally
				// block sets 401.
				authorized = context.RequestServices.GetRequiredService<IVerifyIP>().IsAuthorized();
				// When there are no requirements, the IP check alone gives the result.
				if (authorized && requirements.Any())
				{
					NEAPIUserManager? userManager = context.RequestServices.GetService<NEAPIUserManager>();
					// Requirements that are not role requirements leave the result unchanged; the
					// first role requirement that fails returns false at once.
					foreach (IAuthorizationRequirement requirement in requirements)
					{
						if (requirement is RolesAuthorizationRequirement rolesAuthorization)
						{
							// Roles are split by prefix: "M12" gives module 12 and "O7" gives
							// operation 7; a non-numeric suffix is skipped.
							int[] modulos = GetRoles(rolesAuthorization, "M");
							int[] operaciones = GetRoles(rolesAuthorization, "O");
							// Operations are checked only if modules passed or none were listed.
							// For roles "M3" and "O7", both the module and the operation must be
							// allowed. For named roles only, the IP result stands.
							if (modulos.Any())
							{
								// A registered NEAPIUserManager takes precedence over the role
								// claims carried in the principal.
								if (userManager != null)
								{
									authorized = userManager.PermiteModulos(principal.Identity.Name, modulos);
								}
								else
								{
									authorized = principal.Claims.Autorizado("M", modulos);
								}
							}
							if (authorized && operaciones.Any())
							{
								if (userManager != null)
								{
									authorized = userManager.PermiteOperaciones(principal.Identity.Name, operaciones);
								}
								else
								{
									authorized = principal.Claims.Autorizado("O", operaciones);
								}
							}
							if (!authorized)
							{
								logger?.LogInformation("CheckAuthorization falló; modulos={modulos}; operaciones={operaciones}; token={validToken}", modulos, operaciones, authorization != null);
								return false;
							}
						}
						if (!authorized)
						{
							logger?.LogInformation("CheckAuthorization falló; requirements={requirements}; token={validToken}", requirements.Count(), authorization != null);
							return false;
						}
					}
				}
			}
			catch
			{
				throw;
			}
			finally
			{
				// Runs on every exit path, including the early returns inside the loop and any
				// exception thrown before authorized became true.
				if (!authorized)
				{
					context.Response.StatusCode = StatusCodes.Status401Unauthorized;
				}
			}
			logger?.LogInformation("CheckAuthorization para '{user}' ret {authorized} ; validContext={context}; statusCode={statusCode}; token={validToken}", context?.User?.Identity?.Name ?? "Unknown", authorized, context != null, context != null ? context.Response.StatusCode : -1, authorization != null);
			return authorized;
		}

		private static bool Autorizado(this IEnumerable<Claim> claims, string prefix, params int[] roles)
		{
			// Claim "M5" with prefix "M" yields 5; a role whose suffix is not numeric (an ordinary
			// named role such as "Operador") is not a module or operation and is skipped.
			List<int> userRoles = [.. claims.Where(x => x.Type == ClaimTypes.Role).Where(x => x.Value.StartsWith(prefix) && int.TryParse(x.Value[prefix.Length..], out _)).Select(y => int.Parse(y.Value[prefix.Length..]))];
			// Empty user roles or empty requested roles give false. Example: claims "M2" and "M5"
			// checked against modules [5, 9] pass, because 5 matches.
			return userRoles.Any() && roles.Any() && roles.Any(x => userRoles.Autorizado(x));
		}

		private static bool Autorizado(this IEnumerable<int> roles, int value)
		{
			return roles.Any(x => x == (int)TipoPrivilegio.Todo || x == value);
		}


		private static int[] GetRoles(RolesAuthorizationRequirement rolesAuthorization, string prefix)
		{
			// A named role (not prefix and number) is no module or operation; the framework's own
			// role check decides it.
			return [.. rolesAuthorization.AllowedRoles.Where(x => x.StartsWith(prefix) && int.TryParse(x[prefix.Length..], out _)).Select(y => int.Parse(y[prefix.Length..]))];
		}
	}
}
