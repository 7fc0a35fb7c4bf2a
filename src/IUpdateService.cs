using System.Threading;
using System.Threading.Tasks;
using ObtaLix.Models;

namespace ObtaLix.Services;

/// <summary>
/// Interface for update service
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// Checks if an update is available
    /// </summary>
    /// <param name="updateInfo">Current update information</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if update is available</returns>
    Task<bool> IsUpdateAvailableAsync(UpdateInfo updateInfo, CancellationToken cancellationToken = default);

    /// <summary>
    /// Downloads an update
    /// </summary>
    /// <param name="updateInfo">Update information</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Local path to downloaded file</returns>
    Task<string> DownloadUpdateAsync(UpdateInfo updateInfo, CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates an update file
    /// </summary>
    /// <param name="filePath">Path to update file</param>
    /// <param name="expectedSha256">Expected SHA256 hash</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if validation passes</returns>
    Task<bool> ValidateUpdateAsync(string filePath, string expectedSha256, CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies an update (shutdown, swap, restart)
    /// </summary>
    /// <param name="filePath">Path to downloaded update</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task ApplyUpdateAsync(string filePath, CancellationToken cancellationToken = default);
}
