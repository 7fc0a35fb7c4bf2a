namespace ObtaLix.Models;

/// <summary>
/// Resposta de autenticação: token JWT e sua expiração.
/// </summary>
public class AuthTokenResponse
{
    public string AccessToken { get; set; } = string.Empty;
    public DateTime DataExpiracao { get; set; }
}
