using System;
using System.Collections.Generic;
using System.Data;

namespace Fennotra.WebserverSetup.Shared.DBRepository
{
    /// <summary>
    /// Reads the column named "output", as xp_cmdshell returns it, from every row; NULL rows are
    /// skipped.
    /// </summary>
    public class WSDataReaderHandlerUtility : IWSDataReaderHandlerUtility
    {
        public List<string> ReadOutput(IDataReader reader)
        {
            var items = new List<string>();
            int column = reader.GetOrdinal("output");
            while (reader.Read())
            {
                if (!reader.IsDBNull(column))
                {
                    items.Add(Convert.ToString(reader.GetValue(column)));
                }
            }
            return items;
        }
    }
}
