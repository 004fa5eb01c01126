/*
 * Gets a profile as sorted key-value pairs, sends a message to e-mail addresses, and saves a
 * Windows credential asynchronously; the last two report success as bool.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IHostAccountInfoService
    {
        SortedDictionary<string, string> GetProfileByAccountCode();

        bool NotifyAdmin(string message, string[] emails);

        Task<bool> SaveWindowsCredentialAsync(string userName, string password);
    }
}
