/*
 * Tests the services that reach the package server or the local machine: repository lists,
 * downloads and extraction, application updates, account calls, commands, URL reservations and the
 * uninstall entry. Each test gets a Repository whose server files are written with Put and
 * PutPackage and whose folder log the asserts read. Repo, Applications and Zip build fresh
 * services over that log. The constructor points VariableName.FennotraSoftwareDirectory into the
 * test folder and Dispose restores it, so files that packages send there stay inside the test
 * folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Fennotra.WebserverSetup.Shared.Models;
using Fennotra.WebserverSetup.Shared.Services;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using Fennotra.WebserverSetup.Shared.Utilities;
using Microsoft.Win32;
using Xunit;

namespace Fennotra.WebserverSetup.Shared.Tests
{
    public class HostServicesTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so Folder already exists when the
        /// software directory is pointed into it.
        /// </summary>
        private readonly Repository _repository = new Repository();
        /// <summary>
        /// Saved when the test class is built, so Dispose can restore the static after the
        /// constructor changes it.
        /// </summary>
        private readonly string _softwareDirectory = VariableName.FennotraSoftwareDirectory;

        public HostServicesTests()
        {
            VariableName.FennotraSoftwareDirectory = _repository.Folder.Combine("Fennotra Software Applications");
        }

        public void Dispose()
        {
            VariableName.FennotraSoftwareDirectory = _softwareDirectory;
            _repository.Dispose();
        }

        /// <summary>
        /// The server address comes from the environment variable named by ENV_VARIABLE, which
        /// WithoutAServerNothingIsFound clears and then sets to a bare host.
        /// </summary>
        private HostRepoService Repo() => new HostRepoService(VariableName.ENV_VARIABLE, _repository.Log, new HostingSystem());

        private HostApplicationService Applications()
        {
            var hostingSystem = new HostingSystem();
            var cmd = new HostCmdExecuter(_repository.Log);
            return new HostApplicationService(_repository.Log, hostingSystem, new DirectoryFileAccessService(hostingSystem, _repository.Log),
                new FileOperation(), SerializerFactory.Create(), cmd);
        }

        private HostZipService Zip() => new HostZipService(new HostingSystem(), _repository.Log, new HostCmdExecuter(_repository.Log));

        [Fact]
        public void UpdateCheckReadsCodesAndJoinsTheirLists()
        {
            // IsCustomerApplication marks JA_EBI as a customer application, and
            // GetDefaultApplicationCodes is expected to return only JA_WS.
            _repository.Put("applications", "[{\"ApplicationCode\":\"JA_WS\",\"IsCustomerApplication\":false},{\"ApplicationCode\":\"JA_EBI\",\"IsCustomerApplication\":true}]");
            // The JA_WS list mixes CRLF endings, a version line and a blank line. The joined
            // result is expected to keep the version line and drop the blank one.
            _repository.Put("JA_WS/_repository.list", "Web Server Version: 2.1\r\nWebServer.jz 2.1\r\n\r\nUtils.jz 5\r\n");
            _repository.Put("JA_EBI/_repository.list", "EBI.SQL.jz 3\n");

            var codes = Repo().GetApplicationCodes().ToList();
            Assert.Equal(new[] { "JA_WS", "JA_EBI" }, codes.Select(c => c.ApplicationCode));
            Assert.Equal(new[] { false, true }, codes.Select(c => c.IsCustomerApplication));

            Assert.Equal(new[] { "Web Server Version: 2.1", "WebServer.jz 2.1", "Utils.jz 5", "EBI.SQL.jz 3" },
                Repo().GetAllAppRepoList(new[] { "JA_WS", "JA_EBI" }));
            // One code with no list on the server (JA_FT) makes the whole result null, and so does
            // a null code list.
            Assert.Null(Repo().GetAllAppRepoList(new[] { "JA_WS", "JA_FT" }));
            Assert.Null(Repo().GetAllAppRepoList(null));
            Assert.Equal(new[] { "JA_WS" }, Repo().GetDefaultApplicationCodes());
        }

        [Fact]
        public void WithoutAServerNothingIsFound()
        {
            // With the variable unset, every lookup gives null and the log notes that FennotraRepo
            // is not set.
            Environment.SetEnvironmentVariable(VariableName.ENV_VARIABLE, null);

            Assert.Null(Repo().GetApplicationCodes());
            Assert.Null(Repo().GetAllAppRepoList(new[] { "JA_WS" }));
            Assert.Null(new HostAccountInfoService(VariableName.ENV_VARIABLE, "ACME", _repository.Log).GetProfileByAccountCode());
            Assert.Contains("FennotraRepo is not set", _repository.Folder.LogText);

            // A host name alone is an https host; the stand-in speaks only http, so nothing is found.
            string host = new Uri(_repository.Server.Address).Authority;
            Environment.SetEnvironmentVariable(VariableName.ENV_VARIABLE, host);
            Assert.Null(Repo().GetApplicationCodes());
            Assert.Contains($"Error to call https://{host}/applications", _repository.Folder.LogText);
        }

        [Fact]
        public void ApplicationsAreDownloadedExtractedAndMovedIntoPlace()
        {
            _repository.Put("JA_WS/_repository.list", "Web Server Version: 2.1\nWebServer.jz 2.1\nOther.jz 1\n");
            // The package's files are given as path and content pairs. appsettings.json lands in
            // appDir, while the WS/bin file is expected under FennotraSoftwareDirectory.
            _repository.PutPackage("JA_WS/WebServer.jz", "appsettings.json", "{}", "WS/bin/FennotraWebServer.exe", "ws");
            string appDir = _repository.AppDir();
            string tmpDir = _repository.Folder.Combine("tmp");
            var progress = 0;

            // Only WebServer.jz is in the update list, so Other.jz is never downloaded into tmpDir
            // even though the server lists it. Both callbacks only count progress.
            bool ok = Applications().UpdateApplications(tmpDir, appDir, new[] { new AppCodeInfo { ApplicationCode = "JA_WS" } },
                new[] { "WebServer.jz 2.1" }, Repo(), Zip(), new Hashtable(), () => progress++, () => progress++);

            Assert.True(ok);
            Assert.Equal("{}", File.ReadAllText(Path.Combine(appDir, "appsettings.json")));
            Assert.Equal("ws", File.ReadAllText(Path.Combine(VariableName.FennotraSoftwareDirectory, "WS", "bin", "FennotraWebServer.exe")));
            Assert.True(File.Exists(Path.Combine(tmpDir, "WebServer.jz")));
            Assert.False(File.Exists(Path.Combine(tmpDir, "Other.jz")));
            Assert.True(progress > 0);
        }

        [Fact]
        public void SetupUnpacksItsPackageSetIntoANewInstallFolder()
        {
            _repository.PutPackage("set/Utils.jz", "Update.exe", "updater", "Common/bin/process_update.exe", "pu");
            _repository.Put("set/_repository.list", "Utils.jz 6\n");
            string decDir = _repository.AppDir();
            string tmpDir = _repository.Folder.Combine("tmp");
            string targetDir = _repository.Folder.Combine("Program Files", "WebServer");
            Directory.CreateDirectory(tmpDir);
            // Pack builds Packages.7zip from the server's set folder, so the test starts from one
            // archive that holds both the list and Utils.jz.
            Repository.Pack(Path.Combine(tmpDir, "Packages.7zip"), _repository.ServerFile("set"));
            var cmd = new HostCmdExecuter(_repository.Log);

            // The archiver from decDir unpacks the outer archive into tmpDir, and ExtractFiles
            // then unpacks each package there; null callbacks are accepted.
            cmd.Execute(Path.Combine(decDir, VariableName.ARCHIVER), $"e \"{Path.Combine(tmpDir, "Packages.7zip")}\"", tmpDir);
            Zip().ExtractFiles(tmpDir, decDir, null, null);
            // The message from the out parameter becomes the assert's failure text.
            Assert.True(Applications().MovePackagesFromTempToApplicationFolder(tmpDir, targetDir, null, out string message), message);

            Assert.Equal("updater", File.ReadAllText(Path.Combine(targetDir, "Update.exe")));
            Assert.Equal("pu", File.ReadAllText(Path.Combine(VariableName.FennotraSoftwareDirectory, "Common", "bin", "process_update.exe")));
            // The repository list stays in tmpDir, and the .jz package itself is not copied into
            // the install folder.
            Assert.True(File.Exists(Path.Combine(tmpDir, "_repository.list")));
            Assert.False(File.Exists(Path.Combine(targetDir, "Utils.jz")));
        }

        [Fact]
        public void APackageInNoListFailsTheUpdate()
        {
            // Gone.jz is requested but appears in no list for the given codes, so the update
            // returns false and logs the package name.
            _repository.Put("JA_WS/_repository.list", "WebServer.jz 2.1\n");

            Assert.False(Applications().UpdateApplications(_repository.Folder.Combine("tmp"), _repository.AppDir(),
                new[] { new AppCodeInfo { ApplicationCode = "JA_WS" } }, new[] { "Gone.jz 1" }, Repo(), Zip(), new Hashtable(), null, null));
            Assert.Contains("Gone.jz is in no repository list", _repository.Folder.LogText);
        }

        [Fact]
        public void TheUpdaterRenamesItsRunningFilesAside()
        {
            _repository.Put("JA_WS/_repository.list", "Utils.jz 6\n");
            _repository.PutPackage("JA_WS/Utils.jz", "Update.exe", "new");
            string appDir = _repository.AppDir();
            // The old Update.exe is expected to end up as Update.exe.old, with the new file
            // written in its place.
            File.WriteAllText(Path.Combine(appDir, "Update.exe"), "old");

            // EBI.Reports.jz is in no server list, yet the call is expected to succeed, unlike
            // UpdateApplications with Gone.jz.
            Assert.True(Applications().UpdateUpdater(_repository.Folder.Combine("tmp"), appDir, new[] { "Utils.jz 6", "EBI.Reports.jz 2" }, Repo(), Zip(), null, null));

            Assert.Equal("new", File.ReadAllText(Path.Combine(appDir, "Update.exe")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(appDir, "Update.exe.old")));
        }

        [Fact]
        public async Task JcommSetupIsDownloaded()
        {
            _repository.Put("Jcomm/JcommSetup.exe", "setup");
            string dir = _repository.Folder.Combine("Logs");

            // The file at Jcomm/JcommSetup.exe is saved into dir and its local path is returned.
            // Once the server file is deleted, the same call returns null.
            string setup = await Repo().DownloadJcommSetup(dir);

            Assert.Equal("setup", File.ReadAllText(setup));
            File.Delete(_repository.ServerFile("Jcomm/JcommSetup.exe"));
            Assert.Null(await Repo().DownloadJcommSetup(dir));
        }

        [Fact]
        public async Task AccountProfileNoticesAndCredentialsReachTheServer()
        {
            // The profile JSON's properties come back as entries keyed by name. An account code
            // with no profile on the server gives null.
            _repository.Put("accounts/ACME/profile", "{\"EBI\":\"true\",\"AccountName\":\"Acme\"}");
            var account = new HostAccountInfoService(VariableName.ENV_VARIABLE, "ACME", _repository.Log);

            var profile = account.GetProfileByAccountCode();
            Assert.Equal("true", profile["EBI"]);
            Assert.Equal("Acme", profile["AccountName"]);
            Assert.Null(new HostAccountInfoService(VariableName.ENV_VARIABLE, "NONE", _repository.Log).GetProfileByAccountCode());

            Assert.True(account.NotifyAdmin("ACTION REQUIRED", new[] { "admin@example.com" }));
            // NotifyAdmin posts a JSON body with Message and Emails, and RepositoryServer saves
            // each POST body at its path, so the test can compare the exact text.
            Assert.Equal("{\"Message\":\"ACTION REQUIRED\",\"Emails\":[\"admin@example.com\"]}", File.ReadAllText(_repository.ServerFile("accounts/ACME/notify")));

            Assert.True(await account.SaveWindowsCredentialAsync(@"CORP\svc", "pw"));
            // The user name is escaped for JSON, so its one backslash is stored as two.
            Assert.Contains("\"UserName\":\"CORP\\\\svc\"", File.ReadAllText(_repository.ServerFile("accounts/ACME/windowscredential")));
        }

        [Fact]
        public void CommandOutputAndErrorLinesAreLoggedAndReported()
        {
            int output = 0, errors = 0;

            // Runs sh, so a shell must be on the path. Each stdout line calls the output callback
            // and each stderr line the error callback, and error lines are logged with an Error:
            // prefix.
            new HostCmdExecuter(_repository.Log).Execute("sh", "-c \"echo one; echo two; echo bad >&2\"", _repository.Folder.Path, () => output++, () => errors++);

            Assert.Equal(2, output);
            Assert.Equal(1, errors);
            Assert.Contains("two", _repository.Folder.LogText);
            Assert.Contains("Error: bad", _repository.Folder.LogText);
        }

        [Fact]
        public void UrlsAreReservedForTheServiceAccount()
        {
            var cmd = new RecordingCmd();
            var configurator = new WebServerConfigurator(cmd, _repository.Log);

            // LocalSystem false reserves the URL for the domain user, and an empty HTTPSPort adds
            // no https reservation.
            configurator.Configure(new Hashtable { ["LocalSystem"] = "false", ["DomainUserName"] = @"CORP\svc", ["HttpPort"] = "8080", ["HTTPSPort"] = "" }, null);
            // LocalSystem is given as a bool here rather than a string, and it still selects NT
            // AUTHORITY\SYSTEM. With both ports set, http is reserved before https.
            configurator.Configure(new Hashtable { ["LocalSystem"] = true, ["HttpPort"] = "80", ["HTTPSPort"] = "443" }, null);
            // DeleteUrlAcl removes only the http reservation for the given port.
            configurator.DeleteUrlAcl(new Hashtable { ["HttpPort"] = "80" }, null);

            Assert.Equal(new[]
            {
                "netsh http add urlacl url=http://+:8080/ user=\"CORP\\svc\"",
                "netsh http add urlacl url=http://+:80/ user=\"NT AUTHORITY\\SYSTEM\"",
                "netsh http add urlacl url=https://+:443/ user=\"NT AUTHORITY\\SYSTEM\"",
                "netsh http delete urlacl url=http://+:80/"
            }, cmd.Commands);
        }

        [Fact]
        public void UninstallEntryIsRewrittenWithTheNewVersion()
        {
            var uninstall = new UpdateUninstall("Fennotra WebServer Test", @"C:\Apps\WS");
            // The leading space is expected to be trimmed from DisplayVersion.
            uninstall.UpdateVersion(" 2.1");

            using (var entry = Registry.LocalMachine.OpenSubKey(VariableName.UNINSTALL_KEY + @"\" + VariableName.WEBSERVERNAME))
            {
                Assert.Equal("Fennotra WebServer Test", entry.GetValue("DisplayName"));
                Assert.Equal("2.1", entry.GetValue("DisplayVersion"));
                Assert.Equal(@"C:\Apps\WS", entry.GetValue("InstallLocation"));
                // UninstallString is expected to be the quoted path of Uninstall.exe in the
                // running assembly's base directory.
                Assert.Equal("\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Uninstall.exe") + "\"", entry.GetValue("UninstallString"));
            }

            // The entry is written under HKEY_LOCAL_MACHINE, so the test needs the rights to write
            // there, and it removes the entry again.
            uninstall.DeleteAllUninstalls();
            Assert.Null(Registry.LocalMachine.OpenSubKey(VariableName.UNINSTALL_KEY + @"\" + VariableName.WEBSERVERNAME));
        }

        /// <summary>
        /// Records each command line without running it, so the netsh calls can be compared without
        /// changing the machine's URL reservations.
        /// </summary>
        private class RecordingCmd : IHostCmdExecuter
        {
            public List<string> Commands { get; } = new List<string>();

            public void Execute(string cmd, string args, string workingDir, Action outputCallback = null, Action errorCallback = null, bool waitForExit = true)
            {
                Commands.Add(cmd + " " + args);
            }
        }
    }
}
