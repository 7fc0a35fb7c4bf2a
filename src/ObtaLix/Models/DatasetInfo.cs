namespace ObtaLix.Models;

/// <summary>
/// Dataset de uma tarefa: nome e queries ordenadas.
/// </summary>
public class DatasetInfo
{
    public string Name { get; set; } = string.Empty;
    public List<QueryInfo> Queries { get; set; } = new();
}
