/*
 * Runs SQL against the administration database and returns typed results. In ConnectionProvider,
 * the query methods deserialize FOR JSON output into T, the scalar methods return the first value
 * or default, and the non-query methods run the procedure and discard any rows.
 */
using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Administration.Data.Contracts
{
    public interface IConnectionProvider
    {
        /// <summary>
        /// Parameters may be null for none; in ConnectionProvider, no rows yields an empty list
        /// here rather than null.
        /// </summary>
        Task<List<T>> ExecuteListQueryAsync<T>(string sql, SqlParameter[] parameters = null);
        Task<T> ExecuteQueryAsync<T>(string sql, SqlParameter[] parameters = null);
        T ExecuteQuery<T>(string sql, SqlParameter[] parameters = null);
        Task<T> ExecuteScalarAsync<T>(string sql, SqlParameter[] parameters = null);
        Task<T> ExecuteScalarStoredProcedureAsync<T>(string storedProcedure, SqlParameter[] parameters = null);
        Task ExecuteNonQueryStoredProcedureAsync(string storedProcedure, SqlParameter[] parameters = null);
        void ExecuteNonQueryStoredProcedure(string storedProcedure, SqlParameter[] parameters = null);
    }
}
