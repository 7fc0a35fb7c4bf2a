namespace ObtaLix.Models;

/// <summary>
/// Limites de cada lote enviado.
/// </summary>
public class UploadSettings
{
    public int MaxRowsPerBatch { get; set; } = 10000;
    public int MaxBytesPerBatch { get; set; } = 5 * 1024 * 1024;
}
