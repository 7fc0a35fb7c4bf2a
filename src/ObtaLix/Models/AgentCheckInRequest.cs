namespace ObtaLix.Models;

/// <summary>
/// Requisição de check-in do agente.
/// </summary>
public class AgentCheckInRequest
{
    public string AgentId { get; set; } = string.Empty;
    public string AgentVersion { get; set; } = string.Empty;
    public Dictionary<string, bool> Capabilities { get; set; } = new();
}
