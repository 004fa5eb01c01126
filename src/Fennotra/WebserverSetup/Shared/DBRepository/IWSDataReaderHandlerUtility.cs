/*
 * Turns the rows of an open reader into strings.
 */
using System.Collections.Generic;
using System.Data;

namespace Fennotra.WebserverSetup.Shared.DBRepository
{
    public interface IWSDataReaderHandlerUtility
    {
        List<string> ReadOutput(IDataReader reader);
    }
}
