// A stand-in for SQL Server, which can't run on this machine: an IDBConnectionFactory whose
// connections record each command's text and parameters and answer with what the test sets.
// The SQL itself is not run.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Fennotra.WebserverSetup.Shared.DBRepository;

namespace Stubs
{
    public class SqlServerStandIn : IDBConnectionFactory
    {
        /// <summary>
        /// Every command run, in order.
        /// </summary>
        public List<RecordedCommand> Commands { get; } = new List<RecordedCommand>();

        /// <summary>
        /// Gives the answer to a command: the affected row count for ExecuteNonQuery (none gives 0),
        /// the value for ExecuteScalar, or a DataTable for ExecuteReader. It may throw to stand for
        /// a SQL error.
        /// </summary>
        public Func<RecordedCommand, object> Answer { get; set; } = command => null;

        public IDbConnection CreateConnection()
        {
            return new Connection(this);
        }

        private object Run(Command command)
        {
            if (command.Connection.State != ConnectionState.Open)
            {
                throw new InvalidOperationException("The connection is not open.");
            }
            var recorded = new RecordedCommand
            {
                Text = command.CommandText,
                Parameters = command.Parameters.Cast<IDataParameter>().ToDictionary(p => p.ParameterName, p => p.Value)
            };
            Commands.Add(recorded);
            return Answer(recorded);
        }

        public class RecordedCommand
        {
            public string Text { get; set; }
            public Dictionary<string, object> Parameters { get; set; }
        }

        private class Connection : IDbConnection
        {
            private readonly SqlServerStandIn _server;

            public Connection(SqlServerStandIn server)
            {
                _server = server;
            }

            public string ConnectionString { get; set; } = string.Empty;
            public int ConnectionTimeout => 15;
            public string Database => string.Empty;
            public ConnectionState State { get; private set; } = ConnectionState.Closed;

            public IDbTransaction BeginTransaction() => throw new NotSupportedException();
            public IDbTransaction BeginTransaction(IsolationLevel il) => throw new NotSupportedException();
            public void ChangeDatabase(string databaseName) => throw new NotSupportedException();
            public void Open() => State = ConnectionState.Open;
            public void Close() => State = ConnectionState.Closed;
            public void Dispose() => Close();
            public IDbCommand CreateCommand() => new Command(_server, this);
        }

        private class Command : IDbCommand
        {
            private readonly SqlServerStandIn _server;
            // Lends its parameter collection; it is never connected or run.
            private readonly SqlCommand _parameterHolder = new SqlCommand();

            public Command(SqlServerStandIn server, IDbConnection connection)
            {
                _server = server;
                Connection = connection;
            }

            public IDbConnection Connection { get; set; }
            public IDbTransaction Transaction { get; set; }
            public string CommandText { get; set; }
            public int CommandTimeout { get; set; }
            public CommandType CommandType { get; set; }
            public IDataParameterCollection Parameters => _parameterHolder.Parameters;
            public UpdateRowSource UpdatedRowSource { get; set; }

            public IDbDataParameter CreateParameter() => _parameterHolder.CreateParameter();
            public int ExecuteNonQuery() => (int?)_server.Run(this) ?? 0;
            public object ExecuteScalar() => _server.Run(this);
            public IDataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);
            public IDataReader ExecuteReader(CommandBehavior behavior) => ((DataTable)_server.Run(this) ?? new DataTable()).CreateDataReader();
            public void Prepare() { }
            public void Cancel() { }
            public void Dispose() { }
        }
    }
}
