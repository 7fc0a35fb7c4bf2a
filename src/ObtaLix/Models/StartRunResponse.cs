namespace ObtaLix.Models;

/// <summary>
/// Resposta de início de run.
/// </summary>
public class StartRunResponse
{
    public string RunId { get; set; } = string.Empty;
}
