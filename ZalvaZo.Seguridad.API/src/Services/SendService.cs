/*
 * Sends HTTP requests to the services at ZalvaZoServices:UrlBase, or to any base address the
 * caller gives, and turns the responses into typed results. The synchronous Send overloads block
 * on the matching SendAsync. The SendAsync overload that takes a base address creates a
 * short-lived HttpClient for that one call. Every path goes through InternalSendAsync, which
 * builds the request with PrepareRequestMessage. OK responses are converted by the type requested,
 * Unauthorized throws, NotFound yields the default value, and any other status throws through
 * EnsureSuccessStatusCode.
 */
using System.Collections.Specialized;
using System.Net;
using System.Web;
using Comunes.Seguridad.API.Helpers;
using Comunes.Seguridad.API.Models;
using Infraestructura;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace ZalvaZo.Seguridad.API.Services;

/// <inheritdoc />
public class SendService : ISendService
{
    private readonly HttpClient _httpClient;
    private readonly IConfiguration _configuration;
    private readonly ILogger<SendService> _logger;
    private readonly TokenProvider _tokenProvider;
    private readonly string _baseAddress;

    public SendService(HttpClient httpClient, IConfiguration configuration, ILogger<SendService> logger, TokenProvider tokenProvider)
    {
        _httpClient = httpClient;
        _configuration = configuration;
        _logger = logger;
        _tokenProvider = tokenProvider;
        _baseAddress = _configuration.GetValue("ZalvaZoServices:UrlBase", "");
        // ReSharper disable once UseObjectOrCollectionInitializer
        _httpClient.DefaultRequestHeaders.Clear();
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "BlazorServer");
        _httpClient.BaseAddress = new Uri(_baseAddress);
        _logger.LogDebug("Creando instancia de SendService; BaseAddress={BaseAddress}; token={validToken}",
            _baseAddress, _tokenProvider?.JWTToken != null);
    }

    /// <inheritdoc />
    public T Send<T>(HttpMethod method, string requestUri, Dictionary<string, object>? parameters = null, string? content = null, bool authenticate = true)
    {
        // The async call runs on the thread pool while this thread blocks. Task.Wait wraps any
        // failure in an AggregateException.
        var task = Task.Run(async () => await SendAsync<T>(method, requestUri, parameters, content, authenticate));
        task.Wait();
        return task.Result;
    }

    /// <inheritdoc />
    public T Send<T>(HttpMethod method, string baseAddress, string requestUri, Dictionary<string, object>? parameters = null,
        string? content = null, bool authenticate = true)
    {
        var task = Task.Run(async () => await SendAsync<T>(method, baseAddress, requestUri, parameters, content, authenticate));
        task.Wait();
        return task.Result;
    }

    /// <inheritdoc />
    public async Task<T> SendAsync<T>(HttpMethod method, string requestUri, Dictionary<string, object>? parameters = null, string? content = null,
        bool authenticate = true)
    {
        return await InternalSendAsync<T>(_httpClient, method, requestUri, parameters, content, authenticate);
    }

    /// <inheritdoc />
    public async Task<T> SendAsync<T>(HttpMethod method, string baseAddress, string requestUri, Dictionary<string, object>? parameters = null,
        string? content = null, bool authenticate = true)
    {
        // The temporary client is disposed when the call finishes; the shared client and its
        // BaseAddress are left untouched.
        using var httpClient = new HttpClient { BaseAddress = new Uri(baseAddress) };
        httpClient.DefaultRequestHeaders.Clear();
        httpClient.DefaultRequestHeaders.Add("User-Agent", "BlazorServer");
        return await InternalSendAsync<T>(httpClient, method, requestUri, parameters, content, authenticate);
    }

    protected async Task<T> InternalSendAsync<T>(HttpClient httpClient, HttpMethod method, string requestUri, Dictionary<string, object>? parameters,
        string? content, bool authenticate)
    {
        try
        {
            _logger?.LogDebug("InternalSendAsync; method={method}; requestUri={requestUri}; token={validToken}",
                method, requestUri, _tokenProvider?.JWTToken != null);
            
            using var requestMessage = PrepareRequestMessage(method, requestUri, parameters, content, authenticate);
            var response = await httpClient.SendAsync(requestMessage);
    
            _logger?.LogDebug("httpClient.SendAsync; method={method}; requestUri={requestUri}; statusCode={statusCode}; response={response}",
                method, requestUri, response.StatusCode, response);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                var type = typeof(T);
                // For bool, true means the status was OK, and the body is not read. A NotFound
                // gives false through the default return below.
                if (type == typeof(bool)) return (T)(object)true;
                // The content stream goes back to the caller unread.
                if (type == typeof(Stream))
                    return await Task.FromResult((T)(object)await response.Content.ReadAsStreamAsync());

                // read the content as string
                var stringContent = await response.Content.ReadAsStringAsync();
                // see if T is a string, and return the string
                if (type == typeof(string)) return (T)(object)stringContent;
    
                // Deserializa la respuesta JSON en el objeto T
                return await Task.FromResult(JsonConvert.DeserializeObject<T>(stringContent)!);
            }
            else if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                _logger?.LogWarning("Unauthorized user; requestUri={requestUri}", requestUri);
                // Unauthorized becomes an exception with a fixed message; the response body is
                // ignored.
                throw new Exception($"Esta operación no está autorizada");
            }
            else if (response.StatusCode != HttpStatusCode.NotFound)
            {
                // Any other failure, such as a server error, reaches the caller as an error;
                // not found stays a missing (default) result.
                response.EnsureSuccessStatusCode();
            }
        }
        catch (Exception ex)
        {
            // ReSharper disable once UseObjectOrCollectionInitializer
            httpClient.DefaultRequestHeaders.Clear();
            httpClient.DefaultRequestHeaders.Add("User-Agent", "BlazorServer");
            // After the reset above, the client holds only User-Agent, as after construction. The
            // exception is logged and rethrown unchanged.
            _logger.LogError(ex, "Exception in SendAsync");
            throw;
        }
        // Reached only for NotFound, e.g. null for reference types, false for bool and 0 for int.
        return default!;
    }

    /// <inheritdoc />
    public HttpRequestMessage PrepareRequestMessage(HttpMethod method, string requestUri, Dictionary<string, object>? parameters = null, string? content = null,
        bool authenticate = true)
    {
        if (parameters?.Count > 0)
        {
            // The collection returned by ParseQueryString URL-encodes when turned into text. For
            // example, {"id":5,"q":"a b"} appends "?id=5&q=a+b".
            NameValueCollection queryString = HttpUtility.ParseQueryString(string.Empty);
            foreach (var parameter in parameters)
                queryString[parameter.Key] = parameter.Value.ToString();
            requestUri += $"?{queryString}";
        }
        var result = new HttpRequestMessage(method, requestUri);

        // Nothing else here sets the body, so the content text is passed on with the current JWT,
        // which may be null, and the authenticate flag.
        ValidateHeaderHandler.SetupRequestHeaders("SendService.PrepareRequestMessage", result, _tokenProvider?.JWTToken, _logger, content, authenticate);
        return result;
    }
}
