namespace ObtaLix.Models;

/// <summary>
/// Query de um dataset.
/// </summary>
public class QueryInfo
{
    public int Ordem { get; set; }
    public string Sql { get; set; } = string.Empty;
}
