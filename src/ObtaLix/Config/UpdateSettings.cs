namespace ObtaLix.Config;

/// <summary>
/// Configurações de auto-update do DataCollector.
/// </summary>
public class UpdateSettings
{
    /// <summary>
    /// Quando habilitado pelo agente, no Startup e em erro de conexão com a API:
    /// download do pacote, backup da pasta do app, substituição dos arquivos,
    /// ChangeUpdateStatus e reinício. Leitura sempre quando o config do agente é carregado.
    /// </summary>
    public int FlAutoUpdate { get; set; }
    
    /// <summary>
    /// Caminho onde os pacotes de atualização serão salvos temporariamente.
    /// </summary>
    public string UpdatePath { get; set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "updates");
    
    /// <summary>
    /// Timeout (em segundos) para download de pacotes. Default: 300 segundos (5 minutos).
    /// </summary>
    public int DownloadTimeoutSeconds { get; set; } = 300;
    
    /// <summary>
    /// Número máximo de tentativas de download. Default: 3.
    /// </summary>
    public int MaxDownloadRetries { get; set; } = 3;
    
    /// <summary>
    /// Tempo (em segundos) entre tentativas de download. Default: 30 segundos.
    /// </summary>
    public int DownloadRetryDelaySeconds { get; set; } = 30;
}
