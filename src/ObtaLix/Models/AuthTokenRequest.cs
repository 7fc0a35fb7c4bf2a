namespace ObtaLix.Models;

/// <summary>
/// Requisição de autenticação do agente.
/// </summary>
public class AuthTokenRequest
{
    public string AgentId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
}
