using System.Threading;
using System.Threading.Tasks;
using ObtaLix.Models;

namespace ObtaLix.Services;

/// <summary>
/// Interface for task processing service
/// </summary>
public interface ITaskProcessingService
{
    /// <summary>
    /// Processes a single task
    /// </summary>
    /// <param name="task">Task to process</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task ProcessTaskAsync(TaskInfo task, CancellationToken cancellationToken = default);
}
