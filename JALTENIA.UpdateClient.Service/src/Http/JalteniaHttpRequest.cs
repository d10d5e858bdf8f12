/*
 * Shared helpers that send and read JSON over an HttpClient the caller supplies. Every call uses
 * one JsonSerializerOptions instance, built once from JsonUtils' settings when the class is first
 * used.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Klukule.IO;

namespace JALTENIA.UpdateClient.Service.Http;

/// <summary>
/// JSON requests of the HTTP clients, with the API's JSON conventions. A failed status throws
/// <see cref="HttpRequestException"/>, except for the untyped post, which hands the response back.
/// </summary>
public static class JalteniaHttpRequest
{
    /// <summary>
    /// One shared instance; reusing a single options object lets System.Text.Json cache its type
    /// metadata across calls.
    /// </summary>
    public static JsonSerializerOptions JsonSerializerOptions { get; } = CreateJsonSerializerOptions();

    public static void ConfigureJsonSerializer(JsonSerializerOptions options) => JsonUtils.ConfigureJsonSerializer(options);

    public static async Task<T?> GetAsync<T>(HttpClient client, string path, CancellationToken cancellationToken = default)
    {
        using var response = await client.GetAsync(path, cancellationToken);
        // Throws before the body is read, so an error body is never deserialized; a JSON null body
        // yields default(T).
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(JsonSerializerOptions, cancellationToken);
    }

    public static async Task<TResponse?> PostAsync<TResponse, TRequest>(HttpClient client, string path, TRequest body, CancellationToken cancellationToken)
    {
        // The typed overload disposes the response itself after checking the status and reading
        // the body.
        using var response = await PostAsync(client, path, body, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<TResponse>(JsonSerializerOptions, cancellationToken);
    }

    /// <summary>
    /// Returns the response undisposed and with its status unchecked; the caller owns it and must
    /// dispose it.
    /// </summary>
    public static Task<HttpResponseMessage> PostAsync<TRequest>(HttpClient client, string path, TRequest body, CancellationToken cancellationToken)
    {
        return client.PostAsJsonAsync(path, body, JsonSerializerOptions, cancellationToken);
    }

    private static JsonSerializerOptions CreateJsonSerializerOptions()
    {
        var options = new JsonSerializerOptions();
        ConfigureJsonSerializer(options);
        return options;
    }
}
