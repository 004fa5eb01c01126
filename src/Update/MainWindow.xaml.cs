/*
 * Runs an update wizard window. At startup it reads the command-line mode, finds the install
 * directory, and loads the service data and the account profile. It then compares the local
 * "*repository.list" files with the server's package lists to decide what to update. Pages advance
 * through _ucCounter, which StartUpdate, btnNext_Click, NextStep and btnPrev_Click all read and
 * change, so the same counter decides whether a click shows the account page or runs the update.
 * In the /auto, /init and /restart modes NextStep is queued on the dispatcher and the window
 * closes itself when done. Window_Closing does the follow-up work: database compatibility levels,
 * profile and SQL user setup, saving the service data, and launching the uninstaller to clear the
 * temp folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Update.Models;
using Fennotra.WebserverSetup.Shared;
using Fennotra.WebserverSetup.Shared.Helper;
using Fennotra.WebserverSetup.Shared.Services.Log;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using Microsoft.Win32;
using System.Data;
using Fennotra.WebserverSetup.Shared.Services;
using Fennotra.WebserverSetup.Shared.Enums;
using Fennotra.WebserverSetup.Shared.DBRepository;
using Fennotra.WebserverSetup.Shared.Models;
using Update.WinServiceHelper;

namespace Update
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Package names to install; it can be a deferred query over ServerRepoList and
        /// LocalRepoList, so it is evaluated again on each enumeration.
        /// </summary>
        private IEnumerable<string> _updateList;   // update list
        /// <summary>
        /// Set from the /restart argument; it makes StartUpdate force AutoUpdate and is passed on
        /// to the uninstaller when the window closes.
        /// </summary>
        private bool IsRestarted;                           // false                                                                        
        /// <summary>
        /// Application codes whose package lists are requested from the server; stays null when the
        /// account profile is empty.
        /// </summary>
        public List<string> AppRepo;
        /// <summary>
        /// Licensed hybrid applications plus entries built from AppRepo; it is built as deferred
        /// LINQ, so IsInitInstallation runs again each time it is enumerated.
        /// </summary>
        public IEnumerable<HybridApplication> HybridApps;
        public IDataRepositoryService _dataRepositoryService;
        /// <summary>
        /// Wizard step: 0 before StartUpdate, 1 on the first page, 2 on the account page;
        /// btnPrev_Click only acts at 2.
        /// </summary>
        private int _ucCounter = 0;
        /// <summary>
        /// Kept so the ButtonIsVisible handler added on one visit to the account page can be
        /// removed on the next.
        /// </summary>
        private EventHandler _accountButtonsHandler;
        private string programData;
        private IEmailSenderService _emailSenderService;
        /// <summary>
        /// Application codes mapped to their profile values for the account code in SrvData; loaded
        /// once in the startup tick.
        /// </summary>
        private SortedDictionary<string, string> _appProfile;
        internal IHostRepoService _repo;
        private readonly IHostingSystem _hostingSystem;
        private readonly IFileOperation _fileOperation;
        private IConfigurationService _configurationService;
        private IHostAccountInfoService _accountInfo;
        private IDataRepositoryHandler _dataRepositoryHandler;

        public string AppDir { get; set; }
        public bool AutoUpdate { get; set; }
        public bool IsInit { get; set; }
        public string TmpDir { get; set; }
        /// <summary>
        /// Package names on the server, filled only when GetAllAppRepoList returns a list.
        /// </summary>
        public string[] ServerRepoList { get; set; } = null;
        /// <summary>
        /// Trimmed lines of every local repository list, rebuilt on each StartUpdate call.
        /// </summary>
        public List<string> LocalRepoList { get; set; }
        /// <summary>
        /// Key/value service settings read from ServiceData.cfg; reads cast the values to string,
        /// and UpdateSrvData writes the table back on close.
        /// </summary>
        public Hashtable SrvData { get; set; } = null;
        /// <summary>
        /// SQL update names reported by updtControl1; null when the updater-first branch in
        /// StartUpdate is taken.
        /// </summary>
        public IEnumerable<string> SqlUpdates { get; set; } = null;
        public ILog Log { get; private set; }

        public MainWindow()
        {
            // Adds TLS 1.2 to the protocols already allowed, without removing any, before the
            // later downloads and server calls.
            System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            InitializeComponent();
            _hostingSystem = new HostingSystem();
            _fileOperation = new FileOperation();
            btnNext.IsEnabled = false;
            btnPrevious.Visibility = Visibility.Hidden;
            // A 1 ms dispatcher timer defers the startup work until the window's message loop is
            // running, so the window can appear before the slow file, network and database calls.
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1)
            };
            timer.Tick += (ob, ev) =>
              {
                  // Stopped at once so the startup body runs a single time.
                  timer.Stop();

                  var args = Environment.GetCommandLineArgs();
                  // Only the first argument after the executable is examined, and only an exact,
                  // case-sensitive match sets a mode; e.g. "/auto" sets AutoUpdate while "/AUTO"
                  // sets nothing.
                  AutoUpdate = (args != null && args.Length > 1 && args[1] == "/auto");
                  IsInit = (args != null && args.Length > 1 && args[1] == "/init");
                  IsRestarted = (args != null && args.Length > 1 && args[1] == "/restart");

                  programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                  // The log path depends on AppDir, so the installation directory is looked up
                  // before any logging is possible.
                  AppDir = GetInstallationDir(programData);

                  var logPath = $@"{_hostingSystem.PathCombine(AppDir, "Logs")}";
                  _hostingSystem.CreateDirectory(logPath);
                  var logFile = _hostingSystem.PathCombine(logPath, $"{_hostingSystem.GetDateTimeNow().Date.ToString("yyyyMMdd")}.update.log");
                  Log = LogFactory.Create(logFile);

                  _configurationService = new ConfigurationService(_hostingSystem, _fileOperation, new UserAccountService(Log));
                  _repo = new HostRepoService("FennotraRepo", Log, _hostingSystem);

                  // Lets pending rendering run before the blocking read of service data.
                  DoEvents();
                  SrvData = GetSvrData(programData);

                  // The update controls are given this window only after SrvData is loaded.
                  updtControl1.Init(this);
                  updtControl2.Init(this);

                  updateDomainUserControl.txtDomainUserName.Text = (string)SrvData["DomainUserName"];
                  updateDomainUserControl.txtDomainUserPwd.Password = (string)SrvData["DomainUserPwd"];
                  updateDomainUserControl.txtAdminEmail.Text = (string)SrvData["WebServerAdminEmail"];

                  var isLocalAccount = false;
                  // TryParse leaves false when the value is missing or not a boolean, so an
                  // unreadable setting is treated as a domain account.
                  bool.TryParse((string)SrvData["LocalSystem"], out isLocalAccount);

                  updateDomainUserControl.cbxLocalSystem.IsChecked = isLocalAccount;
                  updateDomainUserControl.txtDomainUserName.IsEnabled = !isLocalAccount;
                  updateDomainUserControl.txtDomainUserPwd.IsEnabled = !isLocalAccount;
                  updateDomainUserControl.Init(this);

                  DeleteOldLogFiles();
                  // _accountInfo must exist before GetProfile, which delegates to it.
                  _accountInfo = new HostAccountInfoService("FennotraRepo", SrvData["AccountCode"].ToString(), Log);
                  _appProfile = GetProfile();

                  var dbServerName = (string)SrvData["DBServer"];
                  var dbName = (string)SrvData["DBName"];
                  var dbUsername = (string)SrvData["DBUserName"];
                  var password = (string)SrvData["DBPassword"];
                  // The database connection uses the credentials stored in SrvData, and
                  // _dataRepositoryHandler and _dataRepositoryService share it.
                  IDBConnectionFactory connectionFactory = new DBConnectionFactory(dbServerName, dbName, dbUsername, password);
                  IWSDataReaderHandlerUtility dataReaderUtility = new WSDataReaderHandlerUtility();
                  _dataRepositoryHandler = new DataRepositoryHandler(connectionFactory, dataReaderUtility, Log);
                  _dataRepositoryService = new DataRepositoryService(_dataRepositoryHandler, new HostingSystem(), Log);

                  // First IPv4 address of this machine, used only in the notification text; null
                  // when there is none.
                  var localIP = Dns.GetHostEntry(Dns.GetHostName()).AddressList.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.ToString();

                  // In /auto mode, an unauthenticated domain account blocks the update: the
                  // administrator is notified and the window closes without calling StartUpdate.
                  // /init and /restart runs, and local-system accounts, go straight to
                  // StartUpdate.
                  if (AutoUpdate)
                  {
                      if (!isLocalAccount && !IsInit && !IsRestarted
                          && !updateDomainUserControl.IsAuthenticatedDomainUser)
                      {
                          // A failed notification is only logged, so the window still closes.
                          try
                          {
                              lblHeader.Content = "Fennotra WebServer Update User Account";
                              var message = $"ACTION REQUIRED – Avoid Fennotra Web Server Interruption on the server: {Environment.MachineName}; " +
                                  $"Account Code: {(string)SrvData["AccountCode"]}; IP address: {localIP}";
                              _accountInfo.NotifyAdmin(message, new[] { $"{SrvData["WebServerAdminEmail"]}" });
                          }
                          catch (Exception ex)
                          {
                              Log.Write("Send email error: " + ex.Message);
                          }
                          // Close is queued at background priority rather than called inside the
                          // timer tick, so it runs after the tick returns.
                          Dispatcher.BeginInvoke(DispatcherPriority.Background,
                          new Action(() =>
                          {
                              this.Close();
                              return;
                          }));
                      }
                      else
                      {
                          StartUpdate();
                      }
                  }
                  else
                  {
                      StartUpdate();
                  }
              };

            timer.Start();
        }

      
        /// <summary>
        /// Builds the update plan. It counts the step, snapshots and reads the local package lists,
        /// and derives AppRepo and HybridApps from the profile. It then compares the result with
        /// the server's lists. In automatic modes it queues NextStep or closes the window;
        /// otherwise the first page waits for Next.
        /// </summary>
        private void StartUpdate()
        {
            // Moves the counter from 0 to 1 on the first call; the NextStep queued below relies on
            // this to go straight to performing the update.
            _ucCounter++;
            btnNext.IsEnabled = true;
            updateDomainUserControl.Visibility = Visibility.Hidden;
            lblHeader.Content = "Fennotra WebServer Update";

            updtControl1.lblText2.Visibility = Visibility.Visible;
            updtControl1.lblText1.Visibility = Visibility.Visible;

            // Init and restart runs behave as automatic runs from here on, which also makes
            // NextStep close the window after a restart.
            if ((IsRestarted || IsInit))
                AutoUpdate = true;

            // Temp working folder, passed to the uninstaller with /clear_tmp when the window
            // closes.
            TmpDir = _hostingSystem.PathCombine(_hostingSystem.GetTempPath(), "~WS~Tmp");
            LocalRepoList = new List<string>();
            if (!string.IsNullOrEmpty(AppDir))
            {
                // Every matching file contributes, so LocalRepoList is the union of all lists, in
                // file order and with duplicates kept.
                foreach (var listFile in Directory.GetFiles(AppDir, "*repository.list"))
                {
                    // copy to tmp file for compare 
                    if (File.Exists(listFile))
                    {
                        var rootDir = _hostingSystem.GetDirectoryName(listFile);
                        // Each list is snapshotted next to the original under its own name with
                        // "_tmp" added, e.g. "_repository_tmp.list", to be compared with after the
                        // update.
                        File.Copy(listFile, _hostingSystem.PathCombine(rootDir, Path.GetFileNameWithoutExtension(listFile) + "_tmp.list"), true);
                        foreach (var itm in File.ReadAllLines(listFile))
                        {
                            LocalRepoList.Add(itm.Trim());
                        }
                    }
                }

                // On /init, names starting with "WS." are dropped from the local view, so they
                // count as missing against the server list and are installed again.
                if (IsInit && LocalRepoList != null && LocalRepoList.Any())
                {
                    LocalRepoList = LocalRepoList.Where(t => !t.StartsWith("WS.")).ToList();
                }

                // Any earlier SQL list is removed on each run, before the server lists are
                // fetched.
                if (File.Exists(_hostingSystem.PathCombine(AppDir, "_sql_repository.list")))
                {
                    File.Delete(_hostingSystem.PathCombine(AppDir, "_sql_repository.list"));
                }
            }

            // Without a profile AppRepo keeps its current value, which is null on the first run,
            // and the app filtering below is skipped.
            if (_appProfile != null && _appProfile.Any())
            {
                var dbName = (string)SrvData["DBName"];
                _dataRepositoryService.PreInstallSqlObjects(dbName);
                // Only EBI, FT and JD entries whose value HasLicense accepts become hybrid apps;
                // the query is deferred, so IsInitInstallation runs per entry on each enumeration.
                HybridApps = _appProfile.Where(x =>
                        (x.Key == AppCode.EBI.ToString() && HasLicense(x.Value))
                        || (x.Key == AppCode.FT.ToString() && HasLicense(x.Value))
                        || (x.Key== AppCode.JD.ToString() && HasLicense(x.Value))
                    )
                    .Select(t => new HybridApplication()
                    {
                        AppCode = t.Key,
                        IsInit = _dataRepositoryService.IsInitInstallation(t.Key),
                    });
                // When the server reports installed codes they replace the defaults; a custom
                // installation leaves out customer applications.
                var installedAppCodesInfo =_repo.GetApplicationCodes();
                if (installedAppCodesInfo != null && installedAppCodesInfo.Any())
                {
                    var isCustomInstallation = Converter.StringToBoolean((string)SrvData["isCustomInstallation"]);
                    AppRepo = isCustomInstallation
                   ? installedAppCodesInfo.Where(t => !t.IsCustomerApplication).Select(t => t.ApplicationCode).ToList()
                   : installedAppCodesInfo.Select(t => t.ApplicationCode).ToList();
                }
                else
                {
                    // With no installed codes, AppRepo starts from the defaults, gains a "JA_"
                    // code for each licensed hybrid app (a licensed EBI adds "JA_EBI"), and has
                    // duplicates removed.
                    AppRepo = _repo.GetDefaultApplicationCodes();
                    var hybridApps = HybridApps.Select(t => $"JA_{t.AppCode}").ToList();
                    if (hybridApps.Any())
                    {
                        AppRepo.AddRange(hybridApps);
                        AppRepo = AppRepo.Distinct().ToList();
                    }

                    // A WS entry carrying the current IsInit flag is put first in HybridApps
                    // unless an entry with that code is already present.
                    var wsApp = new HybridApplication[] { new HybridApplication { AppCode = AppCode.WS.ToString(), IsInit = IsInit } };

                    if (HybridApps != null)
                    {
                        if (!HybridApps.Any(t => t.AppCode == AppCode.WS.ToString()))
                        {
                            HybridApps = wsApp.Concat(HybridApps);
                        }
                    }
                    else
                    {
                        HybridApps = wsApp;
                    }
                }
                // Every AppRepo code also becomes a hybrid app entry with the current IsInit flag,
                // placed ahead of the existing entries.
                var apps = AppRepo.Select(t => new HybridApplication { AppCode = t, IsInit = IsInit });

                if (HybridApps != null)
                {
                    HybridApps = apps.Concat(HybridApps).Distinct();
                }
                else
                {
                    HybridApps = apps;
                }

                // Removes the "JA_" code of each unlicensed EBI, FT or JD entry from AppRepo; e.g.
                // FT without a licence removes "JA_FT" even when the server listed it as
                // installed.
                var filter = _appProfile.Where(x => (x.Key == AppCode.EBI.ToString() && !HasLicense(x.Value))
                             || (x.Key == AppCode.FT.ToString() && !HasLicense(x.Value))
                             || (x.Key == AppCode.JD.ToString() && !HasLicense(x.Value))
                         ).Select(t => $"JA_{t.Key}");

                AppRepo = AppRepo.Where(t => !filter.Contains(t)).ToList();
            }

            DoEvents();
            // compare server and local
            var serverRepoList = _repo.GetAllAppRepoList(AppRepo);
            List<string> sqlList = null;
            if (serverRepoList != null)
            {
                ServerRepoList = serverRepoList.ToArray();
                // Names on the server that appear in none of the local lists.
                var afterInstallUpdate = ServerRepoList.Except(LocalRepoList.ToArray());
                // If an updater package is new, only it and any SetupCore package go into this
                // run: e.g. server {Utils.jz.2, WS.a.5} and local {Utils.jz.1} give a difference
                // of both new names but an update list of only Utils.jz.2, and sqlList stays null.
                if (afterInstallUpdate.Any()
                    && afterInstallUpdate.Any(t => t.StartsWith("Utils.jz")))
                {
                    _updateList = afterInstallUpdate.Where(t => t.StartsWith("Utils.jz") || t.StartsWith("SetupCore.jz"));
                }
                else
                {
                    // Otherwise updtControl1 compares versions and also fills sqlList through the
                    // ref argument.
                    _updateList = updtControl1.GetServerVersionUpdates(ref sqlList);
                }

                SqlUpdates = sqlList;

                btnNext.IsEnabled = true;
                // With something to do, automatic runs queue NextStep so it runs after StartUpdate
                // returns; manual runs wait for Next.
                if ((_updateList != null && _updateList.Any()) || (SqlUpdates != null && SqlUpdates.Any()))
                {
                    if (IsInit || AutoUpdate || IsRestarted)
                    {
                        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { NextStep(); }));
                    }
                }
                else
                {
                    // Nothing to update: automatic runs close straight away, and manual runs keep
                    // Next visible.
                    btnNext.Visibility = Visibility.Visible;
                    if (IsInit || AutoUpdate || IsRestarted)
                    {
                        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { this.Close(); }));
                    }
                }
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        public void DoEvents()
        {
            // Invoke is synchronous, so queuing an empty delegate at Background priority returns
            // only after the dispatcher has handled higher-priority work such as layout and
            // rendering; UI changes made so far then appear before the next blocking call.
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate { }));
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            // At counter 0, StartUpdate raises the counter to 1, and the same click then continues
            // into the account-page branch below.
            if (_ucCounter == 0)
            {
                StartUpdate();
            }

            if (_ucCounter == 1)
            {
                _ucCounter++;
                btnPrevious.Visibility = Visibility.Visible;
                updtControl1.Visibility = Visibility.Hidden;
                updateDomainUserControl.Visibility = Visibility.Visible;
                // Next stays disabled on the account page until the account is authenticated or
                // local system is chosen; the handler below keeps it in sync.
                btnNext.IsEnabled = updateDomainUserControl.IsAuthenticatedDomainUser;
                updateDomainUserControl.btnTestDomainUser.IsEnabled = !updateDomainUserControl.IsAuthenticatedDomainUser;
                // The handler of an earlier visit is removed first, so Back and Next add none twice.
                updateDomainUserControl.ButtonIsVisible -= _accountButtonsHandler;
                _accountButtonsHandler = (ctAccount, args) =>
                {
                    var control = ctAccount as UpdateDomainUserControl;
                    if (control == null)
                    {
                        return;
                    }

                    // Enables Next for an authenticated domain user or a checked local-system box;
                    // a null checkbox state counts as unchecked.
                    if (control.IsAuthenticatedDomainUser
                        || (control.cbxLocalSystem.IsChecked.HasValue && control.cbxLocalSystem.IsChecked.Value))
                    {
                        btnNext.IsEnabled = true;
                        updateDomainUserControl.btnTestDomainUser.IsEnabled = false;
                    }
                    else
                    {
                        btnNext.IsEnabled = false;
                        updateDomainUserControl.btnTestDomainUser.IsEnabled = true;
                    }
                };
                updateDomainUserControl.ButtonIsVisible += _accountButtonsHandler;
            }
            else
            {
                // Any counter other than 0 or 1 runs the update. The update page is shown only if
                // _updateList or SqlUpdates has entries, and the result page follows either way.
                var isUpdateSuccessful = true;
                btnPrevious.Visibility = Visibility.Hidden;
                updtControl1.Visibility = Visibility.Hidden;
                updateDomainUserControl.Visibility = Visibility.Hidden;

                if ((_updateList != null && _updateList.Any()) || (SqlUpdates != null && SqlUpdates.Any()))
                {
                    updtControl2.Visibility = Visibility.Visible;
                    lblHeader.Content = "Updating Fennotra WebServer";
                    btnNext.IsEnabled = false;
                    isUpdateSuccessful = updtControl2.PerformUpdate(_updateList, IsInit);
                    updtControl2.Visibility = Visibility.Hidden;
                    lblHeader.Content = "Completing Updates";
                    updtControl1.lblText4.Content = "";
                }

                // isUpdateSuccessful starts true, so having nothing to update reports success.
                if (!isUpdateSuccessful) // error occured
                {
                    updtControl1.lblText1.Content = "Click Finish to exit the Fennotra WebServer Wizard.";
                    updtControl1.lblText2.Content = "Update was not successful.";
                    updtControl1.lblText3.Content = " Please see log in installation folder and/or try update again.";
                }
                else
                {
                    updtControl1.lblText1.Content = "Click Finish to exit the Fennotra WebServer Wizard.";
                    updtControl1.lblText2.Content = "";
                    updtControl1.lblText3.Content = "";
                }
                updtControl1.Visibility = Visibility.Visible;
                btnClose.Content = "Finish";
                btnNext.Visibility = Visibility.Hidden;
            }
        }
        /// <summary>
        /// Returns the value of the first "WebServer" key in Applications.cfg under the given
        /// folder, or null if the file or key is absent. Lines split at the first '=' only and both
        /// sides are trimmed, so "WebServer = D:\WS" gives "D:\WS"; lines without '=' are skipped.
        /// </summary>
        private string GetInstallationDir(string programData)
        {
            string installDir = null;
            var appProfileConfig = _hostingSystem.PathCombine(programData, @"Fennotra Software\Applications.cfg");
            if (File.Exists(appProfileConfig))
            {
                var profiles = File.ReadAllLines(appProfileConfig);
                foreach (var itm in profiles)
                {
                    var line = itm.Split(new[] { '=' }, 2);
                    if (line.Count() > 1 && line[0].Trim() == "WebServer")
                    {
                        installDir = line[1].Trim();
                        break;
                    }
                }
            }
            return installDir;
        }
        /// <summary>
        /// Deletes files in the Logs folder whose creation time or last write time is more than 30
        /// days before now; either date alone is enough. Failures are logged and not rethrown, so
        /// startup continues.
        /// </summary>
        private void DeleteOldLogFiles()
        {
            try
            {
                var logPath = _hostingSystem.PathCombine(AppDir, @"Logs");
                if (_hostingSystem.DirectoryExists(logPath))
                {
                    var di = _hostingSystem.GetDirectoryInformation(logPath);

                    var oldFiles = _hostingSystem.GetFiles(di).Where(p =>
                        p.CreationTime < _hostingSystem.GetDateTimeNow().AddDays(-30) ||
                        p.LastWriteTime < _hostingSystem.GetDateTimeNow().AddDays(-30)).ToList();

                    if (oldFiles.Any())
                    {
                        var fileOp = new FileOperation();
                        oldFiles.ForEach(f => fileOp.FileDelete(f.FullName));
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("Error to delete old log files : " + e.Message);
            }
        }
        /// <summary>
        /// Reads ServiceData.cfg from the common application data folder through the configuration
        /// service; the startup tick needs the result before any SrvData lookup.
        /// </summary>
        private Hashtable GetSvrData(string programData)
        {
            var serviceDataFile = _hostingSystem.PathCombine(programData, @"Fennotra Software\WebServer\ServiceData.cfg");
            return _configurationService.GetSvrData(serviceDataFile);
        }
        /// <summary>
        /// Runs when queued from StartUpdate in automatic modes. At counter 0 it builds the plan
        /// and leaves the counter at 2. Otherwise it performs the update and shows the result, then
        /// closes for AutoUpdate or IsInit runs, which includes restarts because StartUpdate forces
        /// AutoUpdate.
        /// </summary>
        private void NextStep()
        {
            if (_ucCounter == 0)
            {
                StartUpdate();
                _ucCounter++;
            }
            else
            {
                updtControl1.Visibility = Visibility.Hidden;
                updtControl2.Visibility = Visibility.Visible;
                lblHeader.Content = "Updating Fennotra WebServer";
                btnNext.IsEnabled = false;
                var res = updtControl2.PerformUpdate(_updateList, IsInit);
                updtControl1.Visibility = Visibility.Visible;
                updtControl2.Visibility = Visibility.Hidden;
                lblHeader.Content = "Completing Updates";
                updtControl1.lblText4.Content = "";
                if (res) // no error occured
                {
                    updtControl1.lblText1.Content = "Click Finish to exit the Fennotra WebServer Wizard.";
                    updtControl1.lblText2.Content = "";
                    updtControl1.lblText3.Content = "";
                }
                else
                {
                    updtControl1.lblText1.Content = "Click Finish to exit the Fennotra WebServer Wizard.";
                    updtControl1.lblText2.Content = "Update was not successful.";
                    updtControl1.lblText3.Content = " Please see log in installation folder and/or try update again.";
                }
                btnClose.Content = "Finish";
                btnNext.Visibility = Visibility.Hidden;
                if (AutoUpdate || IsInit)
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { this.Close(); }));
                }
            }
        }

        /// <summary>
        /// Back only acts on the account page: it returns to the first page and counter 1, and
        /// hides itself.
        /// </summary>
        private void btnPrev_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            if (_ucCounter == 2)
            {
                button.Visibility = Visibility.Hidden;
                updtControl1.Visibility = Visibility.Visible;
                updateDomainUserControl.Visibility = Visibility.Hidden;
                _ucCounter--;
            }
        }

        /// <summary>
        /// Writes the account page's choices into SrvData and saves it. For an authenticated domain
        /// account that is not local system, the credentials are first stored for the account and
        /// applied to the service. Blank inputs keep earlier values, so an empty password field
        /// leaves DomainUserPwd unchanged. Errors are only logged.
        /// </summary>
        private void UpdateSrvData()
        {
            try
            {
                var username = updateDomainUserControl.txtDomainUserName.Text;
                var password = updateDomainUserControl.txtDomainUserPwd.Password;
                var localSystem = (updateDomainUserControl.cbxLocalSystem.IsChecked.HasValue && updateDomainUserControl.cbxLocalSystem.IsChecked.Value);
                // Stored as booleans; UserAccountLock is true whenever the domain user is not
                // authenticated, even when local system is chosen.
                SrvData["LocalSystem"] = localSystem;
                SrvData["UserAccountLock"] = !updateDomainUserControl.IsAuthenticatedDomainUser;

                if (!localSystem && updateDomainUserControl.IsAuthenticatedDomainUser)
                {
                    Log.Write("Start to Update Windows account credentials in hosting");
                    _accountInfo.SaveWindowsCredentialAsync(username,password);
                    Log.Write("Updated Windows account credentials in hosting");
                    WSConfigurationService._Log = Log;
                    WSConfigurationService.ChangeServiceAccountInfo("FennotraWebServer", username, password);
                }

                SrvData["DomainUserName"] = !string.IsNullOrEmpty(username) ? username : SrvData["DomainUserName"];
                SrvData["DomainUserPwd"] = !string.IsNullOrEmpty(password) ? password : SrvData["DomainUserPwd"];
                SrvData["WebServerAdminEmail"] = !string.IsNullOrEmpty(updateDomainUserControl.txtAdminEmail.Text) ? updateDomainUserControl.txtAdminEmail.Text : SrvData["WebServerAdminEmail"];

                // When default DB or DMS credentials are flagged with the exact string "true", the
                // stored user name and password for them are blanked before saving.
                if ((string)SrvData["DBDefaultCredentials"] == "true")
                {
                    SrvData["DBUserName"] = "";
                    SrvData["DBPassword"] = "";
                }

                if ((string)SrvData["DefaultDMSCredentials"] == "true")
                {
                    SrvData["DMSUserName"] = "";
                    SrvData["DMSPwd"] = "";
                }

                var windowServerCfg = _hostingSystem.PathCombine(programData, @"Fennotra Software\WebServer\ServiceData.cfg");
                _configurationService.SaveServiceDataConfig(SrvData, windowServerCfg);
                Log.Write(@"Fennotra Software\WebServer\ServiceData.cfg file has been updated.");
            }
            catch (Exception ex)
            {
                Log.Write(@"Error to update Fennotra Software\WebServer\ServiceData.cfg: " + ex.Message);
            }
        }
       
        /// <summary>
        /// Does the closing work in order: compatibility levels for non-custom installs, then
        /// profile work unless the updater itself was just updated on /init, then SQL app user
        /// setup. Next it saves SrvData, which comes after the user step so new credentials are
        /// written. Last, it starts the uninstaller hidden to clear the temp folder.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var isCustomInstallation = Converter.StringToBoolean((string)SrvData["isCustomInstallation"]);
            if (!isCustomInstallation)
            {
                UpdateSQLCompatibilityLevel();
            }

            // -------------------------------------------------- server info update:
            if (_appProfile != null && _appProfile.Any())
            {
                // On /init, an update list that contained the updater package means the profile
                // steps are skipped this time.
                var isUtilsUpdated = false;
                if (IsInit)
                {
                    isUtilsUpdated = _updateList != null && _updateList.Any(t => t.StartsWith("Utils.jz"));
                    if (isUtilsUpdated)
                        Log.Write("Updater not same version in package of setup.exe file.");
                }

                if (!isUtilsUpdated)
                {
                    // An app counts as installed only when its profile value parses as the integer
                    // 1; e.g. "1" qualifies and "true" does not.
                    var isOrunInstalled = (_appProfile.ContainsKey("EBI") && int.TryParse(_appProfile["EBI"], out var ebi) && ebi == 1);
                    var isOrisInstalled = (_appProfile.ContainsKey("OR") && int.TryParse(_appProfile["OR"], out var or) && or == 1);
                    var isFmassInstalled = (_appProfile.ContainsKey("FM") && int.TryParse(_appProfile["FM"], out var fm) && fm == 1);
                    if (isOrunInstalled || isOrisInstalled || isFmassInstalled)
                    {
                        // Wait blocks the UI thread. InstallJcommAsync uses ConfigureAwait(false)
                        // on its awaits so its continuations do not need this thread.
                        InstallJcommAsync().Wait();
                    }
                    // Runs whether or not the install step above ran.
                    _dataRepositoryService.UpdateZzProfile(_appProfile, (string)SrvData["HttpPort"]);
                }
            }

            // FennotraAppSqlUserId and FennotraAppSqlPassword will be installed once only. After they will not be changed
            if (string.IsNullOrWhiteSpace((string)SrvData["FennotraAppSqlUserId"]) || string.IsNullOrWhiteSpace((string)SrvData["FennotraAppSqlPassword"]))
            {
                var newUserName = "jonasapp";
                // A fresh 14-character password is generated. CreateFennotraAppSqlUser returns the
                // password in effect, or blank on failure.
                var password = _dataRepositoryService.CreateFennotraAppSqlUser(newUserName, _hostingSystem.GeneratePassword(VariableName.SqlPasswordLength), "db_FennotraAppExecutor", Convert.ToString(SrvData["DBName"]));
                // The new pair is kept only when a password came back and the user is found with
                // the role; otherwise both fields stay blank and the next close tries again.
                if (!string.IsNullOrWhiteSpace(password) && _dataRepositoryService.SqlUserExist(newUserName, "db_FennotraAppExecutor"))
                {
                    SrvData["FennotraAppSqlUserId"] = newUserName;
                    SrvData["FennotraAppSqlPassword"] = password;
                }
            }
            else
            {
                // Existing credentials: only the executor role grant is renewed.
                _dataRepositoryService.GrantSqlRoleForExecutor("db_FennotraAppExecutor");
            }

            // Custom installations also get the app user created in every database GetDatabases
            // returns.
            if (isCustomInstallation)
            {
                var dbList = _dataRepositoryService.GetDatabases();
                foreach (var dbName in dbList)
                {
                    _dataRepositoryService.CreateFennotraAppSqlUserInDatabase(dbName, "jonasapp", "db_FennotraAppExecutor");
                }

            }

            UpdateSrvData();
            var unInstaller = _hostingSystem.PathCombine(AppDir, "Uninstall.exe");
            if (_fileOperation.FileExists(unInstaller))
            {
                // A restart run passes /restart on to the uninstaller; e.g. a TmpDir of
                // C:\Temp\~WS~Tmp gives the arguments /clear_tmp "C:\Temp\~WS~Tmp" /restart.
                var restartOption = IsRestarted ? "/restart" : "";
                var cmd = "/clear_tmp \"" + TmpDir + "\" " + restartOption;
                Log.Write($"starting Uninstall.exe {cmd}");
                _hostingSystem.StartProcessHidden(unInstaller, cmd, AppDir);
            }
        }

        /// <summary>
        /// Sets each database to the level matching the server's major version, altering only
        /// databases whose current level differs; an unknown version yields 0, and then nothing is
        /// changed.
        /// </summary>
        private void UpdateSQLCompatibilityLevel()
        {
            System.Version sqlVersion = _dataRepositoryService.GetSqlVersion();
            int compatibilityLevel = GetCompatibilityLevel(sqlVersion);
            Log.Write($"SQL Version: {sqlVersion} and Compatibility Level:{compatibilityLevel}");
            if (compatibilityLevel > 0)
            {
                var dbList = _dataRepositoryService.GetDatabases();
                foreach (var db in dbList)
                {
                    // The name is embedded here with single quotes doubled, and in ALTER DATABASE
                    // inside brackets with ']' doubled, following the T-SQL quoting rules for a
                    // string literal and for an identifier.
                    var currentCompatibilityLevel = _dataRepositoryHandler.GetItem<int>($"SELECT compatibility_level FROM sys.databases WHERE name = '{db.Replace("'", "''")}'");
                    Log.Write($"Current COMPATIBILITY_LEVEL {currentCompatibilityLevel}; database:{db}");
                    if (compatibilityLevel != currentCompatibilityLevel)
                    {
                        _dataRepositoryService.ExecuteNonSqlQuery($"ALTER DATABASE [{db.Replace("]", "]]")}] SET COMPATIBILITY_LEVEL = {compatibilityLevel}");
                    }
                }
            }
        }

        /// <summary>
        /// Maps the major version to ten times itself for 13 through 16, e.g. 15.0.2000 gives 150;
        /// null and any other major give 0.
        /// </summary>
        private int GetCompatibilityLevel(Version sqlVersion)
        {
            if (sqlVersion == null)
            {
                return 0;
            }

            switch (sqlVersion.Major)
            {
                case 16: return 160;
                case 15: return 150;
                case 14: return 140;
                case 13: return 130;
                default: return 0;
            }
        }

        /// <summary>
        /// Installs the communication service from a downloaded setup, unless the installation is
        /// custom, the service is already installed, or JcommEndPoint has a value in the profile.
        /// The steps after the custom check run inside try, so their failures are logged instead of
        /// surfacing through the Wait in Window_Closing.
        /// </summary>
        private async Task InstallJcommAsync()
        {
            var isCustomInstallation = Converter.StringToBoolean((string)SrvData["isCustomInstallation"]);
            if(isCustomInstallation)
            {
                return;
            }

            try
            {
                var winService = new WindowServiceHelper(Log);
                var isJcommInstalled = winService.IsServiceInstalled("Fennotra Communication Services");

                if (isJcommInstalled || !string.IsNullOrWhiteSpace(_dataRepositoryService.GetZzProfileValue("JcommEndPoint")))
                {
                    Log.Write("Fennotra Communication Services has been installed");
                    return;
                }

                var logDir = _hostingSystem.PathCombine(AppDir, "Logs");
                var setup = await _repo.DownloadJcommSetup(logDir).ConfigureAwait(false);
                await Task.Delay(2000).ConfigureAwait(false);

                // An empty result means no installer was obtained, and the install ends.
                if (string.IsNullOrEmpty(setup))
                {
                    Log.Write("Error to get Jcomm installer");
                    return;
                }

                var datapath = (string)SrvData["PVXDataRoot"];

                if (string.IsNullOrWhiteSpace(datapath))
                {
                    Log.Write("Warning: PVX data directory is not configured");
                    return;
                }

                // The setup gets the parent of the data root, e.g. D:\App\Data gives D:\App; a
                // root folder has no parent and gives null.
                var pvxHome = new DirectoryInfo(datapath).Parent?.FullName;

                var shell = new HostCmdExecuter(Log);
                shell.Execute(setup, $"--account:{SrvData["AccountCode"]} --dbserver:{SrvData["DBServer"]} --pvxpath:{pvxHome} --email:{SrvData["WebServerAdminEmail"]} " +
                    $" --sqluser:{SrvData["DBUserName"]} --sqlpwd:{SrvData["DBPassword"]}", logDir);
            }
            catch (Exception ex)
            {
                Log.Write($"Install Jcomm Service Error::::{ex}");
            }
        }

        public SortedDictionary<string, string> GetProfile()
        {
            // Delegates to _accountInfo, which was built with the account code from SrvData.
            return _accountInfo.GetProfileByAccountCode();
        }

        private bool HasLicense(string value)
        {
            // Licence flag of a profile value, as read by Converter.StringToBoolean.
            return Converter.StringToBoolean(value);
        }
    }
}
