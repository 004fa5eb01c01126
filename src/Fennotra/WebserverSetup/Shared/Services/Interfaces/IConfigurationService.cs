/*
 * Gives the program's configuration, and reads or saves the service data as a Hashtable at a
 * config file path.
 */
using System.Collections;

namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IConfigurationService
    {
        FennotraConfiguration GetConfiguration();

        bool SaveServiceDataConfig(Hashtable dataConfig, string fileConfigPath);

        Hashtable GetSvrData(string confFilePath);
    }
}
