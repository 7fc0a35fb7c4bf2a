/*
 * Downloads, checks and installs an agent update offered at check-in. IsUpdateAvailableAsync
 * compares the offered version string with the running assembly's version. DownloadUpdateAsync
 * fetches the package with a bearer token under the retry service and returns the saved zip path.
 * ValidateUpdateAsync hashes that file against the offered SHA256, and ApplyUpdateAsync extracts
 * it, backs up the app folder, swaps the files in place and starts a new process. The methods
 * share no state beyond the injected services and settings, and each later step takes the file
 * path that the download returns.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using ObtaLix.Config;
using ObtaLix.Models;
using Microsoft.Extensions.Options;

namespace ObtaLix.Services;

/// <summary>
/// Serviço de auto-update: verifica, baixa, valida e aplica o pacote de atualização
/// </summary>
public class UpdateService : IUpdateService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<UpdateService> _logger;
    private readonly IAuthenticationService _authService;
    private readonly IRetryService _retryService;
    private readonly ICompressionService _compressionService;
    private readonly IHostApplicationLifetime _lifetime;
    /// <summary>
    /// Settings are read once in the constructor, so later changes to the options do not reach this
    /// instance.
    /// </summary>
    private readonly UpdateSettings _updateSettings;

    public UpdateService(
        HttpClient httpClient,
        ILogger<UpdateService> logger,
        IAuthenticationService authService,
        IRetryService retryService,
        ICompressionService compressionService,
        IHostApplicationLifetime lifetime,
        IOptions<UpdateSettings> updateSettings)
    {
        _httpClient = httpClient;
        _logger = logger;
        _authService = authService;
        _retryService = retryService;
        _compressionService = compressionService;
        _lifetime = lifetime;
        _updateSettings = updateSettings.Value;
        // HttpClient accepts a Timeout change only before it sends its first request, so this
        // assignment needs a client that has not been used yet. The value applies to every request
        // on this client, not only to downloads.
        _httpClient.Timeout = TimeSpan.FromSeconds(_updateSettings.DownloadTimeoutSeconds);
    }

    /// <summary>
    /// Verifica se a versão oferecida é mais nova que a versão do assembly em execução
    /// </summary>
    public Task<bool> IsUpdateAvailableAsync(UpdateInfo updateInfo, CancellationToken cancellationToken = default)
    {
        // An assembly with no version counts as 0.0, so any offer that parses and is above 0.0 is
        // treated as newer.
        var currentVersion = typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0);
        var available = Version.TryParse(updateInfo.Version, out var offeredVersion) && offeredVersion > currentVersion;

        _logger.LogInformation("Versão atual: {CurrentVersion}, versão oferecida: {OfferedVersion}, atualização disponível: {Available}",
            currentVersion, updateInfo.Version, available);

        return Task.FromResult(available);
    }

    /// <summary>
    /// Baixa o pacote de atualização para UpdatePath, com timeout e tentativas de UpdateSettings
    /// </summary>
    public async Task<string> DownloadUpdateAsync(UpdateInfo updateInfo, CancellationToken cancellationToken = default)
    {
        try
        {
            // The whole attempt runs inside the retry call: token check, request, status check and
            // file write.
            return await _retryService.ExecuteWithRetryAsync(async ct =>
            {
                // Garantir que estamos autenticados
                if (!_authService.IsTokenValid())
                {
                    // The token is checked again on each attempt, so a token that expires between
                    // retries is renewed before the next request.
                    await _authService.AuthenticateAsync(ct);
                }

                // A new request message is built on each attempt because HttpClient refuses to
                // send the same HttpRequestMessage twice.
                var httpRequest = new HttpRequestMessage(HttpMethod.Get, updateInfo.DownloadUrl);
                httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _authService.GetAccessToken());

                var response = await _httpClient.SendAsync(httpRequest, ct);

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("Erro ao baixar atualização: {StatusCode}", response.StatusCode);
                    // A status outside 2xx fails the attempt here, before anything is written, so
                    // an error body never lands in the zip file.
                    throw new Exception($"Erro ao baixar atualização: {response.StatusCode}");
                }

                Directory.CreateDirectory(_updateSettings.UpdatePath);
                // The version becomes part of the file name; for example, version "2.0.1" is saved
                // as UpdatePath/ObtaLix-2.0.1.zip.
                var filePath = Path.Combine(_updateSettings.UpdatePath, $"ObtaLix-{updateInfo.Version}.zip");
                // The whole body is read into memory before it is written. A later attempt, or a
                // repeat download of the same version, overwrites the same file.
                await File.WriteAllBytesAsync(filePath, await response.Content.ReadAsByteArrayAsync(ct), ct);

                _logger.LogInformation("Atualização {Version} baixada em {FilePath}", updateInfo.Version, filePath);

                return filePath;
            }, "Download da atualização", _updateSettings.MaxDownloadRetries, _updateSettings.DownloadRetryDelaySeconds, cancellationToken);
        }
        catch (Exception ex)
        {
            // This logs once more after the retry service has given up (or after cancellation),
            // then rethrows the same exception.
            _logger.LogError(ex, "Erro ao baixar atualização");
            throw;
        }
    }

    /// <summary>
    /// Valida o SHA256 do pacote baixado
    /// </summary>
    public async Task<bool> ValidateUpdateAsync(string filePath, string expectedSha256, CancellationToken cancellationToken = default)
    {
        try
        {
            var sha256Hash = _compressionService.CalculateSha256Hash(await File.ReadAllBytesAsync(filePath, cancellationToken));
            // The comparison ignores case, so an expected hash in upper-case hex still matches. A
            // mismatch returns false instead of throwing, and the caller decides what to do.
            var valid = string.Equals(sha256Hash, expectedSha256, StringComparison.OrdinalIgnoreCase);

            _logger.LogInformation("Validação da atualização: esperado {Expected}, calculado {Actual}, válido: {Valid}",
                expectedSha256, sha256Hash, valid);

            return valid;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao validar atualização");
            // Only read or hashing failures reach this catch, for example a missing file; they are
            // logged and rethrown.
            throw;
        }
    }

    /// <summary>
    /// Aplica a atualização: backup da pasta do app, substituição dos arquivos e reinício
    /// </summary>
    public Task ApplyUpdateAsync(string filePath, CancellationToken cancellationToken = default)
    {
        try
        {
            var appPath = AppContext.BaseDirectory;
            var processPath = Environment.ProcessPath!; // lido antes da troca, que move o executável para o lado
            // The trailing separator makes the StartsWith filter below match only files inside the
            // update folder, not a sibling folder whose name merely begins with the same text.
            var updatePath = Path.GetFullPath(_updateSettings.UpdatePath) + Path.DirectorySeparatorChar;
            // One timestamp, to the second, names both the extraction and the backup folder of
            // this run, so a pair can be matched later.
            var stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            var extractPath = Path.Combine(updatePath, $"extracted-{stamp}");
            var backupPath = Path.Combine(updatePath, $"backup-{stamp}");

            // ExtractToDirectory throws if a file already exists at the destination, which is why
            // each run extracts into a newly named folder.
            ZipFile.ExtractToDirectory(filePath, extractPath);

            // Backup da pasta do app, sem a pasta de updates
            foreach (var file in Directory.GetFiles(appPath, "*", SearchOption.AllDirectories).Where(f => !f.StartsWith(updatePath)))
            {
                // Relative paths keep the app's folder layout inside the backup, so the rollback
                // below can find a file's backup by the same relative path.
                var target = Path.Combine(backupPath, Path.GetRelativePath(appPath, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // The copy does not overwrite; the backup folder is new for this run and starts
                // empty.
                File.Copy(file, target);
            }

            _logger.LogInformation("Backup da pasta do app criado em {BackupPath}", backupPath);

            // Os arquivos em uso pelo processo são movidos para o lado antes da cópia dos novos
            var replaced = new List<string>();
            try
            {
                foreach (var file in Directory.GetFiles(extractPath, "*", SearchOption.AllDirectories))
                {
                    var target = Path.Combine(appPath, Path.GetRelativePath(extractPath, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // Only files that the package also contains are touched; other files in the
                    // app folder stay as they are.
                    if (File.Exists(target))
                    {
                        // An existing target is renamed to name.old, overwriting any .old left by
                        // an earlier update, so the copy below creates a new file instead of
                        // writing into one that may be in use.
                        File.Move(target, target + ".old", true);
                    }
                    // The target is recorded before the copy, so a copy that fails after the
                    // rename is still rolled back.
                    replaced.Add(target);
                    File.Copy(file, target);
                }
            }
            catch
            {
                // Falha no meio da troca: os arquivos já trocados voltam do backup
                foreach (var target in replaced)
                {
                    // The backup path is rebuilt from the target's path relative to the app
                    // folder, the same way the backup loop created it.
                    var backup = Path.Combine(backupPath, Path.GetRelativePath(appPath, target));
                    if (File.Exists(backup))
                    {
                        // A file that existed before the swap has a backup and is restored over
                        // whatever is now at the target.
                        File.Copy(backup, target, true);
                    }
                    else if (File.Exists(target))
                    {
                        // A file with no backup was added by the package, so it is deleted to
                        // return the folder to its previous set of files.
                        File.Delete(target);
                    }
                }
                // After the rollback the original exception propagates, and the outer catch logs
                // it again before rethrowing it.
                throw;
            }

            // Reiniciar com os mesmos argumentos e parar este host
            var args = Environment.GetCommandLineArgs();
            // When the host is dotnet, the first command-line argument is the app's dll and must
            // be passed on. For a native executable, the first argument is the executable itself
            // and is skipped.
            var startArgs = Path.GetFileNameWithoutExtension(processPath) == "dotnet" ? args : args.Skip(1);
            // The new process is started before this host is asked to stop, so for a short time
            // both may run.
            Process.Start(processPath, startArgs);

            _logger.LogInformation("Atualização aplicada. Reiniciando o agente...");
            // StopApplication only signals shutdown and returns at once, so this method completes
            // and the host stops afterwards.
            _lifetime.StopApplication();

            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao aplicar atualização");
            throw;
        }
    }
}
