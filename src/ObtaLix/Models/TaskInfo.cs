/*
 * Describes one load task from check-in. Source, Datasets and Upload default to empty objects, so
 * they are never null when omitted.
 */
namespace ObtaLix.Models;

/// <summary>
/// Tarefa de carga recebida no check-in.
/// </summary>
public class TaskInfo
{
    public string TaskId { get; set; } = string.Empty;
    public int CdCarga { get; set; }
    public string TipoRun { get; set; } = string.Empty;
    public string? FromDate { get; set; }
    public string? ToDate { get; set; }
    public DataSourceInfo Source { get; set; } = new();
    public List<DatasetInfo> Datasets { get; set; } = new();
    public UploadSettings Upload { get; set; } = new();
}
