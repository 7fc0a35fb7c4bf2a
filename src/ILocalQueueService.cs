namespace ObtaLix.Services;

/// <summary>
/// Interface para serviço de fila local durável.
/// </summary>
public interface ILocalQueueService
{
    /// <summary>
    /// Enfileira um lote na fila local.
    /// </summary>
    /// <param name="runId">Identificador da run.</param>
    /// <param name="dataset">Nome do dataset.</param>
    /// <param name="batchNumber">Número sequencial do lote.</param>
    /// <param name="compressedData">Dados do lote comprimidos.</param>
    /// <param name="recordCount">Quantidade de registros.</param>
    /// <param name="sha256Hash">Hash SHA256.</param>
    /// <param name="cancellationToken">Token de cancelamento.</param>
    /// <returns>ID do item na fila.</returns>
    Task<string> EnqueueBatchAsync(string runId, string dataset, int batchNumber, byte[] compressedData, int recordCount, string sha256Hash, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Obtém itens pendentes na fila.
    /// </summary>
    /// <param name="cancellationToken">Token de cancelamento.</param>
    /// <returns>Lista de itens pendentes.</returns>
    Task<List<QueuedBatch>> GetQueuedBatchesAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Remove um item da fila.
    /// </summary>
    /// <param name="queueId">ID do item na fila.</param>
    /// <param name="cancellationToken">Token de cancelamento.</param>
    /// <returns>True se removido com sucesso.</returns>
    Task<bool> RemoveFromQueueAsync(string queueId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Incrementa contador de tentativas de um item.
    /// </summary>
    /// <param name="queueId">ID do item na fila.</param>
    /// <param name="cancellationToken">Token de cancelamento.</param>
    /// <returns>Número atual de tentativas.</returns>
    Task<int> IncrementRetryCountAsync(string queueId, CancellationToken cancellationToken = default);
}
