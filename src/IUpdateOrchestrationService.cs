using System.Threading;
using System.Threading.Tasks;
using ObtaLix.Models;

namespace ObtaLix.Services;

/// <summary>
/// Interface for update orchestration service
/// </summary>
public interface IUpdateOrchestrationService
{
    /// <summary>
    /// Processes an update from initial check to completion
    /// </summary>
    /// <param name="updateInfo">Update information</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task ProcessUpdateAsync(UpdateInfo updateInfo, CancellationToken cancellationToken = default);
}
