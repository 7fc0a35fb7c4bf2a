using ObtaLix.Models;

namespace ObtaLix.Services;

/// <summary>
/// Interface para o serviço de check-in do DataCollector.
/// </summary>
public interface ICheckInService
{
    /// <summary>
    /// Realiza o check-in do DataCollector com a API.
    /// </summary>
    /// <param name="cancellationToken">Token de cancelamento.</param>
    /// <returns>Resposta do check-in contendo as queries a executar.</returns>
    Task<AgentCheckInResponse> CheckInAsync(CancellationToken cancellationToken = default);
}
