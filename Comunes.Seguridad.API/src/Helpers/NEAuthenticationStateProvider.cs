/*
 * Keeps a Blazor Server user's authentication checked on a timer by comparing the security stamp
 * in the principal's claims with the one the identity store returns through UserManager. When the
 * check fails, it removes the login token that TokensManager holds for the current HTTP identity
 * and calls RedirectToLogin. The constructor fixes the timer interval once: the remaining lifetime
 * of that token, or the configured session minutes when there is no usable token. It also listens
 * to AuthenticationStateChanged, so a token left behind after the user becomes unauthenticated is
 * removed; Dispose detaches that handler.
 */
using Comunes.Seguridad.API.Extensions;
using Comunes.Seguridad.API.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Security.Claims;
using System.Security.Principal;

namespace Comunes.Seguridad.API.Helpers
{
	public class NEAuthenticationStateProvider<TUser> : RevalidatingServerAuthenticationStateProvider where TUser : class
	{
		private readonly ILogger<NEAuthenticationStateProvider<TUser>> _logger;
		private readonly IConfiguration _configuration;
		private readonly IServiceScopeFactory _scopeFactory;
		private readonly IHttpContextAccessor _contextAccessor;
		private readonly TokensManager _tokensManager;
		private readonly NavigationManager _navigationManager;
		private readonly IdentityOptions _options;
		/// <summary>
		/// Computed only in the constructor and handed to the base class through
		/// RevalidationInterval, so a token renewed later does not change the timer.
		/// </summary>
		private readonly TimeSpan _revalidationInterval;
		private bool _disposed;

		public NEAuthenticationStateProvider(ILogger<NEAuthenticationStateProvider<TUser>> logger,
			Microsoft.Extensions.Logging.ILoggerFactory loggerFactory,
			IConfiguration configuration,
			IServiceScopeFactory scopeFactory,
			IHttpContextAccessor contextAccessor,
			TokensManager tokensManager,
			NavigationManager navigationManager,
			IOptions<IdentityOptions> optionsAccessor) : base(loggerFactory)
		{
			_logger = logger;
			_configuration = configuration;
			_scopeFactory = scopeFactory;
			_contextAccessor = contextAccessor;
			_tokensManager = tokensManager;
			_navigationManager = navigationManager;
			_options = optionsAccessor.Value;
			LoginToken? loginToken = null;
			// Without an HTTP context or identity no token is looked up, and the interval stays
			// zero until the fallback below.
			if (_contextAccessor.HttpContext?.User?.Identity != null)
			{
				loginToken = _tokensManager.FindToken(_contextAccessor.HttpContext.User.Identity);
			}
			if (loginToken != null)
			{
				// Example: a token expiring at 10:20 UTC, with the provider built at 10:00 UTC,
				// gives a 20-minute interval.
				_revalidationInterval = loginToken.Expiration - DateTime.UtcNow;
			}
			// Task.Delay waits whole milliseconds: a token already expired, or expiring within one
			// millisecond, takes the configured interval as a missing token does.
			if (_revalidationInterval < TimeSpan.FromMilliseconds(1))
			{
				_logger.LogDebug("loginToken is null or expired");
				// The setting is read as minutes; zero or negative values fall back to 30, so 0
				// gives a 30-minute interval.
				double minutos = _configuration.GetValue("Session:ExpireSessionMinutes", 30.0);
				_revalidationInterval = TimeSpan.FromMinutes(minutos > 0 ? minutos : 30.0);
			}
			// Detached in Dispose; the _disposed flag makes sure it is detached only once.
			AuthenticationStateChanged += OnAuthenticationStateChanged;
		}

		/// <summary>
		/// Get the interval at which to revalidate the authentication state.
		/// </summary>
		protected override TimeSpan RevalidationInterval => _revalidationInterval;

		/// <summary>
		/// Validate the authentication state.
		/// </summary>
		protected override async Task<bool> ValidateAuthenticationStateAsync(AuthenticationState authenticationState, CancellationToken cancellationToken)
		{
			// UserManager is resolved from a scope created for this one check, and that scope is
			// disposed in the finally block whatever the result.
			IServiceScope scope = _scopeFactory.CreateScope();
			try
			{
				UserManager<TUser> userManager = scope.ServiceProvider.GetRequiredService<UserManager<TUser>>();
				bool retValue = await ValidateSecurityStampAsync(userManager, authenticationState.User);
				// The name is read only for logging; validation has already finished by this
				// point.
				string? userName = authenticationState?.User?.Identity?.Name;
				_logger.LogInformation("ValidateSecurityStampAsync para el usuario {userName} ret {result}", userName, retValue);
				if (!retValue)
				{
					_logger.LogInformation("ValidateAuthenticationStateAsync: La sesión para el usuario {userName} se ha cerrado, expirado o es inválida", userName);
					// The token is removed before the redirect, so the login flow starts without a
					// stale entry in TokensManager.
					CleanLoginToken();
					_logger.LogInformation("ValidateAuthenticationStateAsync: Redirect to Login");
					_navigationManager.RedirectToLogin(_logger);
				}
				return retValue;
			}
			finally
			{
				// Async disposal is used when the scope supports it, so async-disposable services
				// in it are released correctly.
				if (scope is IAsyncDisposable asyncDisposable)
				{
					await asyncDisposable.DisposeAsync();
				}
				else
				{
					scope.Dispose();
				}
			}
		}

		private void OnAuthenticationStateChanged(Task<AuthenticationState> task)
		{
			IIdentity? identity = task.Result.User.Identity;
			if (identity != null)
			{
				LoginToken? token = _tokensManager.FindToken(identity);
				_logger.LogDebug("AuthenticationStateChanged; IsAuthenticated={IsAuthenticated}; loginToken={loginToken}", identity.IsAuthenticated, token?.Guid ?? "null");
				// Only a token that is still registered for an identity that is no longer
				// authenticated is removed; authenticated states leave tokens in place.
				if (token != null && !identity.IsAuthenticated)
				{
					CleanLoginToken();
				}
			}
		}

		private void CleanLoginToken()
		{
			_logger.LogInformation("Cleaning LoginModel and LoginToken for user {user}", _contextAccessor?.HttpContext?.User?.Identity?.Name);
			// The token removed is the one for the current HTTP context's identity, not the one
			// passed to the caller; with no context or identity nothing is removed.
			if (_contextAccessor?.HttpContext?.User?.Identity != null)
			{
				_tokensManager.RemoveToken(_contextAccessor.HttpContext.User.Identity);
			}
		}

		private async Task<bool> ValidateSecurityStampAsync(UserManager<TUser> userManager, ClaimsPrincipal principal)
		{
			// A missing manager, a manager without login support, or a principal without an
			// identity all fail validation without touching the store.
			if ((userManager == null) || (!userManager.SupportsUserLogin) || principal?.Identity == null)
			{
				return false;
			}

			bool retValue = false;
			TUser? user = await userManager.GetUserAsync(principal);
			if (user == null)
			{
				// the user was deleted/expired
				_logger.LogInformation("ValidateSecurityStampAsync: La sesión se ha cerrado, expirado o es inválida. Usuario={UserName}", principal.Identity.Name);
			}
			else if (!userManager.SupportsUserSecurityStamp)
			{
				// Without security-stamp support, it is enough that the user still exists.
				retValue = true;
			}
			else
			{
				string? principalStamp = principal.FindFirstValue(_options.ClaimsIdentity.SecurityStampClaimType);
				string? userStamp = await userManager.GetSecurityStampAsync(user);
				// Ordinal string equality; if the claim is missing and the store returns null, the
				// stamps count as equal.
				retValue = principalStamp == userStamp;
			}

			if (!retValue)
			{
				_logger.LogInformation("ValidateSecurityStampAsync ret false");
			}

			return retValue;
		}

		/// <summary>
		/// Releases the resources used by the current instance of <see cref="NEAuthenticationStateProvider{TUser}"/>.
		/// </summary>
		/// <param name="disposing"><c>true</c> if explicitly disposing; <c>false</c> if in a finalizer.</param>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			// base.Dispose runs on every call; the flag only guards against detaching the handler
			// twice.
			if (!_disposed)
			{
				_disposed = true;
				AuthenticationStateChanged -= OnAuthenticationStateChanged;
			}
		}
	}
}
