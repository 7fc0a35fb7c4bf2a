/*
 * Runs SQL against a data source and returns rows as dictionaries keyed by upper-cased column
 * name. ExecuteDatasetQueriesAsync sorts the queries by Ordem, runs each through ExecuteQueryAsync
 * and concatenates all rows into one list. ExecuteQueryAsync opens a connection from the factory,
 * rewrites {{name}} placeholders into positional @pN names, binds the matching values and reads
 * every row. It then reports success or failure to the remote logging service, and on failure it
 * rethrows after logging. The two private helpers number parameters by the same dictionary
 * enumeration order, so the rewritten names and the bound names line up.
 */
using System.Data;
using ObtaLix.Models;

namespace ObtaLix.Services;

public class QueryExecutionService : IQueryExecutionService
{
    private readonly ILogger<QueryExecutionService> _logger;
    private readonly IDatabaseConnectionFactory _connectionFactory;
    private readonly ILoggingService _loggingService;

    public QueryExecutionService(
        ILogger<QueryExecutionService> logger,
        IDatabaseConnectionFactory connectionFactory,
        ILoggingService loggingService)
    {
        _logger = logger;
        _connectionFactory = connectionFactory;
        _loggingService = loggingService;
    }

    public async Task<List<Dictionary<string, object>>> ExecuteQueryAsync(
        DataSourceInfo dataSource, 
        string query, 
        Dictionary<string, object>? parameters = null, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            var results = new List<Dictionary<string, object>>();
            
            _logger.LogInformation("Conectando ao banco de dados");
            _logger.LogInformation("  Tipo de Fonte: {TipoFonte}", dataSource.TipoFonte);
            _logger.LogInformation("  Host: {Host}", dataSource.Host);
            _logger.LogInformation("  Porta: {Port}", dataSource.Port);
            _logger.LogInformation("  Banco: {Database}", dataSource.Database);
            _logger.LogInformation("  Usuário: {User}", dataSource.User);
            _logger.LogInformation("  Senha: {'*' repetido}");

            // The reader and command declared with using var are disposed at the end of this block
            // in reverse order, before the connection itself, so all rows are already copied into
            // results by then.
            using (var connection = _connectionFactory.CreateConnection(dataSource))
            {
                _logger.LogInformation("Abrindo conexão com o banco de dados...");
                connection.Open();
                _logger.LogInformation("Conexão aberta com sucesso!");
                
                using var command = connection.CreateCommand();
                // The rewritten text goes to the command, but AddQueryParameters must receive the
                // original query, because it looks for the {{name}} placeholders that the rewrite
                // has removed.
                command.CommandText = ReplaceQueryParameters(query, parameters);
                AddQueryParameters(command, query, parameters);
                // CommandTimeout is in seconds.
                command.CommandTimeout = 300; // 5 minutos
                
                using var reader = command.ExecuteReader();
                
                while (reader.Read())
                {
                    var row = new Dictionary<string, object>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // ToUpper uses the current culture, and columns that differ only by case,
                        // such as "id" and "ID", collapse into one key holding the later column's
                        // value.
                        var columnName = reader.GetName(i).ToUpper(); // Normalizar para maiúsculas
                        // Database nulls become plain null rather than DBNull; the null-forgiving
                        // operator only silences the nullable warning for the object-typed
                        // dictionary.
                        row[columnName] = reader.IsDBNull(i) ? null! : reader.GetValue(i);
                    }
                    results.Add(row);
                }
            }
            
            _logger.LogInformation("Query executada com sucesso. Linhas retornadas: {RowCount}", results.Count);
            
            await _loggingService.LogInfoAsync(
                "QUERY_EXECUTION_SUCCESS",
                $"Query executada com sucesso. {results.Count} registros retornados",
                $"Banco: {dataSource.Database}\nRegistros: {results.Count}",
                default);
            
            return results;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao executar query");
            _logger.LogError("Detalhes da conexão que falhou:");
            _logger.LogError("  Tipo de Fonte: {TipoFonte}", dataSource.TipoFonte);
            _logger.LogError("  Host: {Host}", dataSource.Host);
            _logger.LogError("  Porta: {Port}", dataSource.Port);
            _logger.LogError("  Banco: {Database}", dataSource.Database);
            _logger.LogError("  Usuário: {User}", dataSource.User);
            
            // The query text is the original one with its {{name}} placeholders, not the rewritten
            // command text.
            var errorDetails = $"Tipo de Fonte: {dataSource.TipoFonte}\nHost: {dataSource.Host}\nPorta: {dataSource.Port}\nBanco: {dataSource.Database}\nUsuário: {dataSource.User}\nQuery: {query}";
            await _loggingService.LogErrorAsync(
                "QUERY_EXECUTION_ERROR",
                $"Erro ao executar query no banco {dataSource.Database}",
                ex,
                errorDetails,
                default);
            
            // A bare throw keeps the original stack trace for the caller after both logs are
            // written.
            throw;
        }
    }

    public async Task<List<Dictionary<string, object>>> ExecuteDatasetQueriesAsync(
        DataSourceInfo dataSource, 
        List<QueryInfo> queries, 
        Dictionary<string, object>? parameters = null, 
        CancellationToken cancellationToken = default)
    {
        var allResults = new List<Dictionary<string, object>>();
        
        _logger.LogInformation("Iniciando execução de dataset com {QueryCount} queries", queries.Count);
        _logger.LogInformation("Dados da Fonte de Dados:");
        _logger.LogInformation("  Tipo: {TipoFonte}", dataSource.TipoFonte);
        _logger.LogInformation("  Host: {Host}", dataSource.Host);
        _logger.LogInformation("  Porta: {Port}", dataSource.Port);
        _logger.LogInformation("  Banco: {Database}", dataSource.Database);
        _logger.LogInformation("  Usuário: {User}", dataSource.User);
        
        // Executar queries em ordem
        var orderedQueries = queries.OrderBy(q => q.Ordem).ToList();
        
        foreach (var query in orderedQueries)
        {
            _logger.LogInformation("Executando query {Order}: {Query}", query.Ordem, query.Sql);
            
            // The same parameter set is applied to every query; if any query throws, the loop
            // stops and the rows already gathered are discarded along with the exception.
            var queryResults = await ExecuteQueryAsync(dataSource, query.Sql, parameters, cancellationToken);
            allResults.AddRange(queryResults);
        }
        
        return allResults;
    }

    private string ReplaceQueryParameters(string query, Dictionary<string, object>? parameters)
    {
        if (parameters == null || !parameters.Any())
            return query;
            
        var result = query;
        var index = 0;
        foreach (var param in parameters)
        {
            var placeholder = "{{" + param.Key + "}}";
            result = result.Replace(placeholder, "@p" + index);
            index++;
        }
        
        return result;
    }

    private static void AddQueryParameters(IDbCommand command, string query, Dictionary<string, object>? parameters)
    {
        if (parameters == null || !parameters.Any())
            return;

        var index = 0;
        foreach (var param in parameters)
        {
            var placeholder = "{{" + param.Key + "}}";
            if (query.Contains(placeholder))
            {
                var dbParameter = command.CreateParameter();
                dbParameter.ParameterName = "@p" + index;
                dbParameter.Value = param.Value ?? DBNull.Value;
                command.Parameters.Add(dbParameter);
            }
            index++;
        }
    }
}
