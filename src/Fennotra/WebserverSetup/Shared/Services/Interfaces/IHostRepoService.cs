/*
 * Lists application codes and the default ones, expands codes into repository entries, and
 * downloads those files into a target folder. DownloadJcommSetup downloads into a folder
 * asynchronously and returns a string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Fennotra.WebserverSetup.Shared.Models;

namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IHostRepoService
    {
        IEnumerable<AppCodeInfo> GetApplicationCodes();

        List<string> GetDefaultApplicationCodes();

        IEnumerable<string> GetAllAppRepoList(IEnumerable<string> applicationCodes);

        bool DownloadAllRepoFiles(string targetDir, IEnumerable<string> applicationCodes, IEnumerable<string> repoLines);

        Task<string> DownloadJcommSetup(string targetDir);
    }
}
