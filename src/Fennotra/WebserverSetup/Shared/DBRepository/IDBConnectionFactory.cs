/*
 * Creates a new connection for each repository call, which opens and disposes it.
 */
using System.Data;

namespace Fennotra.WebserverSetup.Shared.DBRepository
{
    public interface IDBConnectionFactory
    {
        IDbConnection CreateConnection();
    }
}
