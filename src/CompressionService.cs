/*
 * Provides in-memory GZIP compression and decompression of byte arrays plus SHA-256 hashing. The
 * methods hold no state and do not depend on each other. Each one logs and then rethrows any
 * exception.
 */
using Microsoft.Extensions.Logging;
using System.IO.Compression;
using System.Security.Cryptography;

namespace ObtaLix.Services;

/// <summary>
/// Serviço de compressão de dados
/// </summary>
public class CompressionService : ICompressionService
{
    private readonly ILogger<CompressionService> _logger;

    public CompressionService(ILogger<CompressionService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Comprime dados usando GZIP
    /// </summary>
    public byte[] CompressGzip(byte[] data)
    {
        try
        {
            using var memoryStream = new MemoryStream();
            // The gzip stream is disposed in its own block before ToArray because disposing
            // flushes the remaining compressed data and the gzip trailer. Reading the buffer
            // earlier would return a truncated stream.
            using (var gzipStream = new GZipStream(memoryStream, CompressionMode.Compress))
            {
                gzipStream.Write(data, 0, data.Length);
            }
            
            return memoryStream.ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao comprimir dados");
            throw;
        }
    }

    /// <summary>
    /// Descomprime dados usando GZIP
    /// </summary>
    public byte[] DecompressGzip(byte[] compressedData)
    {
        try
        {
            using var memoryStream = new MemoryStream(compressedData);
            using var gzipStream = new GZipStream(memoryStream, CompressionMode.Decompress);
            using var resultStream = new MemoryStream();
            
            // The whole decompressed payload is copied into memory, so output size is bounded only
            // by available memory.
            gzipStream.CopyTo(resultStream);
            return resultStream.ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao descomprimir dados");
            throw;
        }
    }

    /// <summary>
    /// Calcula hash SHA256 dos dados
    /// </summary>
    public string CalculateSha256Hash(byte[] data)
    {
        try
        {
            using var sha256 = SHA256.Create();
            var hash = sha256.ComputeHash(data);
            // Produces 64 lowercase hex characters from the 32-byte digest.
            return Convert.ToHexStringLower(hash);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao calcular hash SHA256");
            throw;
        }
    }
}
