using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ObtaLix.Config;
using ObtaLix.Models;

namespace ObtaLix.Services;

/// <summary>
/// Interface para serviço de autenticação JWT.
/// </summary>
public interface IAuthenticationService
{
    /// <summary>
    /// Autentica na API usando ClientSecret do agente e retorna o token JWT.
    /// </summary>
    /// <param name="cancellationToken">Token de cancelamento.</param>
    /// <returns>Resposta de autenticação, contendo AccessToken e DataExpiracao.</returns>
    Task<AuthTokenResponse> AuthenticateAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Verifica se o token atual ainda é válido.
    /// </summary>
    /// <returns>True se o token é válido, false caso contrário.</returns>
    bool IsTokenValid();
    
    /// <summary>
    /// Obtém o token atual ou renova se necessário.
    /// </summary>
    /// <returns>Token JWT válido.</returns>
    string GetAccessToken();
    
    /// <summary>
    /// Limpa o token armazenado.
    /// </summary>
    void ClearToken();
    
    /// <summary>
    /// Invalida o token atual forçando renovação na próxima chamada.
    /// Útil quando recebe erro 401.
    /// </summary>
    void InvalidateToken();
}
