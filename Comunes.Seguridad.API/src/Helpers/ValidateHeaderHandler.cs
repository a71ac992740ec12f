/*
 * HTTP message handler that puts the current user's JWT in the Authorization header of outgoing
 * requests. When the TokenProvider has no JWT yet, it takes the bearer token already on the
 * request, looks it up in TokensManager and loads the provider with the stored LoginToken or, if
 * none is found, with the raw token. The static SetupRequestHeaders methods apply the same header
 * rules and can also attach a JSON body to POST and PUT requests.
 */
using System.Net.Http.Headers;
using Comunes.Seguridad.API.Models;
using Microsoft.AspNetCore.Components.WebAssembly.Http;
using Microsoft.Extensions.Logging;

namespace Comunes.Seguridad.API.Helpers;

/// <summary>
/// Represents a delegating handler that validates the header of an HTTP request message.
/// </summary>
public class ValidateHeaderHandler(ILogger<ValidateHeaderHandler> logger, TokenProvider tokenProvider, TokensManager tokensManager) : DelegatingHandler
{
    private readonly ILogger<ValidateHeaderHandler> _logger = logger;
    private readonly TokenProvider _tokenProvider = tokenProvider;
    private readonly TokensManager _tokensManager = tokensManager;

    /// <summary>
    /// Sends an HTTP request message and returns a task that represents the asynchronous operation.
    /// </summary>
    /// <param name="requestMessage">The HTTP request message to send.</param>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    protected async override Task<HttpResponseMessage> SendAsync(HttpRequestMessage requestMessage, CancellationToken cancellationToken)
    {
        if (_tokenProvider.JWTToken is null)
        {
            // Parameter is the header value after the scheme, e.g. "abc" from "Bearer abc".
            var token = requestMessage.Headers?.Authorization?.Parameter;
            if (token is not null)
            {
                // FindToken(string) searches only the in-memory sessions, so an unknown token
                // falls through to the raw-token branch below.
                var loginToken = _tokensManager.FindToken(token);
                if (loginToken is not null)
                {
                    _tokenProvider.SetupTokens(loginToken);
                }
                else
                {
                    _tokenProvider.SetupTokens(token, null);
                }
            }
        }
        // The header is added only if the request has none, so a token sent by the caller is kept
        // even when the provider holds a different one.
        SetupRequestHeaders("ValidateHeaderHandler.SendAsync", requestMessage, _tokenProvider.JWTToken, _logger, null);

        var requestResult = await base.SendAsync(requestMessage, cancellationToken);
        _logger.LogDebug("Haciendo requestMessage de tipo {requestMessage} a {url}; statusCode={statusCode}", requestMessage.Method, requestMessage.RequestUri, requestResult.StatusCode);

        return requestResult;
    }

    public static void SetupRequestHeaders(string origin, HttpRequestMessage requestMessage, string? jwtToken, ILogger logger, string? content = null, bool authenticate = true)
    {
        if (authenticate && requestMessage.Headers.Authorization is null)
        {
            if (jwtToken is not null)
            {
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwtToken);
                // Asks the browser's fetch to send credentials such as cookies with the request,
                // in addition to the bearer header.
                requestMessage.SetBrowserRequestCredentials(BrowserRequestCredentials.Include);
            }
            else
            {
                logger?.LogWarning("{origin}: El token es inválido", origin);
            }
        }
        if (content is not null)
        {
            // A body given for GET, DELETE or any other method is ignored.
            if (requestMessage.Method == HttpMethod.Post || requestMessage.Method == HttpMethod.Put)
            {
                requestMessage.Content = new StringContent(content);
                requestMessage.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            }
        }
    }

    public static HttpRequestMessage SetupRequestHeaders(
        HttpMethod httpMethod,
        string requestUri, 
        string? jwtToken, 
        ILogger logger,
        string? content = null, 
        bool authenticate = true)
    {
        HttpRequestMessage requestMessage = new(httpMethod, requestUri);
        SetupRequestHeaders("SetupRequestHeaders", requestMessage, jwtToken, logger, content, authenticate);
        return requestMessage;
    }
}
