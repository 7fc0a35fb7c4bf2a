/*
 * Keeps batches waiting to be sent on disk, one indented JSON file per batch in a queue folder
 * under the configured spool path, so they survive a restart. Enqueue names each file after a new
 * GUID and returns that GUID, which the other methods use to find the file again. Reading loads
 * every JSON file in the folder, skips any that fail to load, and returns the rest oldest first.
 * Callers then remove a batch by its id or raise its retry counter, which rewrites that file.
 */
using System.Text.Json;
using ObtaLix.Config;
using Microsoft.Extensions.Options;

namespace ObtaLix.Services;

/// <summary>
/// Implementação do serviço de fila local
/// </summary>
public class LocalQueueService : ILocalQueueService
{
    private readonly ILogger<LocalQueueService> _logger;
    private readonly AgentSettings _agentSettings;
    /// <summary>
    /// Folder holding one {queueId}.json file per batch; the constructor creates it, so writes need
    /// no existence check.
    /// </summary>
    private readonly string _queuePath;

    public LocalQueueService(
        ILogger<LocalQueueService> logger,
        IOptions<AgentSettings> agentSettings)
    {
        _logger = logger;
        _agentSettings = agentSettings.Value;
        _queuePath = Path.Combine(_agentSettings.LocalSpoolPath, "queue");
        
        // Garantir que o diretório existe
        Directory.CreateDirectory(_queuePath);
    }

    public async Task<string> EnqueueBatchAsync(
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
            // The GUID is both the file name and the returned id, so the remove and retry methods
            // rebuild the path from the id alone.
            var queueId = Guid.NewGuid().ToString();
            // RetryCount starts at 0 and LastRetryAt matches CreatedAt until the first
            // IncrementRetryCountAsync call.
            var queuedBatch = new QueuedBatch
            {
                QueueId = queueId,
                RunId = runId,
                Dataset = dataset,
                BatchNumber = batchNumber,
                CompressedData = compressedData,
                RecordCount = recordCount,
                Sha256Hash = sha256Hash,
                RetryCount = 0,
                CreatedAt = DateTime.UtcNow,
                LastRetryAt = DateTime.UtcNow
            };

            var filePath = Path.Combine(_queuePath, $"{queueId}.json");
            // System.Text.Json writes the byte array as a Base64 string, so the file is larger
            // than the compressed payload.
            var json = JsonSerializer.Serialize(queuedBatch, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            await File.WriteAllTextAsync(filePath, json, cancellationToken);

            _logger.LogInformation(
                "Batch enfileirado localmente. QueueId: {QueueId}, Dataset: {Dataset}, Batch: {BatchNumber}",
                queueId, dataset, batchNumber);

            return queueId;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao enfileirar batch localmente");
            // The error is logged and rethrown, so the caller learns the batch was not queued.
            throw;
        }
    }

    public async Task<List<QueuedBatch>> GetQueuedBatchesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var queuedBatches = new List<QueuedBatch>();

            // A missing folder gives an empty list, not an error.
            if (!Directory.Exists(_queuePath))
            {
                return queuedBatches;
            }

            var files = Directory.GetFiles(_queuePath, "*.json");
            
            foreach (var file in files)
            {
                // Errors are caught per file, so one corrupt or unreadable file is logged and left
                // on disk while the others are still returned.
                try
                {
                    var json = await File.ReadAllTextAsync(file, cancellationToken);
                    var batch = JsonSerializer.Deserialize<QueuedBatch>(json);
                    
                    if (batch != null)
                    {
                        queuedBatches.Add(batch);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Erro ao ler arquivo de fila: {File}", file);
                }
            }

            // Ordenar por data de criação (mais antigos primeiro)
            return queuedBatches.OrderBy(b => b.CreatedAt).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao obter batches enfileirados");
            throw;
        }
    }

    public async Task<bool> RemoveFromQueueAsync(string queueId, CancellationToken cancellationToken = default)
    {
        try
        {
            var filePath = Path.Combine(_queuePath, $"{queueId}.json");
            
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
                _logger.LogInformation("Batch removido da fila. QueueId: {QueueId}", queueId);
                return true;
            }

            // False means no file matched the id, for example because it was already removed.
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao remover batch da fila");
            throw;
        }
    }

    public async Task<int> IncrementRetryCountAsync(string queueId, CancellationToken cancellationToken = default)
    {
        try
        {
            var filePath = Path.Combine(_queuePath, $"{queueId}.json");
            
            if (!File.Exists(filePath))
            {
                // Returns 0 both for an unknown id and for JSON that deserializes to null; a real
                // count is at least 1 after the increment.
                return 0;
            }

            var json = await File.ReadAllTextAsync(filePath, cancellationToken);
            var batch = JsonSerializer.Deserialize<QueuedBatch>(json);
            
            if (batch != null)
            {
                batch.RetryCount++;
                batch.LastRetryAt = DateTime.UtcNow;
                
                var updatedJson = JsonSerializer.Serialize(batch, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                
                // The whole file is rewritten, payload included, with the new count and timestamp.
                await File.WriteAllTextAsync(filePath, updatedJson, cancellationToken);
                
                _logger.LogInformation(
                    "Contador de retry incrementado. QueueId: {QueueId}, RetryCount: {RetryCount}",
                    queueId, batch.RetryCount);
                
                return batch.RetryCount;
            }

            return 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao incrementar contador de retry");
            throw;
        }
    }
}
