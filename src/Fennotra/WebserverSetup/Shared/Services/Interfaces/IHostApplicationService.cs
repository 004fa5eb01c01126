/*
 * Moves downloaded packages from a temp folder into the application folder, and updates
 * applications or the updater. The repo and zip services are taken as arguments rather than held.
 * Each call returns success as a bool and reports through parameterless callbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Fennotra.WebserverSetup.Shared.Models;

namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IHostApplicationService
    {
        /// <summary>
        /// The out message gives the caller text alongside the bool result.
        /// </summary>
        bool MovePackagesFromTempToApplicationFolder(string tmpDir, string targetDir, Action progressCallback, out string message);

        bool UpdateApplications(string tmpDir, string appDir, IEnumerable<AppCodeInfo> appCodes, IEnumerable<string> updateList,
            IHostRepoService repo, IHostZipService zipService, Hashtable srvData, Action outputCallback, Action errorCallback);

        bool UpdateUpdater(string tmpDir, string appDir, IEnumerable<string> updateList, IHostRepoService repo, IHostZipService zipService,
            Action outputCallback, Action errorCallback);
    }
}
