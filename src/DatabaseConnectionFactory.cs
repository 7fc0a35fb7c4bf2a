/*
 * Turns a DataSourceInfo into an unopened ADO.NET connection for MySQL or SQL Server, choosing the
 * driver from the upper-cased TipoFonte. Each builder starts from fixed defaults, and recognised
 * keys in the Options dictionary then override them; values that fail to parse are skipped.
 * PostgreSQL, Oracle and unknown types throw, and CreateConnection logs the failure before
 * rethrowing. The caller owns the returned connection and must open and dispose it.
 */
using ObtaLix.Models;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using System.Data;
using System.Data.SqlClient;

namespace ObtaLix.Services;

/// <summary>
/// Factory para criar conexões com bancos de dados
/// </summary>
public class DatabaseConnectionFactory : IDatabaseConnectionFactory
{
    private readonly ILogger<DatabaseConnectionFactory> _logger;

    public DatabaseConnectionFactory(ILogger<DatabaseConnectionFactory> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Cria uma conexão com o banco de dados
    /// </summary>
    public IDbConnection CreateConnection(DataSourceInfo dataSource)
    {
        try
        {
            // Matching uses the upper-cased name, so "MySql" and "mysql" both select MySQL.
            return dataSource.TipoFonte.ToUpper() switch
            {
                "MYSQL" => CreateMySqlConnection(dataSource),
                "SQLSERVER" => CreateSqlServerConnection(dataSource),
                "POSTGRES" => throw new NotImplementedException("PostgreSQL será implementado em breve"),
                "ORACLE" => throw new NotImplementedException("Oracle será implementado em breve"),
                _ => throw new NotSupportedException($"Tipo de banco de dados '{dataSource.TipoFonte}' não suportado")
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao criar conexão com banco de dados: {DatabaseType}", dataSource.TipoFonte);
            throw;
        }
    }

    /// <summary>
    /// Verifica se o tipo de banco é suportado
    /// </summary>
    public bool IsSupported(string databaseType)
    {
        // Applies the same upper-casing as CreateConnection, so it agrees with which types
        // actually yield a connection; POSTGRES and ORACLE report false.
        return GetSupportedDatabaseTypes().Contains(databaseType.ToUpper());
    }

    /// <summary>
    /// Obtém lista de tipos de banco suportados
    /// </summary>
    public List<string> GetSupportedDatabaseTypes()
    {
        return new List<string> { "MYSQL", "SQLSERVER" };
    }

    // Métodos privados para cada tipo de banco

    private IDbConnection CreateMySqlConnection(DataSourceInfo dataSource)
    {
        // AllowUserVariables lets SQL text use @variables that are not command parameters.
        // ConvertZeroDateTime returns zero dates as DateTime.MinValue instead of failing on read.
        var connectionString = new MySqlConnectionStringBuilder
        {
            Server = dataSource.Host,
            Port = (uint)dataSource.Port,
            Database = dataSource.Database,
            UserID = dataSource.User,
            Password = dataSource.Password,
            AllowUserVariables = true,
            ConvertZeroDateTime = true
        };

        if (dataSource.Options != null)
        {
            // Option values are converted through ToString, so both a bool and a string such as
            // "true" or "False" are accepted. Any other value leaves the SSL mode at the builder
            // default.
            if (dataSource.Options.TryGetValue("ssl", out var ssl) && bool.TryParse(ssl?.ToString(), out var sslValue))
            {
                connectionString.SslMode = sslValue ? MySqlSslMode.Required : MySqlSslMode.None;
            }

            if (dataSource.Options.TryGetValue("timeout", out var timeout))
            {
                if (int.TryParse(timeout?.ToString(), out var timeoutValue))
                {
                    connectionString.ConnectionTimeout = (uint)timeoutValue;
                }
            }
        }

        return new MySqlConnection(connectionString.ConnectionString);
    }

    private IDbConnection CreateSqlServerConnection(DataSourceInfo dataSource)
    {
        // DataSource uses SQL Server's host,port form; for example, Host db01 and Port 1433 give
        // db01,1433.
        var connectionString = new SqlConnectionStringBuilder
        {
            DataSource = $"{dataSource.Host},{dataSource.Port}",
            InitialCatalog = dataSource.Database,
            UserID = dataSource.User,
            Password = dataSource.Password,
            ConnectTimeout = 30,
            Encrypt = true,
            TrustServerCertificate = false
        };

        // Options are applied after the defaults, so timeout, encrypt and trustServerCertificate
        // override the 30-second, encrypted, certificate-validating setup.
        if (dataSource.Options != null)
        {
            if (dataSource.Options.TryGetValue("timeout", out var timeout))
            {
                if (int.TryParse(timeout?.ToString(), out var timeoutValue))
                {
                    connectionString.ConnectTimeout = timeoutValue;
                }
            }

            if (dataSource.Options.TryGetValue("encrypt", out var encrypt) && bool.TryParse(encrypt?.ToString(), out var encryptValue))
            {
                connectionString.Encrypt = encryptValue;
            }

            if (dataSource.Options.TryGetValue("trustServerCertificate", out var trust) && bool.TryParse(trust?.ToString(), out var trustValue))
            {
                connectionString.TrustServerCertificate = trustValue;
            }
        }

        return new SqlConnection(connectionString.ConnectionString);
    }
}
