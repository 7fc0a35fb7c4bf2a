/*
 * Holds one compressed batch with its run, dataset, hash, timestamps and retry count so it can be
 * queued and resent later. String and byte-array properties default to empty rather than null.
 */
namespace ObtaLix.Services;

/// <summary>
/// Batch na fila para reenvio posterior
/// </summary>
public class QueuedBatch
{
    public int BatchNumber { get; set; }
    public int RecordCount { get; set; }
    public byte[] CompressedData { get; set; } = Array.Empty<byte>();
    public string Sha256Hash { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public int RetryCount { get; set; }
    public DateTime LastRetryAt { get; set; }
    public string QueueId { get; set; } = string.Empty;
    public string RunId { get; set; } = string.Empty;
    public string Dataset { get; set; } = string.Empty;
}
