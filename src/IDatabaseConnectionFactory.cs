using System.Data;
using System.Data.Common;
using MySqlConnector;
using ObtaLix.Models;

namespace ObtaLix.Services;

/// <summary>
/// Interface para factory de conexões de banco de dados.
/// </summary>
public interface IDatabaseConnectionFactory
{
    /// <summary>
    /// Cria uma conexão de banco de dados baseada no tipo de banco.
    /// </summary>
    /// <param name="dataSource">Informações da fonte de dados contendo tipo de banco e connection string.</param>
    /// <returns>Conexão de banco de dados (IDbConnection).</returns>
    /// <exception cref="ArgumentNullException">Lançada quando dataSource é null.</exception>
    /// <exception cref="ArgumentException">Lançada quando databaseType não é suportado.</exception>
    IDbConnection CreateConnection(DataSourceInfo dataSource);
    
    /// <summary>
    /// Verifica se um tipo de banco de dados é suportado.
    /// </summary>
    /// <param name="databaseType">Tipo de banco de dados (ex: "SqlServer", "MySql", "MariaDb").</param>
    /// <returns>True se suportado, false caso contrário.</returns>
    bool IsSupported(string databaseType);
    
    /// <summary>
    /// Obtém a lista de tipos de banco de dados suportados.
    /// </summary>
    /// <returns>Lista de tipos de banco suportados.</returns>
    List<string> GetSupportedDatabaseTypes();
}
