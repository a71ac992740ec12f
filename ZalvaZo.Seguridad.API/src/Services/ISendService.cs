namespace ZalvaZo.Seguridad.API.Services;

/// <summary>
/// Interface for sending HTTP requests to the API.
/// </summary>
public interface ISendService {
  /// <summary>
  /// Sends an asynchronous HTTP request to the specified URI and returns the response object.
  /// </summary>
  /// <typeparam name="T">The type of the response object.</typeparam>
  /// <param name="method">The HTTP method to use for the request.</param>
  /// <param name="requestUri">The URI to send the request to.</param>
  /// <param name="parameters">Optional request parameters.</param>
  /// <param name="content">Optional request content.</param>
  /// <param name="authenticate">Flag indicating whether to authenticate the request.</param>
  /// <returns>The response object.</returns>
  Task<T> SendAsync<T>(HttpMethod method, string requestUri, Dictionary<string, object>? parameters = null, string? content = null, bool authenticate = true);

  /// <summary>
  /// Sends a synchronous HTTP request and returns the response.
  /// </summary>
  /// <typeparam name="T">The type of the response object.</typeparam>
  /// <param name="method">The HTTP method to use for the request.</param>
  /// <param name="requestUri">The URI to send the request to.</param>
  /// <param name="parameters">Optional parameters to include in the request.</param>
  /// <param name="content">Optional content to include in the request.</param>
  /// <param name="authenticate">Indicates whether to authenticate the request.</param>
  /// <returns>The response object.</returns>
  T Send<T>(HttpMethod method, string requestUri, Dictionary<string, object>? parameters = null, string? content = null, bool authenticate = true);

  /// <summary>
  /// Sends an asynchronous HTTP request to the specified address and returns the response as the specified type.
  /// </summary>
  /// <typeparam name="T">The type of the response.</typeparam>
  /// <param name="method">The HTTP method to use for the request.</param>
  /// <param name="baseAddress">The base address of the server.</param>
  /// <param name="requestUri">The URI of the request.</param>
  /// <param name="parameters">Optional request parameters.</param>
  /// <param name="content">Optional request content.</param>
  /// <param name="authenticate">Indicates whether to authenticate the request.</param>
  /// <returns>The response as the specified type.</returns>
  Task<T> SendAsync<T>(HttpMethod method, string baseAddress, string requestUri, Dictionary<string, object>? parameters = null, string? content = null, bool authenticate = true);

  /// <summary>
  /// Sends a HTTP request to the specified address and returns the response as the specified type.
  /// </summary>
  /// <typeparam name="T">The type of the response.</typeparam>
  /// <param name="method">The HTTP method to use for the request.</param>
  /// <param name="baseAddress">The base address of the server.</param>
  /// <param name="requestUri">The URI of the request.</param>
  /// <param name="parameters">Optional request parameters.</param>
  /// <param name="content">Optional request content.</param>
  /// <param name="authenticate">Whether to authenticate the request.</param>
  /// <returns>The response as the specified type.</returns>
  T Send<T>(HttpMethod method, string baseAddress, string requestUri, Dictionary<string, object>? parameters = null, string? content = null, bool authenticate = true);

  /// <summary>
  /// Prepares an HTTP request message based on the specified parameters.
  /// </summary>
  /// <param name="method">The HTTP method to use for the request.</param>
  /// <param name="requestUri">The URI of the request.</param>
  /// <param name="parameters">Optional parameters to include in the request.</param>
  /// <param name="content">Optional content to include in the request.</param>
  /// <param name="authenticate">Whether to authenticate the request.</param>
  /// <returns>The prepared HTTP request message.</returns>
  HttpRequestMessage PrepareRequestMessage(HttpMethod method, string requestUri, Dictionary<string, object>? parameters = null, string? content = null, bool authenticate = true);
}
