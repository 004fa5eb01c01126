/*
 * Drives a page-by-page setup wizard for the web server in a WPF window. After the window is
 * built, a one-shot timer reads the previous install folder and the saved service settings, may
 * hand off to an existing updater, opens a dated install log and fills the page controls from the
 * settings table. Next and Previous share the page index _ucCounter: each click hides all pages,
 * shows the page for the new index, sets the header and decides whether Next may be pressed. Pages
 * that validate input raise ButtonIsVisible, and the window keeps one stored handler per page to
 * keep Next in step. The last step runs the install and turns the window into a completion page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Collections;
using System.IO;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using Fennotra.WebserverSetup.Shared.Services;
using System.Linq;
using System.Windows.Input;
using Fennotra.WebserverSetup.Shared.Services.Log;

namespace Setup
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Install folder. It is read from Applications.cfg at startup, then taken from the
        /// directory page whenever the user leaves that page in either direction, and passed to the
        /// account page as InstallPath.
        /// </summary>
        public string AppDir { get; set; }
        /// <summary>
        /// Path of ServiceData.cfg under the common application data folder, set in the startup
        /// tick.
        /// </summary>
        public string DataCfgPath { get; set; }
        /// <summary>
        /// Saved service settings keyed by names such as DBServer and HttpPort. When no
        /// ServiceData.cfg exists it stays empty, so every lookup returns null and the controls
        /// start blank.
        /// </summary>
        public Hashtable SrvData { get; set; }
        /// <summary>
        /// Null until the startup tick creates it; then handed to the account service and the SMTP
        /// page.
        /// </summary>
        public ILog Log { get; set; }
        /// <summary>
        /// Certificate name shown when an HTTPS port is saved but no certificate is.
        /// </summary>
        public string SSL_CERTIFICATE_DEFAULT_NAME = "*.jonasapp.example";
        /// <summary>
        /// Index of the page on screen: 0 welcome, 1 folder, 2 database, 3 account, 4 HTTP details,
        /// 5 cache, 6 custom, 7 Providex folder or SMTP. The install step leaves it at 9, where no
        /// branch of either button handler matches.
        /// </summary>
        private int _ucCounter;
        // The page handlers, kept so that a page shown again replaces its handler instead of adding
        // another.
        private EventHandler _databaseButtonsHandler;
        private EventHandler _accountButtonsHandler;
        private EventHandler _customButtonsHandler;
        private EventHandler _providexButtonsHandler;
        /// <summary>
        /// Path, directory, process and clock calls, and (below) file checks and reads, go through
        /// these two wrappers.
        /// </summary>
        private readonly IHostingSystem _hostingSystem;
        private readonly IFileOperation _fileOperation;
        /// <summary>
        /// Built in the startup tick only after Log exists, because its account service takes the
        /// log.
        /// </summary>
        internal IConfigurationService ConfigurationService;
        public MainWindow()
        {
            InitializeComponent();
            _hostingSystem = new HostingSystem();
            _fileOperation = new FileOperation();
            // Startup work is deferred to a timer tick, so it runs on the dispatcher after the
            // constructor returns and the page controls from InitializeComponent exist.
            DispatcherTimer dt = new DispatcherTimer();
            dt.Interval = TimeSpan.FromMilliseconds(1);
            dt.Tick += (ob, ev) =>
            {
                // Stopped first so the tick body runs once.
                dt.Stop();
                // Invoking an empty action at Background priority blocks until queued dispatcher
                // work of higher priority has run, letting pending layout and rendering finish
                // before the slower startup work.
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { return; }));
                // Start from an empty table so the lookups below return null instead of failing
                // when no saved settings exist.
                SrvData = new Hashtable();
                this.btnPrevious.Visibility = System.Windows.Visibility.Hidden;
                this.ct3Database.lblDBError.Visibility = System.Windows.Visibility.Hidden;
                this._ucCounter = 0;
                var programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string appDataPath = _hostingSystem.PathCombine(programDataPath, "Fennotra Software\\Applications.cfg");
                if (_fileOperation.FileExists(appDataPath))
                {
                    string[] appData = _fileOperation.ReadAllLines(appDataPath);
                    foreach (string item in appData)
                    {
                        // Split on the first '=' only, so a value containing '=' stays whole.
                        // Example: "WebServer = C:\Apps\Web" gives key "WebServer" and AppDir
                        // "C:\Apps\Web"; lines without '=' are skipped and the first matching line
                        // wins.
                        var line = item.Split(new char[] { '=' }, 2);
                        if (line.Count() > 1 && line[0].Trim() == "WebServer")
                        {
                            AppDir = line[1].Trim();
                            break;
                        }
                    }
                }
                // An existing install whose folder holds Update.exe is handed to that updater,
                // started hidden with the install folder as its working folder.
                if (!string.IsNullOrEmpty(AppDir))
                {
                    string updater = _hostingSystem.PathCombine(AppDir, "Update.exe");
                    if (_fileOperation.FileExists(updater))
                    {
                        _hostingSystem.StartProcessHidden(updater, "", AppDir);
                        // The close is queued at Background priority rather than done at once, so
                        // the rest of this tick still runs before the window closes.
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                            new Action(() =>
                            {
                                this.Close();
                                return;
                            }));
                    }
                }

                // Logs sit beside the running executable. The file is named by the current date in
                // yyyyMMdd form, so every run on the same day uses the same file name.
                var logDir = _hostingSystem.PathCombine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                if (!_hostingSystem.DirectoryExists(logDir))
                {
                    _hostingSystem.CreateDirectory(logDir);
                }
                Log = LogFactory.Create(_hostingSystem.PathCombine(logDir, $"{_hostingSystem.GetDateTimeNow():yyyyMMdd}.install.log"));
                Log.Write("***************");
                Log.Write("Installation started");
                DataCfgPath = _hostingSystem.PathCombine(programDataPath, "Fennotra Software\\WebServer\\ServiceData.cfg");
                ConfigurationService = new ConfigurationService(_hostingSystem, _fileOperation, new UserAccountService(Log));
                // With saved settings the table is replaced by the parsed file; without them only
                // the WebServer data folder is created and SrvData stays empty.
                if (_fileOperation.FileExists(DataCfgPath))
                {
                    SrvData = ConfigurationService.GetSvrData(DataCfgPath);
                }
                else
                {
                    var webServerDataPath = _hostingSystem.PathCombine(programDataPath, "Fennotra Software", "WebServer");
                    _hostingSystem.CreateDirectory(webServerDataPath);
                }
                ct2Directory.Init(this);
                // Each value is cast from the table, so a missing key gives a null string rather
                // than an exception.
                ct3Database.txtDbServer.Text = (string)SrvData["DBServer"];
                ct3Database.txtDbName.Text = (string)SrvData["DBName"];
                ct3Database.txtUserName.Text = (string)SrvData["DBUserName"];
                ct3Database.txtPwd.Password = (string)SrvData["DBPassword"];
                bool isLocalSystem;
                // TryParse ignores case and yields false on failure, so "True" checks Local System
                // while a missing or malformed value leaves it unchecked. The domain user fields
                // and test button are enabled only when Local System is off.
                bool.TryParse((string)SrvData["LocalSystem"], out isLocalSystem);
                ct4Digio.cbxLocalSystem.IsChecked = isLocalSystem;
                ct4Digio.txtDomainUserName.IsEnabled = !isLocalSystem;
                ct4Digio.txtDomainUserPwd.IsEnabled = !isLocalSystem;
                ct4Digio.btnTestDomainUser.IsEnabled = !isLocalSystem;
                ct4Digio.txtDomainUserName.Text = (string)SrvData["DomainUserName"];
                ct4Digio.txtDomainUserPwd.Password = (string)SrvData["DomainUserPwd"];
                ct4Digio.txtDMSServer.Text = (string)SrvData["DMSServer"];
                string value = (string)SrvData["DefaultDMSCredentials"];
                // Unlike LocalSystem, this flag defaults to true: a missing or empty value counts
                // as true, "true" counts as true, and anything else, even "True", counts as false.
                // When true, the DMS user name and password boxes are disabled.
                var isDefaultDMSCredential = string.IsNullOrEmpty(value) || value == "true";
                ct4Digio.cbxDefaultDmsCredential.IsChecked = isDefaultDMSCredential;
                ct4Digio.txtDMSUserName.Text = (string)SrvData["DMSUserName"];
                ct4Digio.txtDMSUserName.IsEnabled = !isDefaultDMSCredential;
                ct4Digio.txtDMSUserPwd.Password = (string)SrvData["DMSPwd"];
                ct4Digio.txtDMSUserPwd.IsEnabled = !isDefaultDMSCredential;
                ct4Digio.Init(this);
                ct5Http.txtAccountCode.Text = (string)SrvData["AccountCode"];
                ct5Http.txtAdminEmail.Text = (string)SrvData["WebServerAdminEmail"];
                ct5Http.txtHttpPort.Text = (string)SrvData["HttpPort"];
                ct5Http.Init(this);
                // A blank HTTPS port leaves the port box untouched and disables the certificate
                // box. Otherwise the port is shown and the certificate falls back to
                // SSL_CERTIFICATE_DEFAULT_NAME when none was saved.
                if (string.IsNullOrWhiteSpace((string)SrvData["HTTPSPort"]))
                {
                    ct5Http.txtSSLCertificate.IsEnabled = false;
                }
                else
                {
                    ct5Http.txtHttpsPort.Text = (string)SrvData["HTTPSPort"];
                    if (string.IsNullOrWhiteSpace((string)SrvData["Certificate"]))
                    {
                        ct5Http.txtSSLCertificate.Text = SSL_CERTIFICATE_DEFAULT_NAME;
                    }
                    else
                    {
                        ct5Http.txtSSLCertificate.Text = (string)SrvData["Certificate"];
                    }
                }
                // Default cache folder is Fennotra Software\WebServer\Cache under the common
                // application data folder.
                if (string.IsNullOrWhiteSpace((string)SrvData["CacheFolder"]))
                {
                    ct6Cache.txtCachePath.Text = Path.Combine(programDataPath, "Fennotra Software\\WebServer\\Cache");
                }
                else
                {
                    ct6Cache.txtCachePath.Text = (string)SrvData["CacheFolder"];
                }
                // Exact, case-sensitive match: only "true" marks a custom installation, which is
                // what enables the two script folder boxes.
                bool isCustom = (string)SrvData["isCustomInstallation"] == "true";
                ct7Custom.cbxCustomInstallation.IsChecked = isCustom;
                ct7Custom.txtInitScriptDir.Text = (string)SrvData["customInitialScriptFolder"];
                ct7Custom.txtInitScriptDir.IsEnabled = isCustom;
                ct7Custom.txtUpdateScriptDir.Text = (string)SrvData["customUpdateScriptsFolder"];
                ct7Custom.txtUpdateScriptDir.IsEnabled = isCustom;
                // These text controls are null-checked before use; Encryption, Log and Init on the
                // SMTP page below are set unconditionally.
                if (ct8ProvidexDataFolder.txtPVXDataDir != null)
                {
                    ct8ProvidexDataFolder.txtPVXDataDir.Text = (string)SrvData["PVXDataRoot"];
                }
                if (ct8Smtp.txtSMTPServer != null)
                {
                    ct8Smtp.txtSMTPServer.Text = (string)SrvData["SMTPServer"];
                }
                if (ct8Smtp.txtSMTPPort != null)
                {
                    ct8Smtp.txtSMTPPort.Text = (string)SrvData["SMTPPort"];
                }
                if (ct8Smtp.txtSMTPUser != null)
                {
                    ct8Smtp.txtSMTPUser.Text = (string)SrvData["SMTPUser"];
                }
                if (ct8Smtp.txtSMTPPwd != null)
                {
                    ct8Smtp.txtSMTPPwd.Password = (string)SrvData["SMTPPwd"];
                }
                // The SMTP page receives its encryption setting and log before its Init is called.
                ct8Smtp.Encryption = (string)SrvData["SMTPEncryption"];
                ct8Smtp.Log = Log;
                ct8Smtp.Init();
                ct9Progress.Init(this);
            };
            dt.Start();
        }
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        /// <summary>
        /// Hides every page, including both step-7 alternatives; each navigation branch calls it
        /// and then shows one page.
        /// </summary>
        private void HideAllControls()
        {
            ct1Welcome.Visibility = Visibility.Hidden;
            ct2Directory.Visibility = Visibility.Hidden;
            ct3Database.Visibility = Visibility.Hidden;
            ct4Digio.Visibility = Visibility.Hidden;
            ct5Http.Visibility = Visibility.Hidden;
            ct6Cache.Visibility = Visibility.Hidden;
            this.ct7Custom.Visibility = Visibility.Hidden;
            ct8ProvidexDataFolder.Visibility = Visibility.Hidden;
            ct8Smtp.Visibility = Visibility.Hidden;
            ct9Progress.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// Advances the wizard by the branch for the current _ucCounter, then increments it. The
        /// sender is the Next button, and the ButtonIsVisible handlers built here capture it, so
        /// they later enable or disable that same button. Window_KeyDown also calls this with null
        /// event args, which are never read.
        /// </summary>
        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            var label = (Label)this.MainGrid.FindName("lblHeader");
            var btnNext = (Button)sender;
            if (this._ucCounter == 0)
            {
                this.btnPrevious.Visibility = Visibility.Hidden;
                this.imgBackground.Visibility = Visibility.Hidden;
                HideAllControls();
                ct2Directory.Visibility = Visibility.Visible;
                label.Content = "Installation Folder";
                this._ucCounter++;
            }
            else if (this._ucCounter == 1)
            {
                // Leaving the folder page: Next starts disabled and the chosen folder is stored in
                // AppDir before the database page is shown.
                btnNext.IsEnabled = false;
                AppDir = ct2Directory.GetInstallationFolder();

                this.btnPrevious.Visibility = Visibility.Visible;
                HideAllControls();
                ct3Database.Visibility = Visibility.Visible;
                label.Content = "Database Info";
                // Next is usable at once only if the database page already reports a connection,
                // in which case its test button is turned off.
                if (ct3Database.IsConnected)
                {
                    btnNext.IsEnabled = true;
                    ct3Database.btnTestDbCon.IsEnabled = false;
                }
                else
                    btnNext.IsEnabled = false;
                // The previous handler is removed before being replaced, so returning to this step
                // leaves one subscription, not one per visit. Removing a null handler on the first
                // visit does nothing.
                ct3Database.ButtonIsVisible -= _databaseButtonsHandler;
                // Mirrors IsConnected each time the database page raises the event: connected
                // enables Next and disables the test button; not connected does the reverse.
                _databaseButtonsHandler = (ctDb, args) =>
                {
                    if ((ctDb as Ct3Database).IsConnected)
                    {
                        btnNext.IsEnabled = true;
                        ct3Database.btnTestDbCon.IsEnabled = false;
                    }
                    else
                    {
                        btnNext.IsEnabled = false;
                        ct3Database.btnTestDbCon.IsEnabled = true;
                    }
                };
                ct3Database.ButtonIsVisible += _databaseButtonsHandler;
                this._ucCounter++;
            }
            else if (this._ucCounter == 2)
            {
                btnNext.IsEnabled = false;
                this.ct4Digio.btnTestDomainUser.IsEnabled = true;
                this.btnPrevious.Visibility = Visibility.Visible;
                HideAllControls();
                ct4Digio.Visibility = Visibility.Visible;
                ct4Digio.InstallPath = AppDir;
                label.Content = "Windows Account Credentials";
                // && binds tighter than ||, so Next is enabled when the domain user was
                // authenticated, or when Local System is checked; a null IsChecked counts as
                // unchecked.
                if (ct4Digio.IsAuthenticatedDomainUser || ct4Digio.cbxLocalSystem.IsChecked.HasValue && ct4Digio.cbxLocalSystem.IsChecked.Value)
                {
                    btnNext.IsEnabled = true;
                    ct4Digio.btnTestDomainUser.IsEnabled = false;
                }
                else
                {
                    btnNext.IsEnabled = false;
                }
                ct4Digio.ButtonIsVisible -= _accountButtonsHandler;
                // A checked Local System box wins and returns early; otherwise the authenticated
                // flag decides, enabling either Next or the test button but not both.
                _accountButtonsHandler = (ctDigio, args) =>
                {
                    var ctDig = ctDigio as Ct4Digio;
                    if (ctDig.cbxLocalSystem.IsChecked.HasValue)
                    {
                        if (ctDig.cbxLocalSystem.IsChecked.Value)
                        {
                            btnNext.IsEnabled = true;
                            ct4Digio.btnTestDomainUser.IsEnabled = false;
                            return;
                        }
                    }
                    if (ctDig.IsAuthenticatedDomainUser)
                    {
                        btnNext.IsEnabled = true;
                        ct4Digio.btnTestDomainUser.IsEnabled = false;
                    }
                    else
                    {
                        btnNext.IsEnabled = false;
                        ct4Digio.btnTestDomainUser.IsEnabled = true;
                    }
                };
                ct4Digio.ButtonIsVisible += _accountButtonsHandler;
                this._ucCounter++;
            }
            else if (this._ucCounter == 3)
            {
                this.btnPrevious.Visibility = Visibility.Visible;
                HideAllControls();
                ct5Http.Visibility = Visibility.Visible;
                label.Content = "Setup Details";
                this._ucCounter++;
            }
            else if (this._ucCounter == 4)
            {
                this.btnPrevious.Visibility = Visibility.Visible;
                HideAllControls();
                ct6Cache.Visibility = Visibility.Visible;
                label.Content = "Cached Data Folder";
                this._ucCounter++;
            }
            else if (this._ucCounter == 5)
            {
                this.btnPrevious.Visibility = Visibility.Visible;
                HideAllControls();
                this.ct7Custom.Visibility = Visibility.Visible;
                label.Content = "Custom Installation Info";
                // IsChecked.Value throws InvalidOperationException when the checkbox is in its
                // null state, so this relies on a two-state checkbox. The browse buttons follow
                // the checkbox.
                this.ct7Custom.btnBrowseInitial.IsEnabled = this.ct7Custom.cbxCustomInstallation.IsChecked.Value;
                this.ct7Custom.btnBrowseUpdate.IsEnabled = this.ct7Custom.cbxCustomInstallation.IsChecked.Value;
                // Next is allowed when both script folder boxes are enabled and filled, or both
                // are disabled. Example: custom on with only the initial folder filled leaves Next
                // disabled; custom off disables both boxes and enables Next.
                if (this.ct7Custom.txtInitScriptDir.IsEnabled && !string.IsNullOrEmpty(this.ct7Custom.txtInitScriptDir.Text) && this.ct7Custom.txtUpdateScriptDir.IsEnabled && !string.IsNullOrEmpty(this.ct7Custom.txtUpdateScriptDir.Text))
                {
                    btnNext.IsEnabled = true;
                }
                else if (!this.ct7Custom.txtInitScriptDir.IsEnabled && !this.ct7Custom.txtUpdateScriptDir.IsEnabled)
                {
                    btnNext.IsEnabled = true;
                }
                else
                {
                    btnNext.IsEnabled = false;
                }
                this.ct7Custom.ButtonIsVisible -= _customButtonsHandler;
                // Same rule as above, rerun whenever the custom page raises ButtonIsVisible.
                _customButtonsHandler = (ct7, args) =>
                {
                    var ctCustom = ct7 as Ct7Custom;
                    if (ctCustom.txtInitScriptDir.IsEnabled && !string.IsNullOrEmpty(ctCustom.txtInitScriptDir.Text) && ctCustom.txtUpdateScriptDir.IsEnabled && !string.IsNullOrEmpty(ctCustom.txtUpdateScriptDir.Text))
                    {
                        btnNext.IsEnabled = true;
                    }
                    else if (!ctCustom.txtInitScriptDir.IsEnabled && !ctCustom.txtUpdateScriptDir.IsEnabled)
                    {
                        btnNext.IsEnabled = true;
                    }
                    else
                    {
                        btnNext.IsEnabled = false;
                    }
                };
                this.ct7Custom.ButtonIsVisible += _customButtonsHandler;
                this._ucCounter++;
            }
            else if (this._ucCounter == 6)
            {
                this.btnPrevious.Visibility = Visibility.Visible;
                // A non-custom install goes to the Providex data folder page; a custom one goes
                // straight to the SMTP page. Either way the counter becomes 7.
                if (!this.ct7Custom.cbxCustomInstallation.IsChecked.Value)
                {
                    this.btnPrevious.Visibility = Visibility.Visible;
                    ct8ProvidexDataFolder.lblUserValid.Text = string.Empty;
                    HideAllControls();
                    ct8ProvidexDataFolder.Visibility = Visibility.Visible;
                    label.Content = "Providex Data Folder SetUp";
                    ct8ProvidexDataFolder.Init(this);
                    // The access check reuses the domain credentials typed on the account page.
                    ct8ProvidexDataFolder.UserId = ct4Digio.txtDomainUserName.Text;
                    ct8ProvidexDataFolder.Password = ct4Digio.txtDomainUserPwd.Password;
                    // Only the Local System choice marks this page authenticated up front; a
                    // domain account starts unauthenticated until the page reports otherwise.
                    ct8ProvidexDataFolder.IsAuthenticatedDomainUser = ct4Digio.cbxLocalSystem.IsChecked.HasValue && ct4Digio.cbxLocalSystem.IsChecked.Value;
                    // Next starts enabled only when the page is authenticated and a data folder is
                    // already filled, for example Local System with a saved PVXDataRoot.
                    if (ct8ProvidexDataFolder.IsAuthenticatedDomainUser && !string.IsNullOrEmpty(ct8ProvidexDataFolder.txtPVXDataDir.Text))
                    {
                        btnNext.IsEnabled = true;
                        ct8ProvidexDataFolder.btnAccessTest.IsEnabled = false;
                    }
                    else
                    {
                        btnNext.IsEnabled = false;
                    }
                    ct8ProvidexDataFolder.ButtonIsVisible -= _providexButtonsHandler;
                    // When the page reports authentication, Next opens. Otherwise Next stays
                    // closed and the access test is offered only when the Local System box holds
                    // an explicit false.
                    _providexButtonsHandler = (ctAppDataFolder, args) =>
                    {
                        ct8ProvidexDataFolder.btnAccessTest.IsEnabled = false;
                        var ctPVXData = ctAppDataFolder as Ct8ProvidexDataFolder;
                        if (ctPVXData.IsAuthenticatedDomainUser)
                        {
                            btnNext.IsEnabled = true;
                            ct8ProvidexDataFolder.btnAccessTest.IsEnabled = false;
                        }
                        else
                        {
                            btnNext.IsEnabled = false;
                            ct8ProvidexDataFolder.btnAccessTest.IsEnabled = ct4Digio.cbxLocalSystem.IsChecked.HasValue && !ct4Digio.cbxLocalSystem.IsChecked.Value;
                        }
                    };
                    ct8ProvidexDataFolder.ButtonIsVisible += _providexButtonsHandler;
                }
                else
                {
                    HideAllControls();
                    ct8Smtp.Visibility = Visibility.Visible;
                    label.Content = "SMTP Server Info";
                }
                this._ucCounter++;
            }
            else if (this._ucCounter == 7)
            {
                this.btnPrevious.Visibility = Visibility.Hidden;
                HideAllControls();
                ct9Progress.Visibility = Visibility.Visible;
                this.imgBackground.Visibility = Visibility.Visible;
                label.Content = "Installing Fennotra WebServer";
                btnNext.IsEnabled = false;
                // The success flag returned by the install decides which completion message is
                // shown; the page switches to completion either way.
                var result = ct9Progress.PerformInstall();
                // The counter is incremented here and again below, ending at 9, which no branch of
                // either button handler handles.
                this._ucCounter++;
                //---- go to completion
                ct9Progress.Visibility = Visibility.Hidden;
                ct1Welcome.Visibility = Visibility.Visible;
                label.Content = "Completing the Fennotra WebServer Wizard";
                if (result)
                {
                    ct1Welcome.lblText.Content = "Click Finish to exit the Fennotra WebServer Wizard.";
                }
                else
                {
                    // A wrapping TextBlock is used as the label content so the two-line failure
                    // message wraps inside the page.
                    var tb = new TextBlock
                    {
                        Text = "Installation was completed with errors.\n" +
                        "Please see log and/or reinstall Fennotra WebServer.",
                        TextWrapping = TextWrapping.Wrap
                    };
                    ct1Welcome.lblText.Content = tb;

                }
                // The close button becomes Finish and Next is hidden, so closing the window is the
                // only way on.
                var close = (Button)this.MainGrid.FindName("btnClose");
                close.Content = "Finish";
                btnNext.Visibility = Visibility.Hidden;
                this._ucCounter++;
            }
        }

        /// <summary>
        /// Only ever makes Next visible; passing false leaves it as it is.
        /// </summary>
        public void ShowNextBtn(bool isVisible)
        {
            if (isVisible)
            {
                btnNext.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Steps back one page by the branch for the current _ucCounter and decrements it, redoing
        /// the button-state checks for the page it returns to. Handlers subscribed on the forward
        /// pass stay attached; only the custom page's handler is rebuilt here.
        /// </summary>
        private void btnPrev_Click(object sender, RoutedEventArgs e)
        {
            var label = (Label)this.MainGrid.FindName("lblHeader");
            var btnPrev = (Button)sender;
            if (this._ucCounter == 0)
            {
                btnPrev.Visibility = Visibility.Hidden;
            }
            else if (this._ucCounter == 1)
            {
                btnPrev.Visibility = Visibility.Hidden;
                this.imgBackground.Visibility = Visibility.Hidden;
                HideAllControls();
                ct1Welcome.Visibility = Visibility.Visible;
                this._ucCounter--;
            }
            else if (this._ucCounter == 2)
            {
                this.btnNext.IsEnabled = true;
                this.btnPrevious.Visibility = Visibility.Hidden;
                this.imgBackground.Visibility = Visibility.Hidden;
                HideAllControls();
                ct2Directory.Visibility = Visibility.Visible;
                label.Content = "Installation Folder";
                // Re-reading the folder keeps AppDir in step with the directory page when the user
                // goes back to it.
                AppDir = ct2Directory.GetInstallationFolder();

                this._ucCounter--;
            }
            else if (this._ucCounter == 3)
            {
                // Same IsConnected rule as the forward step decides Next and the test button on
                // return to the database page.
                if (ct3Database.IsConnected)
                {
                    btnNext.IsEnabled = true;
                    ct3Database.btnTestDbCon.IsEnabled = false;
                }
                else
                {
                    btnNext.IsEnabled = false;
                    ct3Database.btnTestDbCon.IsEnabled = true;
                }

                HideAllControls();
                ct3Database.Visibility = Visibility.Visible;
                label.Content = "Database Info";

                this._ucCounter--;
            }
            else if (this._ucCounter == 4)
            {
                if (ct4Digio.IsAuthenticatedDomainUser || ct4Digio.cbxLocalSystem.IsChecked.HasValue && ct4Digio.cbxLocalSystem.IsChecked.Value)
                {
                    btnNext.IsEnabled = true;
                    ct4Digio.btnTestDomainUser.IsEnabled = false;
                }
                else
                {
                    btnNext.IsEnabled = false;
                    ct4Digio.btnTestDomainUser.IsEnabled = true;
                }
                // The account page gets AppDir again, as on the forward pass.
                ct4Digio.InstallPath = AppDir;
                this.btnPrevious.Visibility = Visibility.Visible;
                HideAllControls();
                ct4Digio.Visibility = Visibility.Visible;
                label.Content = "Windows Account Credentials";
                this._ucCounter--;
            }
            else if (this._ucCounter == 5)
            {
                this.btnPrevious.Visibility = Visibility.Visible;
                HideAllControls();
                ct5Http.Visibility = Visibility.Visible;
                label.Content = "Setup Details";
                this._ucCounter--;
            }
            else if (this._ucCounter == 6)
            {
                // Returning to the cache page re-enables Next, which the custom page's rule may
                // have disabled.
                this.btnNext.IsEnabled = true;
                this.btnPrevious.Visibility = Visibility.Visible;
                HideAllControls();
                this.ct6Cache.Visibility = Visibility.Visible;
                label.Content = "Cached Data Folder";
                this._ucCounter--;
            }
            else if (this._ucCounter == 7)
            {
                // From step 7, Previous always returns to the custom page, whichever of the
                // Providex or SMTP pages was shown.
                this.btnPrevious.Visibility = Visibility.Visible;
                HideAllControls();
                this.ct7Custom.Visibility = Visibility.Visible;
                label.Content = "Custom Installation Info";
                if (this.ct7Custom.txtInitScriptDir.IsEnabled && !string.IsNullOrEmpty(this.ct7Custom.txtInitScriptDir.Text) && this.ct7Custom.txtUpdateScriptDir.IsEnabled && !string.IsNullOrEmpty(this.ct7Custom.txtUpdateScriptDir.Text))
                {
                    btnNext.IsEnabled = true;
                }
                else if (!this.ct7Custom.txtInitScriptDir.IsEnabled && !this.ct7Custom.txtUpdateScriptDir.IsEnabled)
                {
                    btnNext.IsEnabled = true;
                }
                else
                {
                    btnNext.IsEnabled = false;
                }
                // Rebuilt with the same rule as the forward step; removing the old handler first
                // keeps a single subscription.
                this.ct7Custom.ButtonIsVisible -= _customButtonsHandler;
                _customButtonsHandler = (ct7Custom, args) =>
                {
                    var ctCustom = ct7Custom as Ct7Custom;
                    if (ctCustom.txtInitScriptDir.IsEnabled && !string.IsNullOrEmpty(ctCustom.txtInitScriptDir.Text) && ctCustom.txtUpdateScriptDir.IsEnabled && !string.IsNullOrEmpty(ctCustom.txtUpdateScriptDir.Text))
                    {
                        btnNext.IsEnabled = true;
                    }
                    else if (!ctCustom.txtInitScriptDir.IsEnabled && !ctCustom.txtUpdateScriptDir.IsEnabled)
                    {
                        btnNext.IsEnabled = true;
                    }
                    else
                    {
                        btnNext.IsEnabled = false;
                    }
                };
                this.ct7Custom.ButtonIsVisible += _customButtonsHandler;
                this._ucCounter--;
            }
        }

        /// <summary>
        /// Next is disabled while the database is not connected or the domain user is not
        /// authenticated, so Enter does not click it. Enter instead replays the forward step that
        /// showed the current page, which re-evaluates its button states. The counter is stepped
        /// back before the call, and the step moves it on again, leaving the page index unchanged.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // The sender is cast to MainWindow, so this expects to be wired on the window itself.
            var window = (MainWindow)sender;
            if ((e.Key == Key.Return) && this._ucCounter == 2 && !ct3Database.IsConnected)
            {
                // Example: on the database page the counter is 2; stepping it to 1 makes
                // btnNext_Click rerun the folder-to-database branch, which re-reads AppDir, shows
                // the database page again and leaves the counter at 2.
                this._ucCounter--;
                this.btnNext_Click(window.btnNext, null);
                return;
            }
            if ((e.Key == Key.Return) && this._ucCounter == 3 && !ct4Digio.IsAuthenticatedDomainUser)
            {
                // Same replay for the account page: 3 goes to 2, and the database-to-account
                // branch brings it back to 3. Local System is not checked here, so Enter replays
                // the step even when it is chosen.
                this._ucCounter--;
                this.btnNext_Click(window.btnNext, null);
            }
        }
    }
}
