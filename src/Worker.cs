using ObtaLix.Config;
using ObtaLix.Services;
using Microsoft.Extensions.Options;

namespace ObtaLix;

/// <summary>
/// Ciclo do agente: check-in no início e a cada CheckInIntervalSeconds, repassando cada tarefa recebida
/// </summary>
public class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;
    private readonly ICheckInService _checkInService;
    private readonly ITaskProcessingService _taskProcessingService;
    private readonly AgentSettings _agentSettings;

    public Worker(
        ILogger<Worker> logger,
        ICheckInService checkInService,
        ITaskProcessingService taskProcessingService,
        IOptions<AgentSettings> agentSettings)
    {
        _logger = logger;
        _checkInService = checkInService;
        _taskProcessingService = taskProcessingService;
        _agentSettings = agentSettings.Value;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var checkInResponse = await _checkInService.CheckInAsync(stoppingToken);

                foreach (var task in checkInResponse.Tasks)
                {
                    await _taskProcessingService.ProcessTaskAsync(task, stoppingToken);
                }
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogError(ex, "Falha no check-in. Nova tentativa em {Interval} segundos", _agentSettings.CheckInIntervalSeconds);
            }

            await Task.Delay(TimeSpan.FromSeconds(_agentSettings.CheckInIntervalSeconds), stoppingToken);
        }
    }
}
