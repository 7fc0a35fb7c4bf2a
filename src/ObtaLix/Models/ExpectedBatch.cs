namespace ObtaLix.Models;

/// <summary>
/// Quantidade de lotes esperada de um dataset.
/// </summary>
public class ExpectedBatch
{
    public string Dataset { get; set; } = string.Empty;
    public int Count { get; set; }
}
