/*
 * Holds the API base URL and the relative paths the agent calls. The paths are appended to BaseUrl
 * by simple concatenation.
 */
namespace ObtaLix.Config;

/// <summary>
/// Configurações de acesso à HS Data API.
/// </summary>
public class ApiSettings
{
    public string BaseUrl { get; set; } = "http://localhost:5080";
    public string AuthEndpoint { get; set; } = "/api/agent/auth";
    public string CheckInEndpoint { get; set; } = "/api/agent/checkin";
    public string StartRunEndpoint { get; set; } = "/api/ingest/runs";
    /// <summary>
    /// The {runId} segment is literal text in these defaults, and nothing in this class substitutes
    /// it.
    /// </summary>
    public string IngestBatchEndpoint { get; set; } = "/api/ingest/runs/{runId}/batches";
    public string CommitRunEndpoint { get; set; } = "/api/ingest/runs/{runId}/commit";
    public string GetRunStatusEndpoint { get; set; } = "/api/ingest/runs/{runId}";
    public string FinalizeRunWithErrorEndpoint { get; set; } = "/api/ingest/runs/{runId}/error";
}
