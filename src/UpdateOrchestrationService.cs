/*
 * Runs the update steps in a fixed order: version check, download, SHA256 check and apply. Each
 * step depends on the previous one, and the remote log receives an event before and after the key
 * steps. Any exception from any step is caught, logged locally and reported remotely, so the
 * method returns normally and its caller continues with its own work.
 */
using ObtaLix.Models;

namespace ObtaLix.Services;

/// <summary>
/// Orquestra a atualização: disponibilidade, download, validação e aplicação, cada passo reportado à API
/// </summary>
public class UpdateOrchestrationService : IUpdateOrchestrationService
{
    private readonly ILogger<UpdateOrchestrationService> _logger;
    private readonly IUpdateService _updateService;
    private readonly ILoggingService _loggingService;

    public UpdateOrchestrationService(
        ILogger<UpdateOrchestrationService> logger,
        IUpdateService updateService,
        ILoggingService loggingService)
    {
        _logger = logger;
        _updateService = updateService;
        _loggingService = loggingService;
    }

    public async Task ProcessUpdateAsync(UpdateInfo updateInfo, CancellationToken cancellationToken = default)
    {
        try
        {
            // An offer that is not newer ends the method before anything is downloaded or
            // reported.
            if (!await _updateService.IsUpdateAvailableAsync(updateInfo, cancellationToken))
            {
                _logger.LogInformation("Versão {Version} oferecida não é mais nova. Nenhuma atualização.", updateInfo.Version);
                return;
            }

            await _loggingService.LogInfoAsync("UPDATE_DOWNLOAD_START", $"Baixando atualização {updateInfo.Version}", updateInfo.DownloadUrl, cancellationToken);
            var filePath = await _updateService.DownloadUpdateAsync(updateInfo, cancellationToken);

            if (!await _updateService.ValidateUpdateAsync(filePath, updateInfo.Sha256, cancellationToken))
            {
                // A package whose hash does not match is deleted before returning, so it is not
                // left on disk.
                File.Delete(filePath);
                _logger.LogWarning("Atualização {Version} recusada: SHA256 não confere", updateInfo.Version);
                await _loggingService.LogWarningAsync("UPDATE_VALIDATION_FAILED", $"SHA256 da atualização {updateInfo.Version} não confere", $"Esperado: {updateInfo.Sha256}", cancellationToken);
                return;
            }

            await _loggingService.LogInfoAsync("UPDATE_APPLY_START", $"Aplicando atualização {updateInfo.Version}", filePath, cancellationToken);
            await _updateService.ApplyUpdateAsync(filePath, cancellationToken);
            // This event is sent only if ApplyUpdateAsync returns. If the apply step throws, the
            // catch block reports UPDATE_ERROR instead.
            await _loggingService.LogInfoAsync("UPDATE_APPLIED", $"Atualização {updateInfo.Version} aplicada. Reiniciando.", null, cancellationToken);
        }
        catch (Exception ex)
        {
            // Uma atualização que falha não interrompe o agente
            _logger.LogError(ex, "Erro ao processar atualização {Version}", updateInfo.Version);
            await _loggingService.LogErrorAsync("UPDATE_ERROR", $"Erro ao processar atualização {updateInfo.Version}", ex, null, cancellationToken);
        }
    }
}
