using Administration.Data.Contracts;
using Administration.Data.Models.Options;
using Administration.Data.ResultModels.Extensions;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.Json;
using System.Threading.Tasks;

namespace Administration.Data.Providers
{
    public class ConnectionProvider : IConnectionProvider
    {
        private readonly string _connectionString;
        private readonly JsonSerializerOptions _jsonSerializerOptions;

        public ConnectionProvider(IOptions<DynamicConnectionStringOptions> options, JsonSerializerOptions jsonSerializerOptions)
        {
            // Read once at construction, so later changes to the options are not seen by this
            // instance.
            _connectionString = options.Value.AdministrationConnectionString;
            _jsonSerializerOptions = jsonSerializerOptions;
        }

        public async Task<List<T>> ExecuteListQueryAsync<T>(string sql, SqlParameter[] parameters = null)
        {
            var rows = await ReadFirstColumnAsync(sql, CommandType.Text, parameters);
            // The ?? makes this method never return null: no rows gives default from ReadJson and
            // then an empty list.
            return rows.ReadJson<List<T>>(_jsonSerializerOptions) ?? new List<T>();
        }

        public async Task<T> ExecuteQueryAsync<T>(string sql, SqlParameter[] parameters = null)
        {
            var rows = await ReadFirstColumnAsync(sql, CommandType.Text, parameters);
            // No rows gives default(T), which is null for the model classes used here.
            return rows.ReadJson<T>(_jsonSerializerOptions);
        }

        public T ExecuteQuery<T>(string sql, SqlParameter[] parameters = null)
        {
            return ReadFirstColumn(sql, CommandType.Text, parameters).ReadJson<T>(_jsonSerializerOptions);
        }

        public async Task<T> ExecuteScalarAsync<T>(string sql, SqlParameter[] parameters = null)
        {
            // Example: GetGroupIdByReference with an unmatched reference reads no rows, so the
            // result is a null Guid?.
            return Scalar<T>(await ReadFirstColumnAsync(sql, CommandType.Text, parameters));
        }

        public async Task<T> ExecuteScalarStoredProcedureAsync<T>(string storedProcedure, SqlParameter[] parameters = null)
        {
            return Scalar<T>(await ReadFirstColumnAsync(storedProcedure, CommandType.StoredProcedure, parameters));
        }

        public async Task ExecuteNonQueryStoredProcedureAsync(string storedProcedure, SqlParameter[] parameters = null)
        {
            // The values read are dropped; the call only waits for the procedure to run and its
            // first result to be read.
            await ReadFirstColumnAsync(storedProcedure, CommandType.StoredProcedure, parameters);
        }

        public void ExecuteNonQueryStoredProcedure(string storedProcedure, SqlParameter[] parameters = null)
        {
            ReadFirstColumn(storedProcedure, CommandType.StoredProcedure, parameters);
        }

        private static T Scalar<T>(List<object> rows)
        {
            // Empty or NULL gives default. Otherwise the boxed value is cast directly, so T must
            // match the column's .NET type: a boxed Guid unboxes to Guid?, but a boxed int cast to
            // long throws InvalidCastException.
            return rows.Count == 0 || rows[0] is DBNull ? default : (T)rows[0];
        }

        // Runs the statement or procedure and returns the first column of each row of its first result.
        protected virtual List<object> ReadFirstColumn(string commandText, CommandType commandType, SqlParameter[] parameters)
        {
            // The using declarations dispose the reader, command and connection in reverse order
            // when the method ends, so each call uses and releases its own connection.
            using var connection = new SqlConnection(_connectionString);
            using var command = CreateCommand(connection, commandText, commandType, parameters);
            connection.Open();

            using var reader = command.ExecuteReader();
            var values = new List<object>();

            while (reader.Read())
            {
                // A SQL NULL arrives here as DBNull.Value, which Scalar checks for.
                values.Add(reader.GetValue(0));
            }

            return values;
        }

        /// <summary>
        /// Same as ReadFirstColumn, but every database step is awaited.
        /// </summary>
        protected virtual async Task<List<object>> ReadFirstColumnAsync(string commandText, CommandType commandType, SqlParameter[] parameters)
        {
            using var connection = new SqlConnection(_connectionString);
            using var command = CreateCommand(connection, commandText, commandType, parameters);
            await connection.OpenAsync();

            using var reader = await command.ExecuteReaderAsync();
            var values = new List<object>();

            while (await reader.ReadAsync())
            {
                values.Add(reader.GetValue(0));
            }

            return values;
        }

        private static SqlCommand CreateCommand(SqlConnection connection, string commandText, CommandType commandType, SqlParameter[] parameters)
        {
            var command = connection.CreateCommand();
            command.CommandType = commandType;
            command.CommandText = commandText;

            // A null array means the command runs with no parameters.
            if (parameters != null)
            {
                command.Parameters.AddRange(parameters);
            }

            return command;
        }
    }
}
