/*
 * Declares two authorization requirements, Show404Requirement and NEAuthorizationRequirement,
 * which carries role numbers. The handler overrides HandleAsync so that it runs
 * NEAuthorizathionHelper.CheckAuthorization once over every requirement in the context.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;

namespace Comunes.Seguridad.API.Helpers
{
	internal class Show404Requirement : IAuthorizationRequirement { }

	internal class NEAuthorizationRequirement(params int[] roles) : IAuthorizationRequirement
	{
		public int[] Roles { get; } = roles;
	}

	internal class NEAuthorizationHandler : AuthorizationHandler<NEAuthorizationRequirement>
	{
		public override Task HandleAsync(AuthorizationHandlerContext context)
		{
			if (!NEAuthorizathionHelper.CheckAuthorization(context.Resource as HttpContext, context.Requirements))
			{
				context.Fail();
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// This per-requirement hook does nothing, so this handler never marks a requirement as
		/// succeeded; it can only fail the context.
		/// </summary>
		protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, NEAuthorizationRequirement requirement)
		{
			return Task.CompletedTask;
		}
	}
}
