using System;
using System.Threading;
using System.Threading.Tasks;

namespace ObtaLix.Services;

/// <summary>
/// Interface for logging service that sends events to HS Data API and also logs to Serilog
/// </summary>
public interface ILoggingService
{
    /// <summary>
    /// Logs an event to both HS Data API and Serilog
    /// </summary>
    /// <param name="eventType">Type of event</param>
    /// <param name="message">Log message</param>
    /// <param name="level">Log level: INFO, WARNING, ERROR</param>
    /// <param name="details">Additional details</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task LogEventAsync(string eventType, string message, string level = "INFO", string? details = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Logs an info event
    /// </summary>
    Task LogInfoAsync(string eventType, string message, string? details = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Logs an error event
    /// </summary>
    Task LogErrorAsync(string eventType, string message, Exception? exception = null, string? details = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Logs a warning event
    /// </summary>
    Task LogWarningAsync(string eventType, string message, string? details = null, CancellationToken cancellationToken = default);
}
