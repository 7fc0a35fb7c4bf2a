namespace ObtaLix.Models;

/// <summary>
/// Requisição de commit de run.
/// </summary>
public class CommitRunRequest
{
    public int CdCarga { get; set; }
    public List<ExpectedBatch> ExpectedBatches { get; set; } = new();
}
