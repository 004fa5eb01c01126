/*
 * Runs an in-place update of the locally installed applications from a WPF user control, moving a
 * progress bar forward as it goes. Init must run first, because it builds every helper service
 * from the main window's log. PerformUpdate then takes one of two paths. It either updates only
 * the updater itself, or it replaces application files, runs downloaded SQL scripts, reinstalls
 * the FennotraWebServer service when that package was updated, records the server's repository
 * list and moves away files that no repository listing names. State is shared through the main
 * window: its directories, repository lists, server data dictionary and data repository service.
 * ApplySqlScripts depends on TmpSql, which only PerformUpdate sets.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.ServiceProcess;
using Fennotra.WebserverSetup.Shared;
using Fennotra.WebserverSetup.Shared.Models;
using Fennotra.WebserverSetup.Shared.Services;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using System.Collections.Generic;
using Fennotra.WebserverSetup.Shared.Helper;
using Fennotra.WebserverSetup.Shared.Enums;
using Fennotra.WebserverSetup.Shared.Utilities;
using Fennotra.WebserverSetup.Shared.Services.Log;

namespace Update
{
    public partial class UpdtControl2
    {
        /// <summary>
        /// Set by Init together with the other helper fields below. Each is null until then, so
        /// Init must run before PerformUpdate or any method that uses them.
        /// </summary>
        private MainWindow _mw;
        private IWindowServiceHelper _windowServiceHelper;
        private IHostCmdExecuter _hostCmdExecuter;
        private IHostingSystem _hostingSystem;
        private IFileOperation _fileOperation;
        private IDirectoryFileAccessService _directoryFileAccessService;
        private WebServerConfigurator _webServerConfigurator;
        private IHostApplicationService _hostApplicationService;
        /// <summary>
        /// The only helper built in the constructor. Init passes it on to the host application
        /// service, and ApplySqlScripts uses it to read the JSON script manifests.
        /// </summary>
        private readonly ISerializer _serializer;
        private IHostZipService _hostZipService;
        /// <summary>
        /// GetSourceSqlPath joins these parts into a folder name: Initial or Update, then Custom
        /// when needed, then Scripts, for example UpdateCustomScripts.
        /// </summary>
        private const string BASE_SCRIPT_NAME_S = "Scripts"; 
        private const string SCRIPT_INITIAL_S = "Initial";
        private const string SCRIPT_UPDATE_S = "Update";
        private const string SCRIPT_CUSTOM_S = "Custom";

        /// <summary>
        /// CleanWorkingDirectory never moves files out of these subfolders of an application
        /// directory. The tmp folder is also where it moves unlisted files to.
        /// </summary>
        private const string LOGS_FOLDER = "logs";
        private const string TEMP_FOLDER = "tmp";
        private ILog _log;

        /// <summary>
        /// Scratch folder for downloaded SQL files. PerformUpdate sets it to a fixed name under the
        /// system temp path, and ApplySqlScripts reads it, so calling that method before
        /// PerformUpdate leaves it null.
        /// </summary>
        private string TmpSql { get; set; }

        public UpdtControl2()
        {
            _serializer = SerializerFactory.Create();
            InitializeComponent();
        }

        /// <summary>
        /// Builds the helpers in dependency order, because the hosting system, file operation and
        /// command executer are constructor arguments of the services created after them. All the
        /// helpers share the main window's log.
        /// </summary>
        public void Init(MainWindow mw)
        {
            _mw = mw;
            _log = _mw.Log;
            _windowServiceHelper = new WindowServiceHelper(_log);
            _hostCmdExecuter = new HostCmdExecuter(_log);
            _hostingSystem = new HostingSystem();
            _fileOperation = new FileOperation();
            _directoryFileAccessService = new DirectoryFileAccessService(_hostingSystem, _log);
            _webServerConfigurator = new WebServerConfigurator(_hostCmdExecuter, _log);
            _hostZipService = new HostZipService(_hostingSystem, _log, _hostCmdExecuter);
            _hostApplicationService = new HostApplicationService(_log, _hostingSystem, _directoryFileAccessService, _fileOperation, _serializer, _hostCmdExecuter);
        }

        /// <summary>
        /// Stops the FennotraWebServer service, waiting up to 30 seconds, when the helper reports
        /// it is not stopped. It then always runs the given executable with the argument uninstall.
        /// A failure while stopping is only logged, and the uninstall command still runs from the
        /// finally block.
        /// </summary>
        private void UninstallWinService(string hReportingExeFile)
        {
            _log.Write("Starting uninstall Win Service: " + hReportingExeFile);
            try
            {
                using (var serviceController = new ServiceController("FennotraWebServer"))
                {
                    var timeout = TimeSpan.FromMilliseconds(30000);
                    if (!_windowServiceHelper.IsServiceStop("FennotraWebServer"))
                    {
                        serviceController.Stop();
                        serviceController.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    }
                }
            }
            catch (Exception ex)
            {
                var innerEx = ex.InnerException != null ? ex.InnerException.Message : "";
                _log.Write("Error Uninstall FennotraWebServer WinService  : " + ex.Message + " Inner Exeption: " + innerEx + ex.Message);
            }
            finally
            {
                // The working directory is the drive root of the executable; Path.GetPathRoot
                // turns C:\Apps\x.exe into C:\.
                RunCmd(hReportingExeFile, "uninstall", Path.GetPathRoot(hReportingExeFile), () => { MovePrBar(); });
            }
        }

        /// <summary>
        /// Returns true only when no failing step was recorded. If any entry of updateList contains
        /// Utils or Common, only the updater is updated and the method returns at once. Otherwise
        /// applications are replaced, SQL scripts applied and the web server service handled.
        /// Passing IsInit as true skips the final pruning of unlisted files.
        /// </summary>
        public bool PerformUpdate(IEnumerable<string> updateList, bool IsInit)
        {
            string hReportingExeFile = string.Empty;
            // Points the native DLL search path at the application directory through the Win32
            // SetDllDirectory call before the update helpers run.
            Win32APIDllWrapper.SetDllDirectory(_mw.AppDir);

            // This is a plain substring test on each entry, so any name containing Utils or Common
            // takes this branch, and nothing else in the list is processed in this run.
            if (updateList.Any(t => t.Contains("Utils") || t.Contains("Common")))
            {
                if (_hostApplicationService.UpdateUpdater(_mw.TmpDir, _mw.AppDir, updateList, _mw._repo, _hostZipService,
                    () => { MovePrBar(); }, () => { MovePrBar(); }))
                {
                    // On success the local repository list file is replaced by the server's list,
                    // the same record a full update writes at its end.
                    string repoListFile = _hostingSystem.PathCombine(new string[] { _mw.AppDir, "_repository.list" });
                    if (File.Exists(repoListFile))
                        File.Delete(repoListFile);
                    File.WriteAllLines(repoListFile, _mw.ServerRepoList);

                    return true;
                }
                 
                return false;

            }

            // This query is lazy. Each enumeration builds new AppCodeInfo objects from AppRepo, so
            // UpdateApplications and the cleanup loop each see the contents of AppRepo at the time
            // they enumerate.
            var appCodes = _mw.AppRepo.Select(t => new AppCodeInfo
            {
                ApplicationCode = t,
                FolderName = AppCodeInfo.GetFolderName(t)
            });

            // Null when AppRepo has no JA_WS entry. The service uninstall below then covers only
            // the copy in AppDir.
            var hostReportAppCode = appCodes.FirstOrDefault(t => t.ApplicationCode == "JA_WS");

            bool allOk = true;
            // Set only when the update touches the WebServer package. It then gates uninstalling
            // and reinstalling the service, deleting the URL ACL and refreshing the uninstall
            // entries.
            bool needToDeleteUrlAcl = false;

            _log.Write("***************************************\n\n\n");
            _log.Write("Update started.");
            // Convert.ToString turns a null account code into an empty string, which
            // AddSysEnvVariable then skips without writing anything.
            AddSysEnvVariable("FennotraAccountCode", Convert.ToString(_mw.SrvData["AccountCode"]));
            AddAspCoreEnvVariable();

            if (updateList.Any(t => t.Contains("WebServer")))
            {
                var local = _mw.LocalRepoList.FirstOrDefault(t => t.Contains("WebServer"));
                var server = _mw.ServerRepoList.FirstOrDefault(t => t.Contains("WebServer"));

                // The placeholders only feed the log line below, keeping it readable when either
                // list lacks a WebServer entry.
                local = String.IsNullOrEmpty(local) ? "Unknown" : local;
                server = String.IsNullOrEmpty(server) ? "Undefined" : server;
                needToDeleteUrlAcl = true;

                _log.Write("Updating from '" + local + "' to '" + server + "'.");
            }

            // The folder is cleared before use so ApplySqlScripts cannot pick up leftover files
            // from an earlier run. A failed delete is ignored and the old content stays.
            TmpSql = _hostingSystem.PathCombine(Path.GetTempPath(), "~SQL~Tmp");

            if (_hostingSystem.DirectoryExists(TmpSql))
            {
                try
                {
                    _hostingSystem.DeleteDirectory(TmpSql, true);
                }
                catch (Exception)
                { }
            }

            // 52 is the step budget for the whole run. Each MovePrBar call adds one, and the final
            // count is logged as Steps so it can be compared with this maximum.
            uc2PrBar.Value = 0;
            uc2PrBar.Maximum = 52;

            MovePrBar();
            // Kills every running process with exactly this name before any files are replaced.
            DeleteProcess("MssqlToSqlite3");

            MovePrBar();
            // Removes the top-level .tmp files from the configured cache folder.
            DeleteTmpDLLs((string)_mw.SrvData["CacheFolder"]);

            MovePrBar();
            // The return value is ignored here. The call is made for its side effect of stopping
            // the service, so that its files can be replaced.
            _windowServiceHelper.IsServiceStop("FennotraWebServer");


            MovePrBar();
            if (updateList.Any())
            {
                string tmpDir = _mw.TmpDir;
                // Grants ReadAndExecute on the program folders and FullControl on the log folder
                // before any file is written. These grants remain even when later steps fail.
                _directoryFileAccessService.GrantDirAccess(_mw.AppDir, FileSystemRights.ReadAndExecute);
                _directoryFileAccessService.GrantDirAccess(VariableName.FennotraSoftwareDirectory, FileSystemRights.ReadAndExecute);
                _directoryFileAccessService.GrantDirAccess(Path.GetDirectoryName(_log.LogFileName), FileSystemRights.FullControl);
                try
                {
                    try
                    {
                        // The temp directory is emptied so each run starts clean. A failure here
                        // is only logged, and CreateDirectory below still runs.
                        if (_hostingSystem.DirectoryExists(tmpDir)) DeleteDirectory(tmpDir);
                    }
                    catch (Exception ex)
                    {
                        _log.Write("Error when delete old " + tmpDir + ": "+ex.Message);
                    }

                    _hostingSystem.CreateDirectory(tmpDir);

                    // At this point allOk reflects only the application update. Every later
                    // failure can only turn it false, never back to true.
                    allOk = _hostApplicationService.UpdateApplications(tmpDir, _mw.AppDir, appCodes, updateList, _mw._repo, _hostZipService, 
                        _mw.SrvData, ()=> { MovePrBar(); }, () => { MovePrBar(); });
                    _windowServiceHelper.IsServiceStop("FennotraWebServer");
                    try
                    {
                        // The service is uninstalled only when the WebServer package was updated,
                        // the file update succeeded and the service is registered. Both the copy
                        // in AppDir and the one under the software directory are uninstalled when
                        // their executable exists.
                        if (needToDeleteUrlAcl && allOk && _windowServiceHelper.IsServiceInstalled("FennotraWebServer"))
                        {
                            string wsExeFile = _hostingSystem.PathCombine(_mw.AppDir, "FennotraWebServer.exe");
                            if (_fileOperation.FileExists(wsExeFile))
                                UninstallWinService(wsExeFile);
                            if (hostReportAppCode != null)
                            {
                                wsExeFile = _hostingSystem.PathCombine(VariableName.FennotraSoftwareDirectory, hostReportAppCode.FolderName, "FennotraWebServer.exe");
                                if (_fileOperation.FileExists(wsExeFile))
                                    UninstallWinService(wsExeFile);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Write("Error to update " + hReportingExeFile + " ::: " + ex.Message + " ::: inner exception " + ex.InnerException?.Message + " ");
                        allOk = false;
                    }
                }
                catch (Exception e)
                {
                    if (e.Message != null) _log.Write(e.Message);
                    if (e.InnerException != null && e.InnerException.Message != null) _log.Write(e.InnerException.Message);
                    allOk = false;
                }
            }

            try
            {
                // SQL scripts run even when the application update failed. An exception here marks
                // the whole update as failed but does not stop the service reinstall below.
                if (_mw.SqlUpdates != null && _mw.SqlUpdates.Any())
                {
                    ApplySqlScripts();
                }
            }
            catch (Exception e)
            {
                if (e.Message != null) _log.Write(e.Message);
                if (e.InnerException != null && e.InnerException.Message != null) _log.Write(e.InnerException.Message);
                allOk = false;
            }            

            // The service is reinstalled whenever the WebServer package was in the list, whatever
            // allOk says, from the JA_WS folder under the software directory.
            if (needToDeleteUrlAcl)
                InstallWinService(_hostingSystem.PathCombine(VariableName.FennotraSoftwareDirectory, hostReportAppCode?.FolderName));


            MovePrBar();
            _log.Write($"Steps: {uc2PrBar.Value}");
            // The local repository list is replaced only on success, so after a failed run the old
            // list stays in place.
            if (allOk)
            {
                string repoListFile = _hostingSystem.PathCombine(_mw.AppDir, "_repository.list");
                if (File.Exists(repoListFile))
                    File.Delete(repoListFile);
                File.WriteAllLines(repoListFile, _mw.ServerRepoList);

                if (needToDeleteUrlAcl)
                {
                    _webServerConfigurator.DeleteUrlAcl(_mw.SrvData, () => { MovePrBar(); });

                    // Takes the text after the prefix. For example, the line 'Web Server Version:
                    // 2.1' gives ' 2.1' with its leading space kept. The result is null when no
                    // line has that prefix, and UpdateVersion is then not called.
                    string newWsVersion = _mw.ServerRepoList.FirstOrDefault(line => line.StartsWith("Web Server Version:"))?.Trim().Substring("Web Server Version:".Length);
                    UpdateUninstall updateUninstall = new UpdateUninstall("Fennotra WebServer", _hostingSystem.PathCombine(VariableName.FennotraSoftwareDirectory, hostReportAppCode?.FolderName));
                    updateUninstall.DeleteAllUninstalls();
                    if (!string.IsNullOrWhiteSpace(newWsVersion))
                        updateUninstall.UpdateVersion(newWsVersion);
                }

                _log.Write(string.Join(Environment.NewLine ,_mw.ServerRepoList));
                _log.Write("Update completed successfully.");
            }
            else
            {
                _log.Write("*** Update completed with ERRORS!");
            }


            // Pruning runs only for a successful non-initial update. RemoveOldRepoListFiles runs
            // first, so the cleaner in AppDir keeps only files named in the remaining
            // .repofiles.list files. Files named only in the removed lists are moved to tmp.
            if (!IsInit & allOk)
            {
                RemoveOldRepoListFiles(_mw.AppDir);
                CleanWorkingDirectory(_mw.AppDir);

                foreach (var item in appCodes)
                {
                    CleanWorkingDirectory(Path.Combine(VariableName.FennotraSoftwareDirectory, item.FolderName));
                }
            }

            // The service is started on every path past the updater branch, including after a
            // failed update.
            _windowServiceHelper.StartService("FennotraWebServer");
            return allOk;
        }

        /// <summary>
        /// Remove old Repofiles.list which is not _WI.repofiles.list
        /// </summary>
        /// <param name="appDir"></param>
        private void RemoveOldRepoListFiles(string appDir)
        {
            // Searches only the top level of appDir. Any error stops the loop and is logged,
            // leaving the remaining files in place.
            try
            {
                DirectoryInfo dinfo = new DirectoryInfo(appDir);
                var filesToDelete = dinfo.GetFiles("*.repofiles.list").Where(t => t.Name != "_WI.repofiles.list");

                foreach (var item in filesToDelete)
                {
                    File.Delete(item.FullName);
                }


            }
            catch (Exception ex)
            {
                _log.Write(
                    "*** An error occured while trying to Remove Old RepoListFiles: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes only non-empty values, so an empty value never clears an existing machine
        /// variable.
        /// </summary>
        private void AddSysEnvVariable(string key, string value)
        {
            if (!string.IsNullOrEmpty(value))
                Environment.SetEnvironmentVariable(key, value, EnvironmentVariableTarget.Machine);
        }

        private void AddAspCoreEnvVariable()
        {
            // The environment is chosen from the prefix of FennotraRepo: "dev" gives Development,
            // "qa" gives QA, "stg" gives Staging, and anything else, including empty, gives
            // Production. The value is stored at machine level, which needs administrative rights.
            var currentRepo = Environment.GetEnvironmentVariable(@"FennotraRepo");
            string environment = "Production";
            if (String.IsNullOrWhiteSpace(currentRepo))
                AddSysEnvVariable("ASPNETCORE_ENVIRONMENT", environment);
            else if (currentRepo.StartsWith("dev"))
                environment = "Development";
            else if (currentRepo.StartsWith("qa"))
                environment = "QA";
            else if (currentRepo.StartsWith("stg"))
                environment = "Staging";
            AddSysEnvVariable("ASPNETCORE_ENVIRONMENT", environment);
        }

        /// <summary>
        /// Remove unused Files
        /// </summary>
        /// <param name="AppDir">Working directory</param>
        private void CleanWorkingDirectory(string AppDir)
        {
            // Moves every file not named in a top-level .repofiles.list into AppDir\tmp, keeping
            // its relative path, then removes folders left empty. Files under logs or tmp, the two
            // repository list files and 7zDec.exe are never moved. When no listing names any file,
            // nothing is moved at all.
            try
            {
                List<string> allRepoFiles = new List<string>();
                DirectoryInfo dinfo = new DirectoryInfo(AppDir);
                // The prefix test ignores case, so files under C:\App\Logs are excluded just like
                // those under C:\App\logs.
                var files = dinfo.GetFiles("*", SearchOption.AllDirectories).Where(t => !string.IsNullOrEmpty(t.DirectoryName) &&
                !t.DirectoryName.StartsWith(Path.Combine(AppDir, LOGS_FOLDER), StringComparison.OrdinalIgnoreCase) &&
                !t.DirectoryName.StartsWith(Path.Combine(AppDir, TEMP_FOLDER), StringComparison.OrdinalIgnoreCase)).ToArray();

                var repoFileList = dinfo.GetFiles("*.repofiles.list");

                foreach (var item in repoFileList)
                {
                    string[] repoFiles = File.ReadAllLines(item.FullName);
                    if (repoFiles.Any())
                    {
                        allRepoFiles.AddRange(repoFiles);
                    }
                }

                if (!allRepoFiles.Any()) return;

                // Listing lines become full paths; for example, bin\a.dll in C:\App becomes
                // C:\App\bin\a.dll. The Contains test below compares these strings exactly,
                // including case.
                allRepoFiles = allRepoFiles.Select(t => Path.Combine(AppDir, t)).ToList();
                
                string tmpFolder = Path.Combine(AppDir, TEMP_FOLDER);
                if (!Directory.Exists(tmpFolder)) Directory.CreateDirectory(tmpFolder);

                foreach (var item in files.Where(t => !allRepoFiles.Contains(t.FullName) &&
                !t.Name.Equals("_repository.list") && !t.Name.Equals("_repository_tmp.list") && 
                !t.Name.Equals("7zDec.exe")).Select(x => x.FullName).ToList())
                {
                    string source = item;
                    // Mirrors the path under tmp, so C:\App\bin\a.dll goes to
                    // C:\App\tmp\bin\a.dll. Any earlier copy at that destination is deleted first,
                    // because File.Move does not overwrite.
                    string destination = source.Replace(AppDir, Path.Combine(AppDir, TEMP_FOLDER));
                    string directory = Path.GetDirectoryName(source);
                    string destinationDirectory = Path.GetDirectoryName(destination);
                    if (!String.IsNullOrWhiteSpace(destinationDirectory) && !Directory.Exists(destinationDirectory))
                    {
                        Directory.CreateDirectory(destinationDirectory);
                    }
                    if (File.Exists(destination)) File.Delete(destination);
                    File.Move(source, destination);
                    // Called after each moved file, so a folder is removed as soon as its last
                    // file has left.
                    CleanEmptyDir(directory);
                }
            }
            catch (Exception ex)
            {
                _log.Write(
                    "*** An error occured while trying to clean up working directory: " + ex.Message);
            }
        }

        /// <summary>
        /// Clean up empty directories
        /// </summary>
        /// <param name="dir">Parent directory</param>
        private void CleanEmptyDir(string dir)
        {
            // Deletes dir when it is empty, then its parent when that is empty too, then recurses
            // from the grandparent unless that folder is named WebServer. For C:\A\B\C with C and
            // B empty, both are deleted and the call continues at A. Any non-empty folder ends the
            // climb.
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
            {
                if (!Directory.EnumerateFileSystemEntries(dir).Any())
                {
                    Directory.Delete(dir);
                    var parent = Directory.GetParent(dir);
                    if (parent != null)
                    {
                        string parentPath = parent.FullName;
                        if (!string.IsNullOrEmpty(parentPath) && Directory.Exists(parentPath))
                        {
                            if (!Directory.EnumerateFileSystemEntries(parentPath).Any())
                            {
                                Directory.Delete(parentPath);
                                parent = Directory.GetParent(parentPath);
                                if (parent != null && !parent.Name.Equals("WebServer"))
                                    CleanEmptyDir(parent.FullName);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Matches ProcessName exactly; that name carries no .exe extension.
        /// </summary>
        private void DeleteProcess(string exeName)
        {
            _log.Write("Deleting all " + exeName + " processes");
            IEnumerable<System.Diagnostics.Process> processes = System.Diagnostics.Process.GetProcesses().Where(pr => pr.ProcessName == exeName);
            if (processes != null && exeName.Any())
            {
                foreach (var proc in processes)
                { 
                    _log.Write($"DeleteProcess: {exeName}");
                    proc.Kill(); 
                    _log.Write($"DeleteProcess: {exeName} - Done.");
                }
            }
        }


        /// <summary>
        /// Deletes recursively, then polls every 256 ms, up to 128 times or about 33 seconds, until
        /// the directory is reported gone. It returns after that limit even if the directory still
        /// exists.
        /// </summary>
        private void DeleteDirectory(string dir)
        {
            if (_hostingSystem.DirectoryExists(dir))
            {
                _hostingSystem.DeleteDirectory(dir, true);
            }
            for (int i = 0; i < 128; i++)
            {
                System.Threading.Thread.Sleep(256);
                if (!_hostingSystem.DirectoryExists(dir)) break;
            }
        }

         /// <summary>
         /// Runs FennotraWebServer.exe in dir with the argument install and no working directory. A
         /// failure is logged and not rethrown, so PerformUpdate carries on.
         /// </summary>
         public void InstallWinService(string dir)
        {
            string hReportingExe = _hostingSystem.PathCombine(dir, "FennotraWebServer.exe");
            try
            {

                RunCmd(hReportingExe, "install", null, () => { MovePrBar(); });
            }
            catch (Exception exp)
            {
                _log.Write("Install WinService:" + exp.Message);
            }
        }

        /// <summary>
        /// Downloads the SQL packages into TmpSql and runs the scripts from the JSON manifests that
        /// are newer than the last recorded version. It then runs loose .sql files grouped by
        /// suffix and finally deletes TmpSql. Exceptions from the download, the extraction or the
        /// manifest loop propagate to PerformUpdate, which marks the update failed.
        /// </summary>
        private void ApplySqlScripts()
        {
            _mw._repo.DownloadAllRepoFiles(TmpSql, _mw.AppRepo, _mw.SqlUpdates);

            if (_hostingSystem.DirectoryExists(TmpSql))
            {
                _hostZipService.ExtractFiles(TmpSql, _mw.AppDir, () => { MovePrBar(); }, () => { MovePrBar(); });

                // Files are listed recursively, so a manifest entry can match a script in any
                // subfolder by file name alone.
                string[] files = _hostingSystem.GetFiles(TmpSql, "*", SearchOption.AllDirectories);

                string sqlScriptsFolder = (string)_mw.SrvData["SqlScripts"];
                _hostingSystem.CreateDirectory(sqlScriptsFolder);
                _directoryFileAccessService.GrantDirAccess(sqlScriptsFolder, FileSystemRights.ReadAndExecute);

                IEnumerable<string> jsonFiles = files.Where(t => Path.GetExtension(t) == ".json");
                if (jsonFiles.Any())
                {
                    // Manifests are grouped by the enum value parsed from the part of the file
                    // name before the first dot, with AppCodeSql.None as the fallback argument.
                    // The groups are processed in ascending enum order.
                    foreach (var jsonFile in jsonFiles.GroupBy(x =>
                                 AppHelper.ParseToEnum(_hostingSystem.GetFileName(x).Split('.')[0], AppCodeSql.None)) //Exexute JSON SQL File by sequence
                                 .OrderBy(group => group.Key)
                                 .SelectMany(t => t)
                                 .ToList())
                    {
                        var sqlScriptList = _serializer.Deserialize<List<SqlScriptConfiguration>>(_hostingSystem.ReadAllText(jsonFile));
                        if (sqlScriptList != null && sqlScriptList.Any())
                        {
                            // The first entry's schema stands for the whole manifest. Only entries
                            // with a version above the latest one recorded for that schema are
                            // run. Custom installations also skip entries marked IsCustom.
                            string schema = sqlScriptList.First().TargetSchema;
                            var maxVersion = _mw._dataRepositoryService.GetLatestSqlVersionHistory(schema);
                            var sqlList = Converter.StringToBoolean((string)_mw.SrvData["isCustomInstallation"])
                                ? sqlScriptList.Where(t => !t.IsCustom && t.VersionNumber > maxVersion)
                                : sqlScriptList.Where(t => t.VersionNumber > maxVersion);
                            if (sqlList.Any())
                            {
                                foreach (var item in sqlList) 
                                {
                                    // A listed script that is not found is skipped without a log
                                    // line. Found scripts are moved into the folder chosen by
                                    // GetSourceSqlPath and executed in manifest order.
                                    string scriptFile = files.FirstOrDefault(t => Path.GetFileName(t) == item.FileName);
                                    if (!string.IsNullOrEmpty(scriptFile) && File.Exists(scriptFile))
                                    {
                                        string destFile = GetSourceSqlPath(sqlScriptsFolder, item);
                                        _fileOperation.FileMove(scriptFile, destFile);
                                        _mw._dataRepositoryService.ExecSqlScripts(destFile);
                                    }
                                }
                            }
                            
                            // Every listed file still at the top of TmpSql is deleted, including
                            // older versions that did not run. The .sql pass below looks only at
                            // that top level, so it does not run them again.
                            foreach (var item in sqlScriptList)
                            {
                                string tmpElement = _hostingSystem.PathCombine(TmpSql, item.FileName);
                                if (_hostingSystem.FileExist(tmpElement))
                                    _fileOperation.FileDelete(tmpElement);
                            }
                        }
                    }
                }

                //Execute and Delete SQL Script Files
                #region . SQL 
                string[] listSQLFiles = Directory.GetFiles(TmpSql, "*.sql");

                string initScriptfolderSql = "";
                string customInitscriptfolderSql = "";
                string customupdatescriptfolderSql = "";
                string updatescriptfolderSql = "";

                bool isCustomInstallation = Converter.StringToBoolean(_mw.SrvData["isCustomInstallation"].ToString());

                initScriptfolderSql = _hostingSystem.PathCombine(sqlScriptsFolder, "InitialScripts");
                updatescriptfolderSql = _hostingSystem.PathCombine(sqlScriptsFolder, "UpdateScripts");

                if (isCustomInstallation)
                {
                    customInitscriptfolderSql = (string)_mw.SrvData["customInitialScriptFolder"];
                    customupdatescriptfolderSql = (string)_mw.SrvData["customUpdateScriptsFolder"];
                }
                else
                {
                    customInitscriptfolderSql = _hostingSystem.PathCombine(sqlScriptsFolder, "InitialCustomScripts");
                    customupdatescriptfolderSql = _hostingSystem.PathCombine(sqlScriptsFolder, "UpdateCustomScripts");
                }

                // Suffixes are matched without regard to case through ToUpper. For example,
                // x.init.sql goes to the initial folder but x.custominit.sql does not, because
                // .INIT.SQL needs a dot directly before INIT.
                string[] initSqls = listSQLFiles.Where(r => r.ToUpper().Contains(".INIT.SQL")).ToArray();
                ExecAndDeleteSqlScripts(initSqls, initScriptfolderSql);

                // This descending order does not survive, because ExecAndDeleteSqlScripts sorts
                // its input ascending before running it.
                string[] updateSqls = listSQLFiles.Where(r => r.ToUpper().Contains(".UPDATE.SQL")).OrderByDescending(x => x).ToArray();
                ExecAndDeleteSqlScripts(updateSqls, updatescriptfolderSql);

                // Standard installations run the custom scripts shipped in the package. Custom
                // installations instead run every .sql already present in the configured custom
                // folders, and those files are neither moved nor deleted.
                if (!isCustomInstallation)
                {
                    string[] customInitsqls = listSQLFiles.Where(r => r.ToUpper().Contains(".CUSTOMINIT.SQL")).ToArray();
                    ExecAndDeleteSqlScripts(customInitsqls, customInitscriptfolderSql);

                    string[] customUpdatesqls = listSQLFiles.Where(r => r.ToUpper().Contains(".CUSTOMUPDATE.SQL")).OrderByDescending(x => x).ToArray();
                    ExecAndDeleteSqlScripts(customUpdatesqls, customupdatescriptfolderSql);
                }
                else
                {
                    if (_hostingSystem.DirectoryExists(customInitscriptfolderSql))
                    {
                        string[] customInitsqlFiles = _hostingSystem.GetFiles(customInitscriptfolderSql, "*.sql");
                        if (customInitsqlFiles != null)
                        {
                            foreach (string customInitsql in customInitsqlFiles)
                            {
                                _mw._dataRepositoryService.ExecSqlScripts(customInitsql);
                            }
                        }
                    }
                    else
                    {
                        _log.Write("Warning: Custom Installation. Folder: " + customInitscriptfolderSql + " is not exist");
                    }

                    if (_hostingSystem.DirectoryExists(customupdatescriptfolderSql))
                    {
                        string[] customUpdatesqlFiles = _hostingSystem.GetFiles(customupdatescriptfolderSql, "*.sql");
                        if (customUpdatesqlFiles != null)
                        {
                            foreach (string customUpdatesql in customUpdatesqlFiles)
                            {
                                _mw._dataRepositoryService.ExecSqlScripts(customUpdatesql);
                            }
                        }
                    }
                    else
                    {
                        _log.Write("Warning: Custom Installation or Update. Folder: " + customupdatescriptfolderSql + " is not exist");
                    }
                }
                #endregion
                MovePrBar();

                // A failed delete is only logged. The next PerformUpdate clears the folder again
                // before use.
                if (_hostingSystem.DirectoryExists(TmpSql))
                {
                    try
                    {
                        _hostingSystem.DeleteDirectory(TmpSql, true);
                    }
                    catch (Exception e)
                    {
                        _log.Write(e.Message);
                    }
                }
            }
            else
            {
                _log.Write(TmpSql + " directory is not exist");
            }
        }
#region Private Properties and Method  

        /// <summary>
        /// Builds the target folder from the script flags and creates it when missing. IsInit with
        /// IsCustom gives InitialCustomScripts, and neither flag gives UpdateScripts. These names
        /// match the standard folders the .sql pass in ApplySqlScripts uses.
        /// </summary>
        private string GetSourceSqlPath(string sqlScriptsFolder, SqlScriptConfiguration item)
        {
            var dir = new System.Text.StringBuilder();
            if (item.IsInit)
            {
                dir.Append(SCRIPT_INITIAL_S);
            }
            else
            {
                dir.Append(SCRIPT_UPDATE_S);
            }

            if (item.IsCustom)
            {
                dir.Append(SCRIPT_CUSTOM_S);
            }
            dir.Append(BASE_SCRIPT_NAME_S);

            string fullScriptDir = _hostingSystem.PathCombine(sqlScriptsFolder, dir.ToString());
            if(!_hostingSystem.DirectoryExists(fullScriptDir))
                _hostingSystem.CreateDirectory(fullScriptDir);

            return _hostingSystem.PathCombine(fullScriptDir, item.FileName);
        }

        /// <summary>
        /// Moves each script into folder, replacing a file of the same name, and executes it there.
        /// Afterwards every file in folder is deleted, including files that were already there.
        /// Scripts run in ascending string order of their path. An exception stops the remaining
        /// scripts and is only logged, so the caller never sees it.
        /// </summary>
        private void ExecAndDeleteSqlScripts(string[] scripts, string folder)
        {
            _log.Write("Executing SQL scripts in folder: " + folder);
            // The branch also runs when no new scripts arrived but folder still holds .sql files.
            // Those files are only deleted, not executed, since only the scripts array is run.
            if ((scripts != null && scripts.Any()) || (_hostingSystem.DirectoryExists(folder) && _hostingSystem.GetFiles(folder, "*.sql").Any()))
            {
                var arrSqlPath = scripts.OrderBy(t => t);

                try
                {
                    _hostingSystem.CreateDirectory(folder);
                    foreach (var item in arrSqlPath)
                    {
                        string sqlFile = _hostingSystem.GetFileName(item);
                        string destSqlFile = _hostingSystem.PathCombine(folder, sqlFile);
                        
                        if (_fileOperation.FileExists(destSqlFile))
                        {
                            try
                            {
                                _fileOperation.FileDelete(destSqlFile);
                            }
                            catch (Exception e)
                            {
                                _log.Write("Error to delete SQL script file: " + e.Message);
                            }
                        }
                        
                        _fileOperation.FileMove(item, destSqlFile);
                        _mw._dataRepositoryService.ExecSqlScripts(destSqlFile);
                    }

                    _directoryFileAccessService.GrantDirAccess(folder, FileSystemRights.ReadAndExecute);
                    foreach (string file in _hostingSystem.GetFiles(folder))
                    {
                        try
                        {
                            _fileOperation.FileDelete(file);
                        }
                        catch (Exception) { }
                    }
                }
                catch (Exception exc)
                {
                    _log.Write("Execute Sql Scripts SubFolder: " + exc.Message);
                }
                _log.Write("Executing SQL scripts in folder: " + folder + " - done");
            }
            else
            {
                _log.Write("Executing SQL scripts in folder: " + folder + " - nothing to do.");
            }
        }

        /// <summary>
        /// Adds one step and lets the window repaint before the caller continues, since this code
        /// touches the bar directly and so runs on the UI thread. Returns the new value.
        /// </summary>
        private double MovePrBar()
        {
            uc2PrBar.Value += 1;
            DoEvents();
            return uc2PrBar.Value;
        }

        /// <summary>
        /// Invoking an empty action at Background priority blocks until the dispatcher has handled
        /// all queued work of higher priority, such as rendering and input.
        /// </summary>
        private void DoEvents()
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
                                  new Action(delegate
                                  {
                                  }));
        }


        /// <summary>
        /// The same callback is passed for both callback parameters of Execute.
        /// </summary>
        private void RunCmd(string cmd, string args, string workingDir, Action progressCallback)
        {
            _hostCmdExecuter.Execute(cmd, args, workingDir, progressCallback, progressCallback, true);
        }

        /// <summary>
        /// Only .tmp files directly in the cache folder are touched. A missing folder means nothing
        /// is done, and any file whose deletion throws is skipped.
        /// </summary>
        private void DeleteTmpDLLs(string cacheFolder)
        {
            if (Directory.Exists(cacheFolder))
                foreach (string file in Directory.GetFiles(cacheFolder, "*.tmp"))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception) { }
                }
        }
#endregion
    }
}
