/*
 * Runs the agent's main loop until the host stops it. Each cycle checks in, processes an offered
 * update when FlAutoUpdate equals 1, then handles the received tasks one after another. The cycle
 * ends with a wait of CheckInIntervalSeconds. Failures inside a cycle are logged, and the loop
 * continues.
 */
using ObtaLix.Config;
using ObtaLix.Services;
using Microsoft.Extensions.Options;

namespace ObtaLix;

/// <summary>
/// Ciclo do agente: check-in no início e a cada CheckInIntervalSeconds, atualização oferecida (FlAutoUpdate = 1) e cada tarefa recebida
/// </summary>
public class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;
    private readonly ICheckInService _checkInService;
    private readonly ITaskProcessingService _taskProcessingService;
    private readonly IUpdateOrchestrationService _updateOrchestrationService;
    private readonly AgentSettings _agentSettings;
    private readonly UpdateSettings _updateSettings;

    public Worker(
        ILogger<Worker> logger,
        ICheckInService checkInService,
        ITaskProcessingService taskProcessingService,
        IUpdateOrchestrationService updateOrchestrationService,
        IOptions<AgentSettings> agentSettings,
        IOptions<UpdateSettings> updateSettings)
    {
        _logger = logger;
        _checkInService = checkInService;
        _taskProcessingService = taskProcessingService;
        _updateOrchestrationService = updateOrchestrationService;
        _agentSettings = agentSettings.Value;
        _updateSettings = updateSettings.Value;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var checkInResponse = await _checkInService.CheckInAsync(stoppingToken);

                // The update is handled before any task of the same check-in.
                if (_updateSettings.FlAutoUpdate == 1 && checkInResponse.Update != null)
                {
                    await _updateOrchestrationService.ProcessUpdateAsync(checkInResponse.Update, stoppingToken);
                }

                // Tasks run sequentially. If one throws, the remaining tasks from this check-in
                // are skipped until the next cycle.
                foreach (var task in checkInResponse.Tasks)
                {
                    await _taskProcessingService.ProcessTaskAsync(task, stoppingToken);
                }
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogError(ex, "Falha no check-in. Nova tentativa em {Interval} segundos", _agentSettings.CheckInIntervalSeconds);
            }

            // The delay runs after the cycle's work finishes, so cycles are spaced by work time
            // plus interval. For example, 45 seconds of tasks with the default 60 gives about 105
            // seconds between check-ins. Cancellation during the wait throws and ends the loop.
            await Task.Delay(TimeSpan.FromSeconds(_agentSettings.CheckInIntervalSeconds), stoppingToken);
        }
    }
}
