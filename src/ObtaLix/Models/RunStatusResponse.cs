namespace ObtaLix.Models;

/// <summary>
/// Status de uma run.
/// </summary>
public class RunStatusResponse
{
    public string RunId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}
