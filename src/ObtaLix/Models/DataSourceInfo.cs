/*
 * Holds connection details for a task's source system. Options is nullable, so code reading it
 * must handle its absence.
 */
namespace ObtaLix.Models;

/// <summary>
/// Fonte de dados de uma tarefa.
/// </summary>
public class DataSourceInfo
{
    public string TipoFonte { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Database { get; set; } = string.Empty;
    public string User { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public Dictionary<string, object>? Options { get; set; }
}
