/*
 * Installs and updates packages. Install downloads the listed packages into the temporary folder,
 * has the zip service extract them there, and then moves the extracted content into place.
 * UpdateApplications installs from the given application codes. UpdateUpdater installs only the
 * updater lines from the default codes and first renames aside any file it is about to replace.
 * Callers pass callbacks that are invoked once per moved top-level file or folder, and once per
 * archiver output or error line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fennotra.WebserverSetup.Shared.Models;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using Fennotra.WebserverSetup.Shared.Services.Log;
using Fennotra.WebserverSetup.Shared.Utilities;

namespace Fennotra.WebserverSetup.Shared.Services
{
    /// <summary>
    /// Puts extracted packages into place: files at the top of the temporary folder go to the
    /// installation folder, and each top-level folder (WS, Common, ...) merges into the folder of
    /// that name under VariableName.FennotraSoftwareDirectory.
    /// </summary>
    public class HostApplicationService : IHostApplicationService
    {
        private readonly ILog _log;
        private readonly IHostingSystem _hostingSystem;
        private readonly IFileOperation _fileOperation;

        public HostApplicationService(ILog log, IHostingSystem hostingSystem, IDirectoryFileAccessService directoryFileAccessService,
            IFileOperation fileOperation, ISerializer serializer, IHostCmdExecuter hostCmdExecuter)
        {
            _log = log;
            _hostingSystem = hostingSystem;
            _fileOperation = fileOperation;
        }

        /// <summary>
        /// The archives (*.jz, *.7zip) and _repository.list stay in the temporary folder.
        /// </summary>
        public bool MovePackagesFromTempToApplicationFolder(string tmpDir, string targetDir, Action progressCallback, out string message)
        {
            try
            {
                // Each file is moved over any file of the same name in targetDir, with the
                // progress callback invoked once per file.
                foreach (string file in TopLevelFiles(tmpDir))
                {
                    _fileOperation.FileMove(file, _hostingSystem.PathCombine(targetDir, _hostingSystem.GetFileName(file)));
                    progressCallback?.Invoke();
                }
                // Top-level folders go under FennotraSoftwareDirectory, not under targetDir.
                foreach (DirectoryInfo folder in _hostingSystem.GetDirectoryInformation(tmpDir).GetDirectories())
                {
                    string destination = _hostingSystem.PathCombine(VariableName.FennotraSoftwareDirectory, folder.Name);
                    foreach (FileInfo file in folder.GetFiles("*", SearchOption.AllDirectories))
                    {
                        // The path inside the folder is kept. With folder C:\tmp\WS and file
                        // C:\tmp\WS\bin\a.dll, Substring gives bin\a.dll, which moves to
                        // <FennotraSoftwareDirectory>\WS\bin\a.dll. Only files are listed, so
                        // empty subfolders are not recreated.
                        _fileOperation.FileMove(file.FullName, _hostingSystem.PathCombine(destination, file.FullName.Substring(folder.FullName.Length + 1)));
                    }
                    _log.Write($"Moved {folder.Name} to {destination}");
                    // Progress is reported once per folder, however many files it held.
                    progressCallback?.Invoke();
                }
                message = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                // The first failing move ends the loop. Files already moved stay where they are
                // and the rest remain in tmpDir.
                message = ex.Message;
                _log.Write("Error to move packages: " + ex.Message);
                return false;
            }
        }

        public bool UpdateApplications(string tmpDir, string appDir, IEnumerable<AppCodeInfo> appCodes, IEnumerable<string> updateList,
            IHostRepoService repo, IHostZipService zipService, Hashtable srvData, Action outputCallback, Action errorCallback)
        {
            return Install(tmpDir, appDir, appCodes.Select(a => a.ApplicationCode), updateList, repo, zipService, outputCallback, errorCallback, false);
        }

        /// <summary>
        /// Takes only the updater's lines (Utils, Common, SetupCore.jz) of the list, from the default
        /// application codes. The running updater's files can't be overwritten, so each one that is
        /// replaced is first renamed aside to &lt;name&gt;.old.
        /// </summary>
        public bool UpdateUpdater(string tmpDir, string appDir, IEnumerable<string> updateList, IHostRepoService repo, IHostZipService zipService,
            Action outputCallback, Action errorCallback)
        {
            // Contains matches anywhere in the line, so any line holding Utils or Common is taken.
            // SETUP_CORE_SEARCH_FILTER must match the start of the line.
            var updaterList = updateList.Where(t => t.Contains("Utils") || t.Contains("Common") || t.StartsWith(VariableName.SETUP_CORE_SEARCH_FILTER));
            return Install(tmpDir, appDir, repo.GetDefaultApplicationCodes(), updaterList, repo, zipService, outputCallback, errorCallback, true);
        }

        private bool Install(string tmpDir, string appDir, IEnumerable<string> codes, IEnumerable<string> updateList,
            IHostRepoService repo, IHostZipService zipService, Action outputCallback, Action errorCallback, bool renameInUse)
        {
            // If the download fails, nothing is extracted or moved, so appDir is unchanged.
            if (!repo.DownloadAllRepoFiles(tmpDir, codes, updateList))
            {
                _log.Write("Error to download the packages");
                return false;
            }
            // ExtractFiles reports archiver errors only through errorCallback and the log, and the
            // move below runs either way.
            zipService.ExtractFiles(tmpDir, appDir, outputCallback, errorCallback);
            if (renameInUse)
            {
                // The same filter as the move is used, so only files that are about to be replaced
                // get renamed. For example, Setup.exe becomes Setup.exe.old, replacing any earlier
                // .old file.
                foreach (string file in TopLevelFiles(tmpDir))
                {
                    string target = _hostingSystem.PathCombine(appDir, _hostingSystem.GetFileName(file));
                    if (_fileOperation.FileExists(target))
                    {
                        _fileOperation.FileMove(target, target + ".old");
                    }
                }
            }
            // outputCallback also serves as the progress callback. The message is dropped here
            // because MovePackagesFromTempToApplicationFolder has already logged it.
            return MovePackagesFromTempToApplicationFolder(tmpDir, appDir, outputCallback, out _);
        }

        private IEnumerable<string> TopLevelFiles(string tmpDir)
        {
            return _hostingSystem.GetFiles(tmpDir).Where(f =>
            {
                string name = _hostingSystem.GetFileName(f);
                // The extension is lowercased, so A.JZ is skipped too. REPOSITORY_LIST is compared
                // with its exact case.
                string extension = Path.GetExtension(name).ToLowerInvariant();
                return extension != ".jz" && extension != ".7zip" && name != VariableName.REPOSITORY_LIST;
            });
        }
    }
}
