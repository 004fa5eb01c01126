/*
 * One SQL command per call, giving a row count, one converted scalar, or the strings of every
 * returned row.
 */
using System.Collections.Generic;
using System.Data;

namespace Fennotra.WebserverSetup.Shared.DBRepository
{
    public interface IDataRepositoryHandler
    {
        int ExecuteNonQuery(string query, CommandType commandType, params SPParameter[] parameters);

        T GetItem<T>(string query, CommandType commandType = CommandType.Text, params SPParameter[] parameters);

        List<string> GetItemsByDataReader(string query, CommandType commandType, params SPParameter[] parameters);
    }
}
