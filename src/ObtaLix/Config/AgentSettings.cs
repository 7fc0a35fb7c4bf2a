namespace ObtaLix.Config;

/// <summary>
/// Configurações de identificação e execução do agente.
/// </summary>
public class AgentSettings
{
    public string AgentId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
    public string AgentVersion { get; set; } = "1.0.0";

    /// <summary>
    /// Pasta local do agente; a fila durável de lotes fica em LocalSpoolPath/queue.
    /// </summary>
    public string LocalSpoolPath { get; set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "spool");

    /// <summary>
    /// Intervalo (em segundos) entre check-ins. Default: 60 segundos.
    /// </summary>
    public int CheckInIntervalSeconds { get; set; } = 60;
}
