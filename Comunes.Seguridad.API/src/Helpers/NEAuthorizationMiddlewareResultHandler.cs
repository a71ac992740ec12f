/*
 * Replaces the default authorization middleware result handler for each request. In Development
 * only, a configuration flag can let a request through when the user is authenticated or
 * authorization already succeeded. Forbidden results caused by Show404Requirement become a 404
 * response. Every other request must pass NEAuthorizathionHelper.CheckAuthorization before the
 * framework's default handling runs.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Comunes.Seguridad.API.Helpers
{
	public class NEAuthorizationMiddlewareResultHandler : IAuthorizationMiddlewareResultHandler
	{
		#region Atributo
		/// <summary>
		/// One default handler per instance; it does the usual challenge, forbid or call to next
		/// once the custom checks have passed.
		/// </summary>
		private readonly AuthorizationMiddlewareResultHandler _defaultHandler = new();
		#endregion Atributo

		public async Task HandleAsync(RequestDelegate next, HttpContext context, AuthorizationPolicy policy, PolicyAuthorizationResult authorizeResult)
		{
			IConfiguration configuration = context.RequestServices.GetRequiredService<IConfiguration>();
			// All three conditions must hold. The flag defaults to false. A bypassed request skips
			// both the 404 rule and the custom check.
			if (context.RequestServices.GetRequiredService<IHostEnvironment>().IsDevelopment() &&
					configuration.GetValue<bool>("Authorization:BypassForTesting", false) &&
					((context.User.Identity?.IsAuthenticated ?? false) || authorizeResult.Succeeded))
			{
				var logger = context.RequestServices.GetRequiredService<ILogger<NEAuthorizationMiddlewareResultHandler>>();
				logger.LogWarning("Authorization checks bypassed for testing in Development; user={User}", context.User.Identity?.Name ?? "Anonymous");
				await next(context);
				return;
			}

			// Show404Requirement is only looked at when the result is Forbidden, so the endpoint
			// answers 404 instead of 403, and next is not called.
			if (authorizeResult.Forbidden && authorizeResult.AuthorizationFailure!.FailedRequirements.OfType<Show404Requirement>().Any())
			{
				context.Response.StatusCode = StatusCodes.Status404NotFound;
				return;
			}

			// On failure the pipeline stops here, and the response keeps the 401 status that
			// CheckAuthorization set.
			if (!NEAuthorizathionHelper.CheckAuthorization(context, policy.Requirements))
			{
				return;
			}

			// Fall back to the default implementation.
			await _defaultHandler.HandleAsync(next, context, policy, authorizeResult);
		}
	}
}
