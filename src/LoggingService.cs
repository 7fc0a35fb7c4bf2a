/*
 * Sends log events to a remote backend over HTTP and does not let a failed send reach the caller.
 * LogEventAsync makes sure a valid token exists through the authentication service, serializes the
 * event as JSON and posts it with a bearer header to the logs path under the configured base URL.
 * The Info, Error and Warning helpers only fix the level string before delegating to it. The Error
 * helper also folds exception data into the details text. Any exception inside the send, including
 * a failed authentication or a cancellation, is written as a warning to the local logger instead
 * of propagating.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using ObtaLix.Config;
using Microsoft.Extensions.Options;

namespace ObtaLix.Services;

/// <summary>
/// Implementação do serviço de logging remoto
/// Envia eventos de log para o backend via API
/// </summary>
public class LoggingService : ILoggingService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<LoggingService> _logger;
    private readonly IAuthenticationService _authService;
    private readonly ApiSettings _apiSettings;
    private readonly AgentSettings _agentSettings;

    public LoggingService(
        HttpClient httpClient,
        ILogger<LoggingService> logger,
        IAuthenticationService authService,
        IOptions<ApiSettings> apiSettings,
        IOptions<AgentSettings> agentSettings)
    {
        _httpClient = httpClient;
        _logger = logger;
        _authService = authService;
        _apiSettings = apiSettings.Value;
        _agentSettings = agentSettings.Value;
    }

    public async Task LogEventAsync(
        string eventType,
        string message,
        string level = "INFO",
        string? details = null,
        CancellationToken cancellationToken = default)
    {
        // Everything, including authentication, sits inside this try so that a logging failure
        // never interrupts the operation that is being logged.
        try
        {
            // Garantir que está autenticado
            if (!_authService.IsTokenValid())
            {
                // Reauthentication must happen before the token is read for the header below, or
                // an expired token would be sent.
                await _authService.AuthenticateAsync(cancellationToken);
            }

            // The anonymous object serializes with the property names as written (eventType,
            // message, level, details), and a missing details value is sent as JSON null.
            var logData = new
            {
                eventType,
                message,
                level,
                details
            };

            var url = $"{_apiSettings.BaseUrl}/api/agent/logs";
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(
                    JsonSerializer.Serialize(logData),
                    Encoding.UTF8,
                    "application/json")
            };
            // The header is set per request rather than on the shared HttpClient, so it always
            // carries the token current after the check above.
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer", _authService.GetAccessToken());

            var response = await _httpClient.SendAsync(request, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                // The response body is read only on a non-success status and recorded locally;
                // there is no retry, so the event is lost.
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogWarning("Erro ao enviar log para API: {StatusCode} - {Error}", 
                    response.StatusCode, error);
            }
        }
        catch (Exception ex)
        {
            // Não falhar a execução se logging falhar
            _logger.LogWarning(ex, "Erro ao enviar log para API. EventType: {EventType}", eventType);
        }
    }

    public async Task LogInfoAsync(string eventType, string message, string? details = null, CancellationToken cancellationToken = default)
    {
        await LogEventAsync(eventType, message, "INFO", details, cancellationToken);
    }

    public async Task LogErrorAsync(string eventType, string message, Exception? exception = null, string? details = null, CancellationToken cancellationToken = default)
    {
        var detailsCombined = details;
        if (exception != null)
        {
            // With details "x" and an InvalidOperationException, the text becomes "x", a blank
            // line, then the type name, message and stack trace; when details is null the
            // interpolation yields an empty string, so the text starts with two newlines.
            detailsCombined = $"{details}\n\nException: {exception.GetType().Name}\nMessage: {exception.Message}\n\nStackTrace:\n{exception.StackTrace}";
        }
        await LogEventAsync(eventType, message, "ERROR", detailsCombined, cancellationToken);
    }

    public async Task LogWarningAsync(string eventType, string message, string? details = null, CancellationToken cancellationToken = default)
    {
        await LogEventAsync(eventType, message, "WARNING", details, cancellationToken);
    }
}
