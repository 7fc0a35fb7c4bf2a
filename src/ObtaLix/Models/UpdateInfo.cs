namespace ObtaLix.Models;

/// <summary>
/// Atualização oferecida no check-in.
/// </summary>
public class UpdateInfo
{
    public string Version { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;

    /// <summary>
    /// SHA256 do pacote em hexadecimal minúsculo.
    /// </summary>
    public string Sha256 { get; set; } = string.Empty;
}
