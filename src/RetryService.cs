/*
 * Runs an async operation up to maxAttempts times, waiting between failures with a delay that
 * doubles after each wait and is capped at 300 seconds. The exception from the final attempt is
 * logged and rethrown unchanged. The non-generic overload reuses this loop.
 */
namespace ObtaLix.Services;

/// <summary>
/// Serviço para executar operações com retry e exponential backoff
/// </summary>
public class RetryService : IRetryService
{
    private readonly ILogger<RetryService> _logger;

    public RetryService(ILogger<RetryService> logger)
    {
        _logger = logger;
    }

    public async Task<T> ExecuteWithRetryAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        string operationName,
        int maxAttempts = 3,
        int initialDelaySeconds = 5,
        CancellationToken cancellationToken = default)
    {
        var attempt = 0;
        var delaySeconds = initialDelaySeconds;

        // With the defaults (3 attempts, 5 s), attempt 1 fails and waits 5 s, attempt 2 fails and
        // waits 10 s, and attempt 3's failure is rethrown; longer runs wait 20, 40, 80, 160, then
        // 300 s.
        while (attempt < maxAttempts)
        {
            try
            {
                attempt++;
                _logger.LogInformation(
                    "Tentativa {Attempt} de {MaxAttempts} para: {OperationName}",
                    attempt, maxAttempts, operationName);

                var result = await operation(cancellationToken);
                
                if (attempt > 1)
                {
                    _logger.LogInformation(
                        "Operação {OperationName} bem-sucedida após {Attempts} tentativas",
                        operationName, attempt);
                }

                return result;
            }
            catch (Exception ex) when (attempt < maxAttempts)
            {
                // The when filter is false on the last attempt, so that failure skips the wait and
                // goes to the catch below.
                _logger.LogWarning(ex,
                    "Tentativa {Attempt} falhou para {OperationName}. Aguardando {DelaySeconds} segundos antes de tentar novamente...",
                    attempt, operationName, delaySeconds);

                try
                {
                    // Cancelling the token during the wait ends the loop with no further attempts.
                    await Task.Delay(TimeSpan.FromSeconds(delaySeconds), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    _logger.LogInformation("Operação {OperationName} foi cancelada", operationName);
                    throw;
                }

                // Exponential backoff
                delaySeconds = Math.Min(delaySeconds * 2, 300); // Max 5 minutos
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Operação {OperationName} falhou após {Attempts} tentativas",
                    operationName, attempt);
                throw;
            }
        }

        // Reached only when maxAttempts is zero or negative, because every pass returns, rethrows
        // or retries.
        throw new InvalidOperationException(
            $"Não foi possível executar {operationName} após {maxAttempts} tentativas");
    }

    public async Task ExecuteWithRetryAsync(
        Func<CancellationToken, Task> operation,
        string operationName,
        int maxAttempts = 3,
        int initialDelaySeconds = 5,
        CancellationToken cancellationToken = default)
    {
        // The true result is discarded and only lets the generic loop run an operation with no
        // value.
        await ExecuteWithRetryAsync(
            async ct =>
            {
                await operation(ct);
                return true;
            },
            operationName,
            maxAttempts,
            initialDelaySeconds,
            cancellationToken);
    }
}
