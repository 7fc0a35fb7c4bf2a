using ObtaLix.Models;

namespace ObtaLix.Services;

/// <summary>
/// Interface para comunicação com os endpoints de ingestão de dados.
/// </summary>
public interface IIngestService
{
    /// <summary>
    /// Inicia uma run de carga, obrigando abertura do DtInicio no Delta.
    /// </summary>
    /// <param name="taskId">Task ID da carga.</param>
    /// <param name="cdCarga">Código da carga.</param>
    /// <param name="tipoRun">Tipo de execução (ex: "AUTO").</param>
    /// <param name="cancellationToken">Token de cancelamento.</param>
    /// <returns>Resposta da abertura da run.</returns>
    Task<StartRunResponse> StartRunAsync(string taskId, int cdCarga, string tipoRun, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Envia um lote de dados para ingestão.
    /// </summary>
    /// <param name="runId">Identificador da run.</param>
    /// <param name="dataset">Nome do dataset (ex: "rh_cadastro").</param>
    /// <param name="batchNumber">Número sequencial do lote.</param>
    /// <param name="compressedData">Dados do lote comprimidos com GZip.</param>
    /// <param name="recordCount">Quantidade de registros no lote.</param>
    /// <param name="sha256Hash">Hash SHA256 dos dados comprimidos (em hexadecimal lowercase).</param>
    /// <param name="cancellationToken">Token de cancelamento.</param>
    /// <returns>Resposta com batch_id registrado.</returns>
    Task<IngestBatchResponse> SendBatchAsync(string runId, string dataset, int batchNumber, byte[] compressedData, int recordCount, string sha256Hash, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Finaliza uma run e dispara o hub/merge.
    /// </summary>
    /// <param name="runId">Identificador da run.</param>
    /// <param name="cdCarga">Código da carga.</param>
    /// <param name="expectedBatches">Lista de lotes esperados por dataset.</param>
    /// <param name="cancellationToken">Token de cancelamento.</param>
    /// <returns>Status da finalização.</returns>
    Task<string> CommitRunAsync(string runId, int cdCarga, List<ExpectedBatch> expectedBatches, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Consulta o status de uma run em tempo real.
    /// </summary>
    /// <param name="runId">Identificador da run.</param>
    /// <param name="cancellationToken">Token de cancelamento.</param>
    /// <returns>Status da run.</returns>
    Task<RunStatusResponse> GetRunStatusAsync(string runId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Finaliza uma run com erro, marcando-a como falha.
    /// </summary>
    /// <param name="runId">Identificador da run.</param>
    /// <param name="cdCarga">Código da carga.</param>
    /// <param name="errorMessage">Mensagem de erro.</param>
    /// <param name="errorDetails">Detalhes adicionais do erro (opcional).</param>
    /// <param name="cancellationToken">Token de cancelamento.</param>
    /// <returns>Status da finalização.</returns>
    Task<string> FinalizeRunWithErrorAsync(string runId, int cdCarga, string errorMessage, string? errorDetails = null, CancellationToken cancellationToken = default);
}
