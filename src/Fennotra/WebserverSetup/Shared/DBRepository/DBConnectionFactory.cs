using System.Data;
using System.Data.SqlClient;

namespace Fennotra.WebserverSetup.Shared.DBRepository
{
    /// <summary>
    /// SQL Server connections with SQL authentication. The values are copied when the factory is
    /// built (null ones too, so building it never fails) and are used as they were then; a factory
    /// built before they are known must be built again.
    /// </summary>
    public class DBConnectionFactory : IDBConnectionFactory
    {
        private readonly string _server;
        private readonly string _database;
        private readonly string _user;
        private readonly string _password;

        public DBConnectionFactory(string server, string database, string user, string password)
        {
            _server = server;
            _database = database;
            _user = user;
            _password = password;
        }

        public IDbConnection CreateConnection()
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = _server ?? string.Empty,
                InitialCatalog = _database ?? string.Empty,
                UserID = _user ?? string.Empty,
                Password = _password ?? string.Empty
            };
            return new SqlConnection(builder.ConnectionString);
        }
    }
}
