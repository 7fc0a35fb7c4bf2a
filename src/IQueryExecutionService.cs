using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ObtaLix.Models;

namespace ObtaLix.Services;

/// <summary>
/// Interface for executing SQL queries
/// </summary>
public interface IQueryExecutionService
{
    /// <summary>
    /// Executes a SQL query and returns the results
    /// </summary>
    /// <param name="dataSource">Data source connection information</param>
    /// <param name="query">SQL query to execute</param>
    /// <param name="parameters">Query parameters</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Query results as list of dictionaries</returns>
    Task<List<Dictionary<string, object>>> ExecuteQueryAsync(
        DataSourceInfo dataSource,
        string query,
        Dictionary<string, object>? parameters = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Executes multiple queries with dependency ordering
    /// </summary>
    /// <param name="dataSource">Data source connection information</param>
    /// <param name="queries">List of queries to execute</param>
    /// <param name="parameters">Query parameters</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Combined query results</returns>
    Task<List<Dictionary<string, object>>> ExecuteDatasetQueriesAsync(
        DataSourceInfo dataSource,
        List<QueryInfo> queries,
        Dictionary<string, object>? parameters = null,
        CancellationToken cancellationToken = default);
}
