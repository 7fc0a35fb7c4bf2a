/*
 * Reports the agent to the API on each call and returns the server's reply, which includes a list
 * of pending tasks. CheckInAsync first makes sure the shared authentication service holds a valid
 * token. It then posts a JSON body with the agent id, the running assembly version and a fixed
 * capability map. A 401 reply triggers one forced re-authentication and one resend. Any other
 * failure, or a null deserialization result, is logged and rethrown.
 */
using ObtaLix.Config;
using ObtaLix.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ObtaLix.Services;

/// <summary>
/// Serviço de check-in periódico do agente
/// </summary>
public class CheckInService : ICheckInService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<CheckInService> _logger;
    private readonly IAuthenticationService _authService;
    private readonly ApiSettings _apiSettings;
    private readonly AgentSettings _agentSettings;

    public CheckInService(
        HttpClient httpClient,
        ILogger<CheckInService> logger,
        IAuthenticationService authService,
        IOptions<ApiSettings> apiSettings,
        IOptions<AgentSettings> agentSettings)
    {
        _httpClient = httpClient;
        _logger = logger;
        _authService = authService;
        // Options are unwrapped once here, and the service keeps these snapshots for its whole
        // lifetime.
        _apiSettings = apiSettings.Value;
        _agentSettings = agentSettings.Value;
    }

    /// <summary>
    /// Realiza check-in periódico com a API
    /// </summary>
    public async Task<AgentCheckInResponse> CheckInAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Garantir que estamos autenticados
            if (!_authService.IsTokenValid())
            {
                // Authenticating before the request is built means GetAccessToken below returns
                // the renewed token, not the expired one.
                _logger.LogInformation("Token expirado. Realizando nova autenticação...");
                await _authService.AuthenticateAsync(cancellationToken);
            }

            // Obter versão do assembly (em runtime)
            var assemblyVersion = typeof(CheckInService).Assembly.GetName().Version?.ToString() ?? _agentSettings.AgentVersion;

            // Criar requisição de check-in
            var request = new AgentCheckInRequest
            {
                AgentId = _agentSettings.AgentId,
                AgentVersion = assemblyVersion,
                Capabilities = new Dictionary<string, bool>
                {
                    { "mysql", true },
                    { "sqlserver", true },
                    { "postgres", false },
                    { "oracle", false }
                }
            };

            // The version sent is the assembly version in four-part form, e.g. 1.2.0.0.
            // AgentSettings.AgentVersion is used only when the assembly carries no version.
            _logger.LogInformation("Check-in com versão do agente: {AgentVersion}", assemblyVersion);

            // Enviar requisição de check-in
            var url = $"{_apiSettings.BaseUrl}{_apiSettings.CheckInEndpoint}";
            // The body uses System.Text.Json defaults, so property names go out exactly as
            // declared on AgentCheckInRequest.
            var httpRequest = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(
                    JsonSerializer.Serialize(request),
                    Encoding.UTF8,
                    "application/json"
                )
            };

            // Adicionar token de autenticação
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _authService.GetAccessToken());

            var response = await _httpClient.SendAsync(httpRequest, cancellationToken);

            // Se token expirou (401), tentar re-autenticar e repetir
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // An HttpRequestMessage can be sent only once, so the retry builds a fresh message
                // from the same request object instead of resending httpRequest. InvalidateToken
                // runs before AuthenticateAsync, dropping the token the server just refused.
                _logger.LogWarning("Recebido 401 no check-in. Token pode estar expirado. Realizando re-autenticação...");
                _authService.InvalidateToken();
                await _authService.AuthenticateAsync(cancellationToken);
                
                _logger.LogInformation("Re-autenticação bem-sucedida. Tentando check-in novamente...");
                
                // Criar nova requisição com novo token
                httpRequest = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(
                        JsonSerializer.Serialize(request),
                        Encoding.UTF8,
                        "application/json"
                    )
                };
                httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _authService.GetAccessToken());
                
                // There is a single retry: if this second send also fails, even with another 401,
                // it drops into the failure branch below.
                response = await _httpClient.SendAsync(httpRequest, cancellationToken);
            }

            if (!response.IsSuccessStatusCode)
            {
                // The error body is logged with the status code, but the thrown exception carries
                // only the status. The catch block logs it again with the stack trace.
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogError("Erro no check-in: {StatusCode} - {Error}", response.StatusCode, error);
                throw new Exception($"Erro no check-in: {response.StatusCode}");
            }

            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
            // Case-insensitive matching lets camelCase JSON from the server bind to the PascalCase
            // model properties.
            var checkInResponse = JsonSerializer.Deserialize<AgentCheckInResponse>(responseContent, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            if (checkInResponse == null)
            {
                throw new Exception("Resposta de check-in inválida");
            }

            _logger.LogInformation("Check-in realizado com sucesso. Tarefas pendentes: {TaskCount}", checkInResponse.Tasks.Count);

            return checkInResponse;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao realizar check-in");
            throw;
        }
    }
}
