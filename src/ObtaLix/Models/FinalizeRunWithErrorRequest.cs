namespace ObtaLix.Models;

/// <summary>
/// Requisição de finalização de run com erro.
/// </summary>
public class FinalizeRunWithErrorRequest
{
    public int CdCarga { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public string? ErrorDetails { get; set; }
}
