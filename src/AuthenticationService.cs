/*
 * Obtains a JWT for the agent and caches it in memory. AuthenticateAsync posts AgentId and
 * ClientSecret as JSON to BaseUrl plus AuthEndpoint, and stores the returned token and its expiry,
 * converted to UTC, in two instance fields. GetAccessToken reads those fields through IsTokenValid
 * and re-authenticates only when the token is missing or expired. ClearToken wipes both fields,
 * while InvalidateToken resets only the expiry. Either one forces the next GetAccessToken to
 * authenticate again. The fields are the only state, so every consumer of the same instance shares
 * one token.
 */
using ObtaLix.Config;
using ObtaLix.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text;
using System.Text.Json;

namespace ObtaLix.Services;

/// <summary>
/// Serviço de autenticação JWT do agente; uma única instância guarda o token para todos os serviços
/// </summary>
public class AuthenticationService : IAuthenticationService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<AuthenticationService> _logger;
    private readonly ApiSettings _apiSettings;
    private readonly AgentSettings _agentSettings;
    private string? _accessToken;
    private DateTime _dataExpiracao = DateTime.MinValue;

    public AuthenticationService(
        HttpClient httpClient,
        ILogger<AuthenticationService> logger,
        IOptions<ApiSettings> apiSettings,
        IOptions<AgentSettings> agentSettings)
    {
        _httpClient = httpClient;
        _logger = logger;
        _apiSettings = apiSettings.Value;
        _agentSettings = agentSettings.Value;
    }

    /// <summary>
    /// Autentica na API com AgentId e ClientSecret e guarda o token até DataExpiracao
    /// </summary>
    public async Task<AuthTokenResponse> AuthenticateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new AuthTokenRequest
            {
                AgentId = _agentSettings.AgentId,
                ClientSecret = _agentSettings.ClientSecret
            };

            // The URL is built by plain concatenation, so BaseUrl should have no trailing slash
            // because AuthEndpoint already starts with one.
            var url = $"{_apiSettings.BaseUrl}{_apiSettings.AuthEndpoint}";
            var httpRequest = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(
                    JsonSerializer.Serialize(request),
                    Encoding.UTF8,
                    "application/json"
                )
            };

            var response = await _httpClient.SendAsync(httpRequest, cancellationToken);

            // On a non-2xx status the body is read only for the log, and the thrown exception
            // carries just the status code. The cached token and expiry stay unchanged.
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogError("Erro na autenticação: {StatusCode} - {Error}", response.StatusCode, error);
                throw new Exception($"Erro na autenticação: {response.StatusCode}");
            }

            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
            // Case-insensitive matching lets camelCase JSON names such as accessToken bind to the
            // PascalCase properties.
            var authResponse = JsonSerializer.Deserialize<AuthTokenResponse>(responseContent, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // A null body or a blank token is treated as a failure, so the caller gets an
            // exception instead of a response it cannot use.
            if (authResponse == null || string.IsNullOrEmpty(authResponse.AccessToken))
            {
                throw new Exception("Resposta de autenticação inválida");
            }

            _accessToken = authResponse.AccessToken;
            // The expiry is converted to UTC because IsTokenValid compares it with
            // DateTime.UtcNow. An Unspecified-kind value is treated as local time during the
            // conversion.
            _dataExpiracao = authResponse.DataExpiracao.ToUniversalTime();

            _logger.LogInformation("Autenticação realizada com sucesso. Token válido até {DataExpiracao}", _dataExpiracao);

            return authResponse;
        }
        catch (Exception ex)
        {
            // Every failure is logged here and rethrown, so a non-success status is logged twice:
            // once with its body and once with the exception.
            _logger.LogError(ex, "Erro ao autenticar na API");
            throw;
        }
    }

    public bool IsTokenValid()
    {
        // The check uses strict less-than, so at the exact expiry instant the token already counts
        // as invalid. The MinValue expiry always fails this check.
        return !string.IsNullOrEmpty(_accessToken) && DateTime.UtcNow < _dataExpiracao;
    }

    public string GetAccessToken()
    {
        if (!IsTokenValid())
        {
            // Blocks synchronously on authentication with no cancellation token. Any
            // authentication exception propagates to the caller of GetAccessToken.
            AuthenticateAsync().GetAwaiter().GetResult();
        }

        // The null-forgiving operator holds because reaching this line means either a valid cached
        // token or a successful authentication that stored a non-empty token.
        return _accessToken!;
    }

    public void ClearToken()
    {
        _accessToken = null;
        _dataExpiracao = DateTime.MinValue;
    }

    public void InvalidateToken()
    {
        // The token string is kept, but IsTokenValid now returns false, so the next GetAccessToken
        // authenticates again.
        _dataExpiracao = DateTime.MinValue;
    }
}
