/*
 * Runs the final install step of a setup wizard while a progress bar advances on the UI thread.
 * Init builds the service objects from the host window's log and its stored database values.
 * PerformInstall first calls UpdateSrvData, which copies the wizard pages into the shared SrvData
 * table, rebuilds those services with the entered database values, tries to create an SQL user and
 * saves the table. It then writes the account profile to the database, unpacks the embedded
 * packages into a temp folder, moves them into the application folder, configures the web server,
 * records the folder in a shared config file, grants folder rights and runs the helper and update
 * programs. Each step calls MovePrBar, which pumps the dispatcher so the bar repaints during this
 * synchronous work.
 */
using Fennotra.WebserverSetup.Shared;
using Fennotra.WebserverSetup.Shared.DBRepository;
using Fennotra.WebserverSetup.Shared.Services;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using Fennotra.WebserverSetup.Shared.Services.Log;
using Fennotra.WebserverSetup.Shared.Utilities;
using Setup.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Security.AccessControl;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Setup
{
    /// <summary>
    /// Interaction logic for Ct9Progress.xaml
    /// </summary>
    public partial class Ct9Progress : UserControl
    {
        /// <summary>
        /// Host window set by Init; every step reads and writes its SrvData table, its page
        /// controls and its paths, so nothing here works before Init.
        /// </summary>
        private MainWindow _mw;
        private ILog _log;
        private IWebServerConfigurator _webServerConfigurator;
        private IHostCmdExecuter _hostCmdExecuter;
        private IDirectoryFileAccessService _directoryFileAccessService;
        private IHostingSystem _hostingSystem;
        private IFileOperation _fileOperation;
        private IHostZipService _hostZipService;
        private IHostApplicationService _hostApplicationService;
        private IDataRepositoryService _dataRepositoryService;
        private IConfigurationService _configurationService;

        public Ct9Progress()
        {
            InitializeComponent();
            // Pumps the dispatcher once; while no application object exists it returns at once.
            DoEvents();
        }

        /// <summary>
        /// Builds every service from the window's log and its current database entries, and must
        /// run before PerformInstall. UpdateSrvData calls it again to replace all of them; each
        /// string cast below throws if its entry holds something other than a string.
        /// </summary>
        public void Init(MainWindow mw)
        {
            _mw = mw;

            _log = _mw.Log;

            _hostCmdExecuter = new HostCmdExecuter(_log);
            _webServerConfigurator = new WebServerConfigurator(_hostCmdExecuter, _log);
            _hostingSystem = new HostingSystem();
            _directoryFileAccessService = new DirectoryFileAccessService(_hostingSystem, _log);
            _fileOperation = new FileOperation();
            var serializer = SerializerFactory.Create();
            _hostZipService = new HostZipService(_hostingSystem, _log, _hostCmdExecuter);
            _hostApplicationService = new HostApplicationService(_log, _hostingSystem, _directoryFileAccessService, _fileOperation, serializer, _hostCmdExecuter);

            //Database data
            string srv = (string)_mw.SrvData["DBServer"];
            string dbn = (string)_mw.SrvData["DBName"];
            string uid = (string)_mw.SrvData["DBUserName"];
            string pwd = (string)_mw.SrvData["DBPassword"];
            // The factory receives the four strings, not the table, so later edits to SrvData
            // reach it only when Init runs again.
            DBConnectionFactory dbConnectionFactory = new DBConnectionFactory(srv, dbn, uid, pwd);
            IWSDataReaderHandlerUtility utility = new WSDataReaderHandlerUtility();
            IDataRepositoryHandler dataRepositoryHandler = new DataRepositoryHandler(dbConnectionFactory, utility, _log);
            _dataRepositoryService = new DataRepositoryService(dataRepositoryHandler, _hostingSystem, _log);
            _configurationService = mw.ConfigurationService;
        }

        /// <summary>
        /// Returns true only when no step throws and the package move reports success; a failed
        /// move does not stop the later steps, and nothing after it sets the result back to true.
        /// </summary>
        public bool PerformInstall()
        {
            bool isProcessInstallSuccessful = true;
            uc3PrBar.Value = 0;
            // The bar's range; the value actually reached is logged as Steps at the end, so the
            // number of MovePrBar calls, including those made through the service callbacks, can
            // be checked against it.
            uc3PrBar.Maximum = 72;

            // Must come before GetProfile, which reads the AccountCode, HttpPort and SMTP entries
            // filled in here.
            UpdateSrvData();
            MovePrBar();

            SortedDictionary<string, string> appProfile = GetProfile();
            // The profile is written through the repository that UpdateSrvData built again, so it
            // uses the database values of the database page.
            _dataRepositoryService.UpdateZzProfile(appProfile, appProfile["HTTPPort"]);
            MovePrBar();

            // Ends running instances of that program before files are replaced; this sits outside
            // the try below, so an exception from Kill leaves PerformInstall instead of being
            // logged.
            DeleteProcess("MssqlToSqlite3");
            MovePrBar();

            string targetDir = _mw.AppDir;
            // Fixed name under the user's temp folder, so a folder left by an earlier run is
            // removed first; a failed delete there is ignored.
            string tmpDir = _hostingSystem.PathCombine(_hostingSystem.GetTempPath(), "~WS~Tmp");
            try
            {
                if (_hostingSystem.DirectoryExists(tmpDir))
                {
                    try
                    {
                        _hostingSystem.DeleteDirectory(tmpDir, true); 
                    }
                    catch (Exception) { }
                }
                MovePrBar();

                // extract 7zDec.exe
                _log.Write("Extracting 7zDec.exe");
                string dec7zxFullName = _hostingSystem.PathCombine(targetDir, "7zDec.exe");
                // The old copy is deleted first so the write replaces it with the embedded bytes.
                _fileOperation.FileDelete(dec7zxFullName);
                _fileOperation.WriteAllBytes(dec7zxFullName, Properties.Resources._7zDec);
                _log.Write("Extracting 7zDec.exe - done.");
                MovePrBar();

                // extract packages
                _hostingSystem.CreateDirectory(tmpDir);
                _log.Write("Extracting Packages from resources");
                string packages7zFullName = _hostingSystem.PathCombine(tmpDir, "Packages.7zip");
                // The embedded archive is written into the temp folder, which the extractor then
                // uses as its working folder; ExtractFiles after it reads from that same folder
                // and writes into targetDir, both of its callbacks advancing the bar.
                _fileOperation.WriteAllBytes(packages7zFullName, Properties.Resources.Packages);
                _log.Write("Extracting Packages from resources - done.");
                MovePrBar();

                _log.Write("Extracting Packages from 'Packages.7zip'");
                RunCmd(dec7zxFullName, $"e \"{packages7zFullName}\"", tmpDir,
                    () =>
                    {
                        MovePrBar();
                    }
                );
                _log.Write("Extracting Packages from  'Packages.7zip' - done.");

                // extract application zip packages (Net, common, core)
                _hostZipService.ExtractFiles(tmpDir, targetDir,
                    () =>
                    {
                        MovePrBar();
                    },
                    () =>
                    {
                        MovePrBar();
                    }
                );

                string moveMessage = string.Empty;
                // The returned flag becomes the method's result unless a later step throws.
                isProcessInstallSuccessful = _hostApplicationService.MovePackagesFromTempToApplicationFolder(tmpDir, targetDir, 
                    () =>
                    {
                        MovePrBar();
                    },
                    out moveMessage
                );

                // Receives the whole SrvData table, including the values written by UpdateSrvData
                // and any default credentials it put in after saving.
                _webServerConfigurator.Configure(_mw.SrvData,
                    () =>
                    {
                        MovePrBar();
                    }
                );

                string commonAppDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // Shared key=value file under the common application data folder; its WebServer
                // entry is set to the install folder while the other entries are kept.
                string applicationCfg = _hostingSystem.PathCombine(commonAppDir, "Fennotra Software\\Applications.cfg");

                var appCfg = new Dictionary<string, string>();
                if (_fileOperation.FileExists(applicationCfg))
                {
                    foreach (var line in _fileOperation.ReadAllLines(applicationCfg))
                    {
                        // Splits on the first '=' only, so " Path = C:\a=b " gives key "Path" and
                        // value "C:\a=b"; lines without '=' are dropped, and with a repeated key
                        // the last line wins.
                        var parts = line.Split(new[] { '=' }, 2);
                        if (parts.Count() > 1)
                        {
                            appCfg[parts[0].Trim()] = parts[1].Trim();
                        }
                    }
                }
                else
                {
                    // create dir
                    string appDir = _hostingSystem.PathCombine(commonAppDir, "Fennotra Software");
                    // Only the folder is created when the file is missing, so WriteToFile below
                    // has somewhere to write.
                    _hostingSystem.CreateDirectory(appDir);
                }

                appCfg["WebServer"] = targetDir;
                // Lines are rebuilt without their original spacing and sorted as whole "key=value"
                // strings, so after a rewrite the file is in alphabetical order.
                var outLines = appCfg.Select(p => p.Key + "=" + p.Value).OrderBy(p => p).ToList();
                _fileOperation.WriteToFile(applicationCfg, outLines);

                // update folder rights
                _directoryFileAccessService.GrantDirAccess(targetDir, FileSystemRights.ReadAndExecute);
                // The program folder gets read and execute, while the folder holding the log file
                // gets full control.
                _directoryFileAccessService.GrantDirAccess(Path.GetDirectoryName(_log.LogFileName), FileSystemRights.FullControl);

                MovePrBar();

                // run user jas services
                var processUpdateFullName = _hostingSystem.PathCombine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "Fennotra Software Applications", "Common", "bin", "process_update.exe");

                // The shared helper runs only if present; /set runs before /set_schedule, both
                // with the install folder as working folder.
                if (_fileOperation.FileExists(processUpdateFullName))
                {
                    RunCmd(processUpdateFullName, "/set", targetDir, 
                        () =>
                        {
                            MovePrBar();
                        }
                    );
                    RunCmd(processUpdateFullName, "/set_schedule", targetDir, 
                        () =>
                        {
                            MovePrBar();
                        }
                    );
                }
                MovePrBar();

                var updateFullName = _hostingSystem.PathCombine(targetDir, "update.exe");

                // The list is moved out of the temp folder before the cleanup below deletes that
                // folder, into the application folder where update.exe, started next, runs.
                var repositoryListFullName = _hostingSystem.PathCombine(tmpDir, "_repository.list");
                if (_hostingSystem.FileExist(repositoryListFullName))
                {
                    _fileOperation.FileMove(repositoryListFullName,
                        _hostingSystem.PathCombine(_mw.AppDir, "_repository.list"));
                }

                RunCmd(updateFullName, "/init", targetDir, 
                    () =>
                    {
                        MovePrBar();
                    }
                );

                MovePrBar();

            }
            catch (Exception ex)
            {
                // Logs the message and one level of inner message; the steps after the failing one
                // are skipped, but the temp cleanup below still runs.
                if (ex.Message != null)
                {
                    _log.Write(ex.Message);
                }

                if (ex.InnerException != null && ex.InnerException.Message != null)
                {
                    _log.Write(ex.InnerException.Message);
                }

                isProcessInstallSuccessful = false;
            }

            // Runs on success and on failure; DeleteDirectory may block for about 33 seconds, and
            // any exception is ignored so the result stands.
            if (_hostingSystem.DirectoryExists(tmpDir))
            {
                try
                {
                    DeleteDirectory(tmpDir); 
                }
                catch (Exception) { }
            }

            MovePrBar();
            _log.Write($"Steps: {uc3PrBar.Value}");
            return isProcessInstallSuccessful;
        }

        /// <summary>
        /// Removes .tmp files from the cache folder; each failed delete is ignored so one locked
        /// file does not stop the rest, and a missing folder does nothing.
        /// </summary>
        private void DeleteTmpDLLs(string cacheFolder)
        {
            if (_hostingSystem.DirectoryExists(cacheFolder))
            {
                foreach (var fileDel in _hostingSystem.GetFiles(cacheFolder, "*.tmp"))
                {
                    try
                    {
                        _fileOperation.FileDelete(fileDel);
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Deletes the folder recursively, then polls until it is gone: at most 128 checks 256 ms
        /// apart, about 32.8 s, after which it returns without error either way. The sleeps block
        /// the calling thread, and even a folder that was never there costs one 256 ms sleep.
        /// </summary>
        private void DeleteDirectory(string dir)
        {
            if (_hostingSystem.DirectoryExists(dir))
            {
                _hostingSystem.DeleteDirectory(dir, true);
            }
            for (int i = 0; i < 128; ++i)
            {
                Thread.Sleep(256);
                if (!_hostingSystem.DirectoryExists(dir))
                    break;
            }
        }

        /// <summary>
        /// Advances the bar by one and pumps the dispatcher so the new value is painted before the
        /// next step; returns the new value.
        /// </summary>
        private double MovePrBar()
        {
            uc3PrBar.Value++;
            DoEvents();
            return uc3PrBar.Value;
        }

        /// <summary>
        /// Invoking an empty delegate at Background priority blocks until the dispatcher has
        /// handled its higher-priority work, such as layout, rendering and input, so the window
        /// stays drawn during the synchronous install. Errors are logged, not thrown.
        /// </summary>
        private void DoEvents()
        {
            try
            {
                if (Application.Current == null)
                    return;

                // otherwise, it works in the main thread it will failed to exit. 
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                }));
            }
            catch (Exception ex)
            {
                _log.Write("Do Event Error: " + ex.Message);
            }
        }

        private void RunCmd(string cmd, string args, string workingDir, Action progressCallback)
        {
            // The one callback fills both callback arguments of Execute, so either kind of
            // notification advances the bar.
            _hostCmdExecuter.Execute(cmd, args, workingDir, progressCallback, progressCallback, true);
        }

        /// <summary>
        /// Copies the wizard pages into SrvData, rebuilds the services with the entered database
        /// values, prepares the cache folder, tries to create the application SQL user and saves
        /// the table. The save comes before default credentials are put into the table.
        /// </summary>
        private void UpdateSrvData()
        {
            _mw.SrvData["DBServer"] = _mw.ct3Database.txtDbServer.Text;
            _mw.SrvData["DBName"] = _mw.ct3Database.txtDbName.Text;
            _mw.SrvData["DBUserName"] = _mw.ct3Database.txtUserName.Text;
            _mw.SrvData["DBPassword"] = _mw.ct3Database.txtPwd.Password;
            // The services were built at start-up with the stored database values, none on a fresh
            // install; they are built again with the values of the database page.
            Init(_mw);

            _mw.SrvData["DomainUserName"] = _mw.ct4Digio.txtDomainUserName.Text;
            _mw.SrvData["DomainUserPwd"] = _mw.ct4Digio.txtDomainUserPwd.Password;
            _mw.SrvData["DMSServer"] = _mw.ct4Digio.txtDMSServer.Text;
            _mw.SrvData["PVXDataRoot"] = _mw.ct8ProvidexDataFolder.txtPVXDataDir.Text;
            // With default DMS credentials the name and password entries are emptied here and
            // filled with the default account after the save below.
            if (_mw.ct4Digio.cbxDefaultDmsCredential.IsChecked.Value)
            {
                _mw.SrvData["DefaultDMSCredentials"] = "true";
                _mw.SrvData["DMSUserName"] = "";
                _mw.SrvData["DMSPwd"] = "";
            }
            else
            {
                _mw.SrvData["DefaultDMSCredentials"] = "false";
                _mw.SrvData["DMSUserName"] = _mw.ct4Digio.txtDMSUserName.Text;
                _mw.SrvData["DMSPwd"] = _mw.ct4Digio.txtDMSUserPwd.Password;
            }

            _mw.SrvData["AccountCode"] = _mw.ct5Http.txtAccountCode.Text;
            _mw.SrvData["Certificate"] = _mw.ct5Http.txtSSLCertificate.Text;
            _mw.SrvData["WebServerAdminEmail"] = _mw.ct5Http.txtAdminEmail.Text;
            _mw.SrvData["HttpPort"] = _mw.ct5Http.txtHttpPort.Text;
            _mw.SrvData["HTTPSPort"] = _mw.ct5Http.txtHttpsPort.Text;

            // An indeterminate check box, whose IsChecked is null, counts as false.
            string isLocalSystem = _mw.ct4Digio.cbxLocalSystem.IsChecked
            .HasValue && _mw.ct4Digio.cbxLocalSystem.IsChecked.Value ? "true" : "false";
            _mw.SrvData["LocalSystem"] = isLocalSystem;


            // -------------
            // UPLOAD FOLDER
            if (string.IsNullOrWhiteSpace(_mw.ct6Cache.txtCachePath.Text))
            {
                // An empty or blank path falls back to a Cache folder under the common application
                // data folder.
                string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                _mw.SrvData["CacheFolder"] = _hostingSystem.PathCombine(commonAppData, "Fennotra Software", "WebServer", "Cache");
            }
            else
            {
                _mw.SrvData["CacheFolder"] = _mw.ct6Cache.txtCachePath.Text;
            }

            // check if cache already exists - remove temp files after update
            try
            {
                // The folder is created if needed and old .tmp files are cleared; a bad path is
                // only logged, and then this step's bar tick is skipped.
                _hostingSystem.CreateDirectory((string)_mw.SrvData["CacheFolder"]);
                DeleteTmpDLLs((string)_mw.SrvData["CacheFolder"]);
                MovePrBar();
            }
            catch (Exception ex)
            {
                _log.Write("Wrong folder name: " + _mw.SrvData["CacheFolder"] + Environment.NewLine + ex.Message);
                if (ex.InnerException != null)
                {
                    _log.Write(ex.InnerException.Message);
                }
            }



            // -------------
            // UPLOAD FOLDER FOR CUSTOM INSTALLATION
            if (_mw.ct7Custom.cbxCustomInstallation.IsChecked.Value)
            {
                _mw.SrvData["isCustomInstallation"] = "true";
                _mw.SrvData["customInitialScriptFolder"] = _mw.ct7Custom.txtInitScriptDir.Text;
                _mw.SrvData["customUpdateScriptsFolder"] = _mw.ct7Custom.txtUpdateScriptDir.Text;
                _mw.SrvData["SMTPServer"] = _mw.ct8Smtp.txtSMTPServer.Text;
                _mw.SrvData["SMTPPort"] = _mw.ct8Smtp.txtSMTPPort.Text;
                _mw.SrvData["SMTPUser"] = _mw.ct8Smtp.txtSMTPUser.Text;
                _mw.SrvData["SMTPPwd"] = _mw.ct8Smtp.txtSMTPPwd.Password;
                // Stores the enum member name for the selected index; an index with no matching
                // member is stored as its number.
                _mw.SrvData["SMTPEncryption"] = ((EncryptionType)_mw.ct8Smtp.comboBoxEncryption.SelectedIndex).ToString();
            }
            else
            {
                // SMTPEncryption is not reset in this branch, so it keeps whatever value it held
                // before.
                _mw.SrvData["isCustomInstallation"] = "false";
                _mw.SrvData["customInitialScriptFolder"] = "";
                _mw.SrvData["customUpdateScriptsFolder"] = "";
                _mw.SrvData["SMTPServer"] = "";
                _mw.SrvData["SMTPPort"] = "";
                _mw.SrvData["SMTPUser"] = "";
                _mw.SrvData["SMTPPwd"] = "";
            }

            var executingAssembly = Assembly.GetExecutingAssembly().Location;
            // Both paths come from the running setup assembly's folder, e.g. a setup in C:\Setup
            // gives InstallerPath C:\Setup and SqlScripts C:\Setup\SqlScripts.
            _mw.SrvData["InstallerPath"] = _hostingSystem.GetDirectoryName(executingAssembly);
            _mw.SrvData["SqlScripts"] = _hostingSystem.PathCombine(_hostingSystem.GetDirectoryName(executingAssembly), "SqlScripts");
            _mw.SrvData["UserAccountLock"] = "false";

            //Create Fennotra Web App
            var userId = "jonasapp";
            // The password has length VariableName.SqlPasswordLength and goes to the repository
            // that Init has just rebuilt with the entered database values.
            var newPassword = _hostingSystem.GeneratePassword(VariableName.SqlPasswordLength);
            var res = _dataRepositoryService.CreateFennotraAppSqlUser(userId, newPassword, "db_FennotraAppExecutor", Convert.ToString(_mw.SrvData["DBName"]));
            // The entries are set only when the call returned a non-blank string and the user is
            // found with the role passed above; the stored password is that returned string, not
            // newPassword.
            if (!string.IsNullOrWhiteSpace(res)
                && _dataRepositoryService.SqlUserExist(userId, "db_FennotraAppExecutor"))
            {
                _mw.SrvData["FennotraAppSqlUserId"] = userId;
                _mw.SrvData["FennotraAppSqlPassword"] = res;
            }

            // save data to cfg file
            _configurationService.SaveServiceDataConfig(_mw.SrvData, _mw.DataCfgPath);

            // Runs after the save, so the file keeps the entered values while SrvData holds the
            // default account for the later steps; the rebuilt repository already has its own
            // copies of the entered values and is not affected.
            if ((string)_mw.SrvData["DBDefaultCredentials"] == "true")
            {
                _mw.SrvData["DBUserName"] = "datamart";
                _mw.SrvData["DBPassword"] = "DEFAULT_PASSWORD_PLACEHOLDER";
            }

            if ((string)_mw.SrvData["DefaultDMSCredentials"] == "true")
            {
                _mw.SrvData["DMSUserName"] = "datamart";
                _mw.SrvData["DMSPwd"] = "DEFAULT_PASSWORD_PLACEHOLDER";
            }
        }

        /// <summary>
        /// Starts from the profile stored for the account code; when none is found it starts empty,
        /// otherwise EBI, FT and JD are set to "0". It then adds values from SrvData, which
        /// UpdateSrvData must have filled, and the server address.
        /// </summary>
        public SortedDictionary<string, string> GetProfile()
        {
            IHostAccountInfoService hostAccountInfoService = new HostAccountInfoService("FennotraRepo", _mw.SrvData["AccountCode"].ToString(), _log);
            SortedDictionary<string, string> appProfile = hostAccountInfoService.GetProfileByAccountCode();

            if (appProfile == null)
            {
                appProfile = new SortedDictionary<string, string>();
            }
            else
            {
                appProfile["EBI"] = "0";
                appProfile["FT"] = "0";
                appProfile["JD"] = "0";
            }

            // Blank values become empty strings; the SrvData key HttpPort is stored under
            // HTTPPort, the key PerformInstall passes to UpdateZzProfile.
            appProfile["PVXDataRoot"] = string.IsNullOrWhiteSpace((string)_mw.SrvData["PVXDataRoot"]) ? "" : (string)_mw.SrvData["PVXDataRoot"];
            appProfile["SMTPServer"] = string.IsNullOrWhiteSpace((string)_mw.SrvData["SMTPServer"]) ? "" : (string)_mw.SrvData["SMTPServer"];
            appProfile["SMTPPort"] = string.IsNullOrWhiteSpace((string)_mw.SrvData["SMTPPort"]) ? "" : (string)_mw.SrvData["SMTPPort"];
            appProfile["SMTPUser"] = string.IsNullOrWhiteSpace((string)_mw.SrvData["SMTPUser"]) ? "" : (string)_mw.SrvData["SMTPUser"];
            appProfile["SMTPPwd"] = string.IsNullOrWhiteSpace((string)_mw.SrvData["SMTPPwd"]) ? "" : (string)_mw.SrvData["SMTPPwd"];
            appProfile["SMTPEncryption"] = string.IsNullOrWhiteSpace((string)_mw.SrvData["SMTPEncryption"]) ? "" : (string)_mw.SrvData["SMTPEncryption"];
            appProfile["HTTPPort"] = string.IsNullOrWhiteSpace((string)_mw.SrvData["HttpPort"]) ? "" : (string)_mw.SrvData["HttpPort"];

            appProfile["FennotraServer"] = System.Net.Dns.GetHostEntry("").HostName;
            appProfile["FennotraServerUrl"] = $"http://{appProfile["FennotraServer"]}:{appProfile["HTTPPort"]}";
            return appProfile;
        }

        /// <summary>
        /// Builds its own repository from the database entries as they are when called, so after
        /// UpdateSrvData it would see any default credentials put into SrvData, unlike
        /// _dataRepositoryService, which keeps the values Init gave it.
        /// </summary>
        private void UpdateZzProfile(SortedDictionary<string, string> appProfile)
        {
            //Database data
            string srv = (string)_mw.SrvData["DBServer"];
            string dbn = (string)_mw.SrvData["DBName"];
            string uid = (string)_mw.SrvData["DBUserName"];
            string pwd = (string)_mw.SrvData["DBPassword"];
            DBConnectionFactory dbConnectionFactory = new DBConnectionFactory(srv, dbn, uid, pwd);
            IWSDataReaderHandlerUtility utility = new WSDataReaderHandlerUtility();
            IDataRepositoryHandler dataRepositoryHandler = new DataRepositoryHandler(dbConnectionFactory, utility, _log);
            IDataRepositoryService dataRepo = new DataRepositoryService(dataRepositoryHandler, new HostingSystem(), _log);
            dataRepo.UpdateZzProfile(appProfile, appProfile["HTTPPort"]);
        }

        /// <summary>
        /// Matches on ProcessName, which has no .exe extension, and kills every match; Kill returns
        /// without waiting for the process to end, and a failing Kill throws to the caller.
        /// </summary>
        private void DeleteProcess(string exeName)
        {
            var processes = from pr in Process.GetProcesses()
                            where pr.ProcessName == exeName
                            select pr;

            foreach (Process process in processes)
            {
                _log.Write($"DeleteProcess: {exeName}");
                process.Kill();
                _log.Write($"DeleteProcess: {exeName} - Done.");
            }
        }

    }
}
