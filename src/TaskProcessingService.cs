/*
 * Runs one extraction task from start to finish. It opens a run on the ingest service and pulls
 * each dataset's rows through the query service. The rows are cut into batches limited by row
 * count and UTF-8 size, and each batch is gzipped and sent with a SHA-256 of its uncompressed
 * bytes. The run is then committed with the number of batches sent per dataset. Progress goes both
 * to ILogger and to the logging service. Any failure is logged, the run is finalized with the
 * error if one was started, and the exception is not passed on to the caller.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ObtaLix.Config;
using ObtaLix.Models;

namespace ObtaLix.Services
{
    /// <summary>
    /// Implementação do serviço de processamento de tarefas
    /// </summary>
    public class TaskProcessingService : ITaskProcessingService
    {
        private readonly ILogger<TaskProcessingService> _logger;
        private readonly IQueryExecutionService _queryExecutionService;
        private readonly ICompressionService _compressionService;
        private readonly IIngestService _ingestService;
        private readonly ILoggingService _loggingService;
        private readonly AgentSettings _agentSettings;
        /// <summary>
        /// Id of the run opened by the latest call. It stays null until StartRunAsync returns,
        /// which tells the catch block whether there is a run to close.
        /// </summary>
        private string? _currentRunId;
        /// <summary>
        /// CdCarga of the run opened by the latest call. Zero means no run was recorded, and the
        /// catch block finalizes only when this is above zero, so a task whose CdCarga is zero or
        /// negative is never finalized with an error.
        /// </summary>
        private int _currentCdCarga = 0;

        public TaskProcessingService(
            ILogger<TaskProcessingService> logger,
            IQueryExecutionService queryExecutionService,
            ICompressionService compressionService,
            IIngestService ingestService,
            ILoggingService loggingService,
            IOptions<AgentSettings> agentSettings)
        {
            _logger = logger;
            _queryExecutionService = queryExecutionService;
            _compressionService = compressionService;
            _ingestService = ingestService;
            _loggingService = loggingService;
            // Settings are read once here, so later changes to the options are not seen by this
            // instance.
            _agentSettings = agentSettings.Value;
        }

        /// <summary>
        /// Processa uma tarefa completa: extrai dados, comprime, envia lotes e finaliza
        /// </summary>
        /// <param name="task">Informações da tarefa</param>
        /// <param name="cancellationToken">Token de cancelamento</param>
        /// <returns>Tarefa assíncrona</returns>
        public async Task ProcessTaskAsync(TaskInfo task, CancellationToken cancellationToken = default)
        {
            // Resetting both fields keeps a failure before StartRunAsync in this call from
            // finalizing the run left by a previous call on the same instance.
            _currentRunId = null;
            _currentCdCarga = 0;

            try
            {
                _logger.LogInformation("Iniciando processamento da tarefa: {TaskId}", task.TaskId);
                
                var logDetails = 
                    $"TaskId: {task.TaskId}\n" +
                    $"CdCarga: {task.CdCarga}\n" +
                    $"TipoRun: {task.TipoRun}\n" +
                    $"Datasets: {task.Datasets.Count}";

                await _loggingService.LogInfoAsync(
                    "TASK_PROCESSING_START", 
                    $"Iniciando processamento da tarefa {task.TaskId}", 
                    logDetails, 
                    cancellationToken);

                // Preparar parâmetros de data
                var parameters = new Dictionary<string, object>();
                // Only non-empty dates become query parameters. A null or empty date leaves the
                // key out rather than mapping it to an empty string.
                if (!string.IsNullOrEmpty(task.FromDate))
                    parameters["FROM_DATE"] = task.FromDate;
                if (!string.IsNullOrEmpty(task.ToDate))
                    parameters["TO_DATE"] = task.ToDate;

                // Iniciar run no servidor de ingestão
                var startRunResponse = await _ingestService.StartRunAsync(
                    task.TaskId, 
                    task.CdCarga, 
                    task.TipoRun, 
                    cancellationToken);

                var runId = startRunResponse.RunId;
                // These are stored right after the run starts, so any later exception in this
                // method leads the catch block to close this run.
                _currentRunId = runId; // Armazenar runId atual
                _currentCdCarga = task.CdCarga; // Armazenar cdCarga atual
                _logger.LogInformation("Run iniciado com sucesso. RunId: {RunId}", runId);

                // Keyed by dataset name. If two datasets share a name, only the last one's count
                // reaches the commit.
                var batchCounts = new Dictionary<string, int>();

                // Processar cada dataset
                foreach (var dataset in task.Datasets)
                {
                    _logger.LogInformation("Processando dataset: {Dataset}", dataset.Name);

                    try
                    {
                        // Executar queries do dataset
                        var data = await _queryExecutionService.ExecuteDatasetQueriesAsync(
                            task.Source,
                            dataset.Queries,
                            parameters,
                            cancellationToken);

                        _logger.LogInformation("Dataset {Dataset} extraído com {RecordCount} registros", 
                            dataset.Name, data.Count);

                        // Dividir em lotes e enviar
                        var batchCount = await SendDatasetBatchesAsync(
                            runId, 
                            dataset.Name, 
                            data, 
                            task.Upload, 
                            cancellationToken);

                        // A dataset that returns no rows is recorded with a count of 0, so it
                        // still appears in the commit.
                        batchCounts[dataset.Name] = batchCount;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Erro ao processar dataset {Dataset}", dataset.Name);
                        // Rethrowing skips the remaining datasets and the commit, and moves
                        // control to the outer catch block, which handles the failure as a task
                        // error.
                        throw;
                    }
                }

                // Finalizar run
                var expectedBatches = batchCounts.Select(kvp => new ExpectedBatch
                {
                    Dataset = kvp.Key,
                    Count = kvp.Value
                }).ToList();

                // The commit lists the expected batch count for each dataset, matching the batch
                // numbers 1..n that SendBatchAsync has already sent.
                await _ingestService.CommitRunAsync(runId, task.CdCarga, expectedBatches, cancellationToken);

                _logger.LogInformation("Tarefa {TaskId} processada com sucesso", task.TaskId);
                
                var successDetails = 
                    $"TaskId: {task.TaskId}\n" +
                    $"RunId: {runId}\n" +
                    $"Datasets processados: {batchCounts.Count}\n" +
                    $"Total de batches: {batchCounts.Values.Sum()}";

                await _loggingService.LogInfoAsync(
                    "TASK_PROCESSING_SUCCESS", 
                    $"Tarefa {task.TaskId} processada com sucesso", 
                    successDetails, 
                    cancellationToken);
            }
            catch (Exception ex)
            {
                // This block does not rethrow, so the caller sees normal completion even when the
                // task failed. The failure shows up only in the logs and in the finalized run.
                _logger.LogError(ex, "Erro ao processar tarefa {TaskId}", task.TaskId);
                
                var errorDetails = 
                    $"TaskId: {task.TaskId}\n" +
                    $"CdCarga: {task.CdCarga}\n" +
                    $"TipoRun: {task.TipoRun}";

                await _loggingService.LogErrorAsync(
                    "TASK_PROCESSING_ERROR", 
                    $"Erro ao processar tarefa {task.TaskId}", 
                    ex, 
                    errorDetails, 
                    cancellationToken);

                // Tentar finalizar run com erro se foi criado
                if (!string.IsNullOrEmpty(_currentRunId) && _currentCdCarga > 0)
                {
                    // A failure while finalizing is only logged, so it neither hides the original
                    // error nor escapes this method.
                    try
                    {
                        _logger.LogInformation("Iniciando finalização de run com erro. RunId: {RunId}, CdCarga: {CdCarga}, Erro: {ErrorMessage}", 
                            _currentRunId, _currentCdCarga, ex.Message);
                        // The server receives the error message plus the exception type name and
                        // stack trace as detail text.
                        await _ingestService.FinalizeRunWithErrorAsync(_currentRunId, _currentCdCarga, ex.Message, 
                            $"Exception: {ex.GetType().Name}\nStackTrace: {ex.StackTrace}", cancellationToken);
                        _logger.LogInformation("Run finalizado com erro com sucesso. RunId: {RunId}", _currentRunId);
                    }
                    catch (Exception finalizeEx)
                    {
                        _logger.LogError(finalizeEx, "Erro ao finalizar run com erro. RunId: {RunId}. Erro de finalização: {FinalizeError}", 
                            _currentRunId, finalizeEx.Message);
                    }
                }
                else
                {
                    // Reached when the failure happened before the run started, or when the task's
                    // CdCarga is not positive.
                    _logger.LogWarning("Não foi possível finalizar run com erro. RunId vazio ou CdCarga inválido. RunId: {RunId}, CdCarga: {CdCarga}", 
                        _currentRunId, _currentCdCarga);
                }
            }
        }

        /// <summary>
        /// Builds batches greedily, in the order the rows arrive, and returns the number of batches
        /// sent. Example: with MaxRowsPerBatch 2, MaxBytesPerBatch 100 and three records of 40
        /// bytes each, record 2 joins batch 1 (80 ≤ 100). At record 3 the batch already holds 2
        /// rows, so batch 1 is sent, and record 3 goes out as batch 2 in the final flush, giving a
        /// result of 2. A record larger than MaxBytesPerBatch on its own is still sent, alone in
        /// its batch.
        /// </summary>
        private async Task<int> SendDatasetBatchesAsync(string runId, string dataset, List<Dictionary<string, object?>> data, UploadSettings uploadSettings, CancellationToken cancellationToken = default)
        {
            var batchNumber = 0;
            var currentBatch = new List<Dictionary<string, object?>>();
            var currentBatchSize = 0;

            foreach (var record in data)
            {
                var recordJson = JsonSerializer.Serialize(record);
                // Each record's size is counted with a trailing newline. The payload built in
                // SendBatchAsync has one fewer newline than this sum, so the real payload is
                // slightly smaller than the tracked size.
                var recordBytes = Encoding.UTF8.GetBytes(recordJson + "\n");

                // The limits are checked before the record is added, so a full batch is sent first
                // and the record then starts the next batch.
                if (currentBatch.Count >= uploadSettings.MaxRowsPerBatch || 
                    currentBatchSize + recordBytes.Length > uploadSettings.MaxBytesPerBatch)
                {
                    // This guard stops an empty batch from being sent when a batch that is still
                    // empty meets a limit, such as the first record already exceeding the byte
                    // limit.
                    if (currentBatch.Count > 0)
                    {
                        // The pre-increment numbers batches from 1 with no gaps.
                        await SendBatchAsync(runId, dataset, ++batchNumber, currentBatch, cancellationToken);
                        currentBatch.Clear();
                        currentBatchSize = 0;
                    }
                }

                currentBatch.Add(record);
                currentBatchSize += recordBytes.Length;
            }

            // Enviar último lote se houver dados
            if (currentBatch.Count > 0)
            {
                await SendBatchAsync(runId, dataset, ++batchNumber, currentBatch, cancellationToken);
            }

            // This is 0 when the dataset has no rows, since nothing is sent then.
            return batchNumber;
        }

        /// <summary>
        /// Serializes the records again as JSON lines, compresses them, and sends them. The same
        /// detail text is used for the start and success log entries.
        /// </summary>
        private async Task SendBatchAsync(string runId, string dataset, int batchNumber, List<Dictionary<string, object?>> records, CancellationToken cancellationToken = default)
        {
            try
            {
                // Converter registros para JSONL
                var jsonlData = string.Join("\n", records.Select(r => JsonSerializer.Serialize(r)));
                // The lines are joined with "\n" and have no trailing newline.
                var uncompressedBytes = Encoding.UTF8.GetBytes(jsonlData);

                // Comprimir dados
                var compressedData = _compressionService.CompressGzip(uncompressedBytes);
                // The hash is taken over the uncompressed JSONL bytes, not the gzip output, and is
                // sent with the compressed data.
                var sha256Hash = _compressionService.CalculateSha256Hash(uncompressedBytes);

                _logger.LogInformation("Enviando batch {BatchNumber} para dataset {Dataset}. Tamanho original: {OriginalSize} bytes, Comprimido: {CompressedSize} bytes", 
                    batchNumber, dataset, uncompressedBytes.Length, compressedData.Length);

                var batchDetails = 
                    $"RunId: {runId}\n" +
                    $"Dataset: {dataset}\n" +
                    $"Batch: {batchNumber}\n" +
                    $"Registros: {records.Count}\n" +
                    $"Tamanho original: {uncompressedBytes.Length} bytes\n" +
                    $"Tamanho comprimido: {compressedData.Length} bytes\n" +
                    $"Hash SHA256: {sha256Hash}";

                await _loggingService.LogInfoAsync(
                    "BATCH_SEND_START", 
                    $"Enviando batch {batchNumber} para dataset {dataset}", 
                    batchDetails, 
                    cancellationToken);

                // Enviar para a API
                await _ingestService.SendBatchAsync(runId, dataset, batchNumber, compressedData, records.Count, sha256Hash, cancellationToken);

                // This is logged only after SendBatchAsync returns without throwing.
                await _loggingService.LogInfoAsync(
                    "BATCH_SEND_SUCCESS", 
                    $"Batch {batchNumber} enviado com sucesso para dataset {dataset}", 
                    batchDetails, 
                    cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao enviar batch {BatchNumber} para dataset {Dataset}", batchNumber, dataset);
                
                var errorDetails = 
                    $"RunId: {runId}\n" +
                    $"Dataset: {dataset}\n" +
                    $"Batch: {batchNumber}\n" +
                    $"Registros: {records.Count}";

                await _loggingService.LogErrorAsync(
                    "BATCH_SEND_ERROR", 
                    $"Erro ao enviar batch {batchNumber} para dataset {dataset}", 
                    ex, 
                    errorDetails, 
                    cancellationToken);
                // Rethrowing stops the dataset loop in ProcessTaskAsync, so the batches that
                // follow are not sent and the run is not committed.
                throw;
            }
        }
    }
}
