namespace JALTENIA.UpdateClient.Service.Http;

/// <summary>
/// The one message handler every HTTP client of the service shares; it logs each exchange.
/// </summary>
internal sealed class JalteniaHttpMessageHandler : DelegatingHandler, IJalteniaHttpMessageHandler
{
    private readonly ILogger<JalteniaHttpMessageHandler> _logger;

    public JalteniaHttpMessageHandler(ILogger<JalteniaHttpMessageHandler> logger) : base(new SocketsHttpHandler())
    {
        _logger = logger;
    }

    public HttpMessageHandler Instance => this;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken);
        _logger.LogDebug("HTTP {Method} {Url} answered {StatusCode}", request.Method, request.RequestUri, (int)response.StatusCode);
        return response;
    }
}
