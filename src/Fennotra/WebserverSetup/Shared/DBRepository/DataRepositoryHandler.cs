/*
 * Runs SQL commands for callers, each call on its own connection from the factory. The public
 * methods differ only in the delegate they pass to Run, which builds the command, opens the
 * connection, calls the delegate and then disposes both. Any result must therefore be fully read
 * inside the delegate, before the connection closes. Each exception is logged together with the
 * query text and then rethrown unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Fennotra.WebserverSetup.Shared.Services.Log;

namespace Fennotra.WebserverSetup.Shared.DBRepository
{
    /// <summary>
    /// Runs one command per call on a new connection from the factory. Errors reach the caller;
    /// the failing query is logged first.
    /// </summary>
    public class DataRepositoryHandler : IDataRepositoryHandler
    {
        private readonly IDBConnectionFactory _connectionFactory;
        private readonly IWSDataReaderHandlerUtility _dataReaderUtility;
        private readonly ILog _log;

        public DataRepositoryHandler(IDBConnectionFactory connectionFactory, IWSDataReaderHandlerUtility dataReaderUtility, ILog log)
        {
            _connectionFactory = connectionFactory;
            _dataReaderUtility = dataReaderUtility;
            _log = log;
        }

        public int ExecuteNonQuery(string query, CommandType commandType, params SPParameter[] parameters)
        {
            return Run(query, commandType, parameters, command => command.ExecuteNonQuery());
        }

        /// <summary>
        /// The first column of the first row; NULL or no row gives default(T).
        /// </summary>
        public T GetItem<T>(string query, CommandType commandType = CommandType.Text, params SPParameter[] parameters)
        {
            // The target type is unwrapped for Nullable, so a bigint 5 with T = int? converts to
            // int 5. A value that can't be converted throws, which Run logs and rethrows.
            return Run(query, commandType, parameters, command =>
            {
                object value = command.ExecuteScalar();
                return value == null || value == DBNull.Value
                    ? default(T)
                    : (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
            });
        }

        public List<string> GetItemsByDataReader(string query, CommandType commandType, params SPParameter[] parameters)
        {
            return Run(query, commandType, parameters, command =>
            {
                // The reader is read to the end and disposed here, while the connection is still
                // open; handing it out would leave it reading from a closed connection.
                using (IDataReader reader = command.ExecuteReader())
                {
                    return _dataReaderUtility.ReadOutput(reader);
                }
            });
        }

        /// <summary>
        /// The command is fully built before Open, so a bad parameter fails without opening a
        /// connection. The using blocks close the command and connection whether execute returns or
        /// throws.
        /// </summary>
        private TResult Run<TResult>(string query, CommandType commandType, SPParameter[] parameters, Func<IDbCommand, TResult> execute)
        {
            try
            {
                using (IDbConnection connection = _connectionFactory.CreateConnection())
                using (IDbCommand command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    command.CommandType = commandType;
                    // An explicit null array, as in GetItem<T>(q, t, null), counts as no
                    // parameters.
                    foreach (SPParameter parameter in parameters ?? new SPParameter[0])
                    {
                        IDbDataParameter dbParameter = command.CreateParameter();
                        dbParameter.ParameterName = parameter.ParamName;
                        // DBNull.Value makes a null Value go to the server as SQL NULL instead of
                        // leaving the parameter without a value.
                        dbParameter.Value = parameter.Value ?? DBNull.Value;
                        command.Parameters.Add(dbParameter);
                    }
                    connection.Open();
                    return execute(command);
                }
            }
            catch (Exception ex)
            {
                // The log holds the message and query text but not the parameter values. The bare
                // throw keeps the original stack trace.
                _log.Write($"SQL error: {ex.Message} => {query}");
                throw;
            }
        }
    }
}
