namespace ObtaLix.Models;

/// <summary>
/// Requisição de início de run.
/// </summary>
public class StartRunRequest
{
    public string AgentId { get; set; } = string.Empty;
    public string TaskId { get; set; } = string.Empty;
    public int CdCarga { get; set; }
    public string TipoRun { get; set; } = string.Empty;
}
