namespace ObtaLix.Models;

/// <summary>
/// Resposta do envio de um lote.
/// </summary>
public class IngestBatchResponse
{
    public string BatchId { get; set; } = string.Empty;
}
