/*
 * Holds a TokenProvider for this component's subtree and cascades the component to its children.
 * After every render it reads the saved TokenProvider from protected session storage and adopts it
 * if found. Otherwise, if the injected provider already has a JWT, it copies those tokens and
 * saves them. Storage is only touched after rendering, because protected browser storage needs
 * JavaScript interop. SaveChangesAsync keeps the injected provider and storage in step with the
 * current tokens.
 */
using Comunes.Seguridad.API.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace ComponentesComunLib.Components;

public class TokenStateProvider : ComponentBase
{
    /// <summary>
    /// Set in OnInitialized, which runs before the first render, so BuildRenderTree and
    /// OnAfterRenderAsync see it as true.
    /// </summary>
    private bool _isLoaded;
    [Inject]
    private ProtectedSessionStorage ProtectedSessionStore { get; set; }
    [Parameter]
    public RenderFragment ChildContent { get; set; }
    [Inject]
    protected TokenProvider InternalTokenProvider { get; set; }
    [Inject]
    protected ILogger<TokenStateProvider> Logger { get; set; }

    public TokenProvider TokenProvider { get; set; } = new TokenProvider();

    /// <summary>
    /// firstRender is not checked, so storage is read and may be rewritten after every render of
    /// this component.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_isLoaded)
        {
            TokenProvider? storedTokenProvider = null;
            try
            {
                // Success is false when the key is absent, which leaves storedTokenProvider null.
                var token = await ProtectedSessionStore.GetAsync<TokenProvider>("TokenProvider");
                if (token.Success)
                {
                    storedTokenProvider = token.Value;
                }
            }
            catch (CryptographicException ex)
            {
                // This happens when the stored value can no longer be unprotected. Deleting it
                // lets the fallback branch below save a fresh value.
                Logger?.LogWarning(ex, "Could not decrypt saved token state; clearing stale protected session storage");
                await ProtectedSessionStore.DeleteAsync("TokenProvider");
            }

            if (storedTokenProvider is not null)
            {
                // StateHasChanged is not called here, so children receive the new instance only
                // when this component next renders.
                TokenProvider = storedTokenProvider;
            }
            else if (InternalTokenProvider?.JWTToken is not null)
            {
                // Copies into the existing instance instead of replacing it, so children that
                // already hold it see the tokens.
                TokenProvider.JWTToken = InternalTokenProvider.JWTToken;
                TokenProvider.LoginToken = InternalTokenProvider.LoginToken;
                await ProtectedSessionStore.SetAsync("TokenProvider", TokenProvider);
            }
        }
        await base.OnAfterRenderAsync(firstRender);
    }
    protected override void OnInitialized()
    {
        base.OnInitialized();
        _isLoaded = true;
    }
    /// <summary>
    /// A null loginToken skips setup, but the current state is still saved.
    /// </summary>
    public async Task SaveChangesAsync(LoginToken loginToken)
    {
        if (loginToken is not null)
        {
            TokenProvider.SetupTokens(loginToken);
        }
        await SaveChangesAsync(TokenProvider);
    }
    public async Task SaveChangesAsync(TokenProvider tokenProvider)
    {
        // This is a reference comparison. Passing the current instance, or null, keeps it and just
        // saves it.
        if (tokenProvider != TokenProvider && tokenProvider is not null)
        {
            TokenProvider = tokenProvider;
        }

        // Keeps the injected provider in step, so code reading it gets the same tokens as the
        // cascaded one.
        if (InternalTokenProvider is not null)
        {
            InternalTokenProvider.JWTToken = TokenProvider.JWTToken;
            InternalTokenProvider.LoginToken = TokenProvider.LoginToken;
        }

        await ProtectedSessionStore.SetAsync("TokenProvider", TokenProvider);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_isLoaded)
        {
            builder.OpenComponent<CascadingValue<TokenStateProvider>>(0);
            builder.AddComponentParameter(1, "Value", this);
            builder.AddComponentParameter(2, "ChildContent", ChildContent);
            builder.CloseComponent();
        }
        else
        {
            builder.AddMarkupContent(3, "<p>Cargando...</p>");
        }
    }
}
