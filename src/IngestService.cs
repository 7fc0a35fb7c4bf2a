/*
 * Drives one ingestion run against the API. StartRunAsync opens a run and returns its id, and
 * SendBatchAsync uploads gzip-compressed batches under a run id. CommitRunAsync or
 * FinalizeRunWithErrorAsync ends the run, and GetRunStatusAsync queries it. Every method follows
 * the same path: ensure the shared authentication service has a valid token, build the URL from
 * BaseUrl plus an endpoint (substituting {runId} where the template has it), and send with a
 * bearer token. On any non-success status it logs the body and throws. Unlike check-in, none of
 * these methods retries after a 401.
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
/// Serviço de ingestão de dados com a API
/// </summary>
public class IngestService : IIngestService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<IngestService> _logger;
    private readonly IAuthenticationService _authService;
    private readonly ApiSettings _apiSettings;
    private readonly AgentSettings _agentSettings;

    public IngestService(
        HttpClient httpClient,
        ILogger<IngestService> logger,
        IAuthenticationService authService,
        IOptions<ApiSettings> apiSettings,
        IOptions<AgentSettings> agentSettings)
    {
        _httpClient = httpClient;
        _logger = logger;
        _authService = authService;
        // Settings are captured once at construction, and the endpoint templates are read from
        // them on every call.
        _apiSettings = apiSettings.Value;
        _agentSettings = agentSettings.Value;
    }

    /// <summary>
    /// Inicia uma nova run de ingestão
    /// </summary>
    public async Task<StartRunResponse> StartRunAsync(string taskId, int cdCarga, string tipoRun, CancellationToken cancellationToken = default)
    {
        try
        {
            // Garantir que estamos autenticados
            if (!_authService.IsTokenValid())
            {
                // Authenticate first when the token is not valid, so GetAccessToken below returns
                // a usable token; each method repeats this check at its start.
                await _authService.AuthenticateAsync(cancellationToken);
            }

            // TipoRun and CdCarga are passed through unchanged, while the agent id always comes
            // from AgentSettings rather than the caller.
            var request = new StartRunRequest
            {
                AgentId = _agentSettings.AgentId,
                TaskId = taskId,
                CdCarga = cdCarga,
                TipoRun = tipoRun
            };

            var url = $"{_apiSettings.BaseUrl}{_apiSettings.StartRunEndpoint}";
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

            // Any non-2xx status, including 401, ends in an exception, and the caller decides
            // whether to try again.
            var response = await _httpClient.SendAsync(httpRequest, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                // The error body is read only for logging; the thrown message carries just the
                // status code, and the outer catch logs the failure a second time.
                _logger.LogError("Erro ao iniciar run: {StatusCode} - {Error}", response.StatusCode, error);
                throw new Exception($"Erro ao iniciar run: {response.StatusCode}");
            }

            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
            // Case-insensitive binding lets camelCase fields in the reply fill the model. A body
            // of JSON null yields null and is rejected below.
            var startRunResponse = JsonSerializer.Deserialize<StartRunResponse>(responseContent, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            if (startRunResponse == null)
            {
                throw new Exception("Resposta de início de run inválida");
            }

            _logger.LogInformation("Run iniciado com sucesso. RunId: {RunId}", startRunResponse.RunId);

            return startRunResponse;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao iniciar run");
            throw;
        }
    }

    /// <summary>
    /// Envia um batch de dados comprimido
    /// </summary>
    public async Task<IngestBatchResponse> SendBatchAsync(
        string runId,
        string dataset,
        int batchNumber,
        byte[] compressedData,
        int recordCount,
        string sha256Hash,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Garantir que estamos autenticados
            if (!_authService.IsTokenValid())
            {
                await _authService.AuthenticateAsync(cancellationToken);
            }

            // The runId is inserted by plain string replacement, so a template ending in
            // /runs/{runId}/batches with runId abc12 becomes /runs/abc12/batches. A template
            // without {runId} is used unchanged.
            var url = $"{_apiSettings.BaseUrl}{_apiSettings.IngestBatchEndpoint}".Replace("{runId}", runId);
            
            var httpRequest = new HttpRequestMessage(HttpMethod.Post, url);
            // Headers do batch
            httpRequest.Headers.Add("X-Dataset", dataset);
            // Batch metadata travels in headers, not the body. Numbers are written as decimal
            // strings, so batch 3 with 500 rows sends X-Batch-Number: 3 and X-Rows: 500. X-Format
            // declares the records as JSON.
            httpRequest.Headers.Add("X-Batch-Number", batchNumber.ToString());
            httpRequest.Headers.Add("X-Rows", recordCount.ToString());
            httpRequest.Headers.Add("X-Format", "json");
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _authService.GetAccessToken());
            // The body is the caller's already compressed bytes, sent verbatim. Content-Encoding
            // gzip marks them as compressed, and this method does no compression itself.
            httpRequest.Content = new ByteArrayContent(compressedData);
            httpRequest.Content.Headers.ContentEncoding.Add("gzip");
            httpRequest.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            var response = await _httpClient.SendAsync(httpRequest, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogError("Erro ao enviar batch: {StatusCode} - {Error}", response.StatusCode, error);
                throw new Exception($"Erro ao enviar batch: {response.StatusCode}");
            }

            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
            var ingestResponse = JsonSerializer.Deserialize<IngestBatchResponse>(responseContent, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            if (ingestResponse == null)
            {
                throw new Exception("Resposta de envio de batch inválida");
            }

            // The success log reports the caller-supplied recordCount, not a count returned by the
            // server.
            _logger.LogInformation("Batch enviado com sucesso. Dataset: {Dataset}, Batch: {BatchNumber}, Records: {RecordCount}", 
                dataset, batchNumber, recordCount);

            return ingestResponse;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao enviar batch");
            throw;
        }
    }

    /// <summary>
    /// Finaliza uma run de ingestão (commit)
    /// </summary>
    public async Task<string> CommitRunAsync(string runId, int cdCarga, List<ExpectedBatch> expectedBatches, CancellationToken cancellationToken = default)
    {
        try
        {
            // Garantir que estamos autenticados
            if (!_authService.IsTokenValid())
            {
                await _authService.AuthenticateAsync(cancellationToken);
            }

            // The expected batch list is serialized as given and sent together with the load id.
            var request = new CommitRunRequest
            {
                CdCarga = cdCarga,
                ExpectedBatches = expectedBatches
            };

            var url = $"{_apiSettings.BaseUrl}{_apiSettings.CommitRunEndpoint}".Replace("{runId}", runId);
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

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogError("Erro ao fazer commit do run: {StatusCode} - {Error}", response.StatusCode, error);
                throw new Exception($"Erro ao fazer commit do run: {response.StatusCode}");
            }

            // Only the status code decides success: the reply body is never read, and any 2xx
            // answer returns the constant COMMIT_ACCEPTED.
            _logger.LogInformation("Run commitado com sucesso. RunId: {RunId}", runId);

            // Retornar status como texto
            return "COMMIT_ACCEPTED";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao fazer commit do run");
            throw;
        }
    }

    /// <summary>
    /// Consulta o status de um run em andamento
    /// </summary>
    public async Task<RunStatusResponse> GetRunStatusAsync(string runId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Garantir que estamos autenticados
            if (!_authService.IsTokenValid())
            {
                await _authService.AuthenticateAsync(cancellationToken);
            }

            var url = $"{_apiSettings.BaseUrl}{_apiSettings.GetRunStatusEndpoint}".Replace("{runId}", runId);
            // A GET with no body, so only the bearer header is added.
            var httpRequest = new HttpRequestMessage(HttpMethod.Get, url);
            // Adicionar token de autenticação
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _authService.GetAccessToken());

            var response = await _httpClient.SendAsync(httpRequest, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogError("Erro ao obter status do run: {StatusCode} - {Error}", response.StatusCode, error);
                throw new Exception($"Erro ao obter status do run: {response.StatusCode}");
            }

            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
            var statusResponse = JsonSerializer.Deserialize<RunStatusResponse>(responseContent, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // A JSON null body is turned into an exception, so callers always receive a non-null
            // status object or an exception.
            if (statusResponse == null)
            {
                throw new Exception("Resposta de status de run inválida");
            }

            return statusResponse;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao obter status do run");
            throw;
        }
    }
    
    /// <summary>
    /// Finaliza um run de ingestão com erro
    /// Chamado quando a execução falha antes de gerar dados ou durante o processamento
    /// </summary>
    /// <param name="runId">ID do run</param>
    /// <param name="cdCarga">ID do carregamento</param>
    /// <param name="errorMessage">Mensagem de erro principal</param>
    /// <param name="errorDetails">Detalhes adicionais do erro (opcional)</param>
    /// <param name="cancellationToken">Token de cancelamento</param>
    /// <returns>Mensagem de sucesso ou erro</returns>
    public async Task<string> FinalizeRunWithErrorAsync(
        string runId,
        int cdCarga,
        string errorMessage,
        string? errorDetails = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Garantir que estamos autenticados
            if (!_authService.IsTokenValid())
            {
                await _authService.AuthenticateAsync(cancellationToken);
            }

            // ErrorDetails may be null; with default serializer options it is sent as an explicit
            // null property rather than omitted.
            var request = new FinalizeRunWithErrorRequest
            {
                CdCarga = cdCarga,
                ErrorMessage = errorMessage,
                ErrorDetails = errorDetails
            };

            var url = $"{_apiSettings.BaseUrl}{_apiSettings.FinalizeRunWithErrorEndpoint}".Replace("{runId}", runId);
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

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogError("Erro ao finalizar run com erro: {StatusCode} - {Error}", response.StatusCode, error);
                throw new Exception($"Erro ao finalizar run com erro: {response.StatusCode}");
            }

            // As with commit, the reply body is ignored, and the constant FINALIZED_WITH_ERROR is
            // returned on any 2xx status.
            _logger.LogInformation("Run finalizado com erro com sucesso. RunId: {RunId}, Erro: {ErrorMessage}", runId, errorMessage);

            // Retornar status como texto
            return "FINALIZED_WITH_ERROR";
        }
        catch (Exception ex)
        {
            // The exception is rethrown after logging, so a failure to report the error is not
            // swallowed here.
            _logger.LogError(ex, "Erro ao finalizar run com erro");
            throw;
        }
    }
}
