namespace ObtaLix.Services;

/// <summary>
/// Interface para serviço de compressão.
/// </summary>
public interface ICompressionService
{
    /// <summary>
    /// Comprime dados usando GZip.
    /// </summary>
    /// <param name="data">Dados a comprimir.</param>
    /// <returns>Dados comprimidos.</returns>
    byte[] CompressGzip(byte[] data);
    
    /// <summary>
    /// Descomprime dados usando GZip.
    /// </summary>
    /// <param name="compressedData">Dados comprimidos.</param>
    /// <returns>Dados descomprimidos.</returns>
    byte[] DecompressGzip(byte[] compressedData);
    
    /// <summary>
    /// Calcula o hash SHA256 dos dados.
    /// </summary>
    /// <param name="data">Dados para calcular o hash.</param>
    /// <returns>Hash SHA256 em hexadecimal minúsculo.</returns>
    string CalculateSha256Hash(byte[] data);
}
