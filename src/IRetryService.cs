using System;
using System.Threading;
using System.Threading.Tasks;

namespace ObtaLix.Services;

/// <summary>
/// Interface for retry service with exponential backoff
/// </summary>
public interface IRetryService
{
    /// <summary>
    /// Executes an operation with exponential backoff retry
    /// </summary>
    /// <typeparam name="T">Return type</typeparam>
    /// <param name="operation">Operation to execute</param>
    /// <param name="operationName">Name of the operation for logging</param>
    /// <param name="maxAttempts">Maximum number of attempts</param>
    /// <param name="initialDelaySeconds">Initial delay in seconds</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Operation result</returns>
    Task<T> ExecuteWithRetryAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        string operationName,
        int maxAttempts = 3,
        int initialDelaySeconds = 5,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Executes an operation with exponential backoff retry (void)
    /// </summary>
    /// <param name="operation">Operation to execute</param>
    /// <param name="operationName">Name of the operation for logging</param>
    /// <param name="maxAttempts">Maximum number of attempts</param>
    /// <param name="initialDelaySeconds">Initial delay in seconds</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task ExecuteWithRetryAsync(
        Func<CancellationToken, Task> operation,
        string operationName,
        int maxAttempts = 3,
        int initialDelaySeconds = 5,
        CancellationToken cancellationToken = default);
}
