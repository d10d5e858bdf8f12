using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.Options;

namespace JALTENIA.UpdateClient.Service.Http;

/// <summary>
///     A base class for JALTENIA.Net HTTP clients that use HTTP-based API
/// </summary>
public abstract class JalteniaHttpClient : IDisposable
{
    /// <summary>
    /// Not readonly because ReCreateHttpClient swaps it, so HttpClient and BaseUrl always read the
    /// current instance.
    /// </summary>
    private HttpClient _httpClient;
    /// <summary>
    ///     Underlying <see cref="HttpClient"/> that is being used
    /// </summary>
    public HttpClient HttpClient => _httpClient;
    /// <summary>
    /// Static and forwarded, so every client shares the one option set held by JalteniaHttpRequest.
    /// </summary>
    internal static JsonSerializerOptions JsonSerializerOptions => JalteniaHttpRequest.JsonSerializerOptions;
    /// <summary>
    ///     Configures the JSON serializer options used for requests
    /// </summary>
    /// <remarks>
    /// Changes might not be applied if they were performed after some requests were already made
    /// </remarks>
    public static void ConfigureJsonSerializer(JsonSerializerOptions options) =>
        JalteniaHttpRequest.ConfigureJsonSerializer(options);
    /// <summary>
    ///     API servers base URL
    /// </summary>
    public Uri BaseUrl => _httpClient.BaseAddress ?? throw new InvalidOperationException("Expected server base address to be configured");

    /// <summary>
    ///     Create base client using an <see cref="HttpClient"/> object
    /// </summary>
    /// <param name="httpClient">Preconstructed instance of an <see cref="HttpClient"/></param>
    protected JalteniaHttpClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    ///     Create base client whose base URL follows a setting, on the shared message handler
    /// </summary>
    /// <param name="messageHandler">Message handler shared by all clients</param>
    /// <param name="settings">Client settings</param>
    /// <param name="baseAddress">Picks the base URL from the settings; a change re-creates the client</param>
    protected JalteniaHttpClient(IJalteniaHttpMessageHandler messageHandler, IOptionsMonitor<ClientSettings> settings, Func<ClientSettings, Uri> baseAddress)
        : this(new HttpClient(messageHandler.Instance, false) { BaseAddress = baseAddress(settings.CurrentValue) })
    {
        settings.OnChange(newSettings => ReCreateHttpClient(messageHandler.Instance, false, baseAddress(newSettings)));
    }

    /// <summary>
    ///     Recreates underlying <see cref="HttpClient"/> with new settings
    /// </summary>
    /// <param name="handler">New <see cref="HttpMessageHandler"/> for the HTTP Client</param>
    /// <param name="disposeHandler">Indicate if the handler should be disposed when the client is disposed</param>
    /// <param name="baseAddress">New base URL</param>
    /// <param name="force">Force re-creation even if the new base URL is the same as the old one</param>
    protected void ReCreateHttpClient(HttpMessageHandler handler, bool disposeHandler, Uri baseAddress, bool force = false)
    {
        // Uri's != compares by value, so an equivalent address keeps the current client unless
        // force is set. A client with no BaseAddress is always rebuilt when a non-null address is
        // given.
        if (_httpClient.BaseAddress != baseAddress || force)
        {
            _httpClient = new HttpClient(handler, disposeHandler)
            {
                BaseAddress = baseAddress
            };
        }
    }
    /// <summary>
    ///     Disposes the underlying <see cref="HttpClient"/>
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        // Keeps a derived finalizer from running again after explicit disposal.
        GC.SuppressFinalize(this);
    }
    /// <inheritdoc cref="Dispose()"/>
    protected virtual void Dispose(bool disposing)
    {
        // Only dispose managed objects on an explicit Dispose call, not from a finalizer.
        if (disposing)
        {
            _httpClient.Dispose();
        }
    }
}
