/*
 * Sends anonymous users to the Login page with a full page load, passing the current base-relative
 * path as an escaped returnUrl query value.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;

namespace ZalvaZoWebApp.Components
{
    public partial class RedirectLogin : ComponentBase
    {
        [Inject]
        private ILogger<RedirectLogin> Logger { get; set; }
        [Inject]
        private NavigationManager NavigationManager { get; set; }

        [CascadingParameter]
        public Task<AuthenticationState> StateAuthenticate { get; set; }
             
        protected override async Task OnInitializedAsync()
        {
            // Without a cascaded authentication state, nothing happens.
            if (StateAuthenticate != null)
            {
                var authenticationState = await StateAuthenticate;
                // A missing user, a missing identity or an unauthenticated identity all count as
                // anonymous.
                if (authenticationState?.User?.Identity == null || !authenticationState.User.Identity.IsAuthenticated)
                {
                    var returnUri = NavigationManager.ToBaseRelativePath(NavigationManager.Uri);
                    Logger.LogInformation("RedirectLogin; returnUri={returnUri}", returnUri);
                    var loginBaseUri = NavigationManager.ToAbsoluteUri("Login").ToString();
                    // At the site root returnUri is empty, so no query string is added; orders/5
                    // becomes Login?returnUrl=orders%2F5.
                    var loginUri = string.IsNullOrWhiteSpace(returnUri) ? loginBaseUri : loginBaseUri + "?returnUrl=" + Uri.EscapeDataString(returnUri);
                    NavigationManager.NavigateTo(loginUri, true);
                }
            }
        }
    }
}
