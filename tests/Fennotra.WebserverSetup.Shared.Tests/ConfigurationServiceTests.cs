/*
 * Tests how ConfigurationService saves the service data file and reads it back. A test builds a
 * Hashtable, saves it with SaveServiceDataConfig, then reads it again with GetSvrData or
 * GetConfiguration through a new service from Create, and checks the file text, the values read
 * and the log in a TempFolder. The tests expect passwords not to appear as plain text, empty
 * values to stay empty, the default-credential flags to replace the stored logins, a missing
 * UserAccountLock to read as false, and a missing file to give no entries.
 */
using System;
using System.Collections;
using System.IO;
using Fennotra.WebserverSetup.Shared.Services;
using Xunit;

namespace Fennotra.WebserverSetup.Shared.Tests
{
    public class ConfigurationServiceTests
    {
        /// <summary>
        /// Builds a new service on each call, so every read goes through an instance other than the
        /// one that saved; its UserAccountService writes to the folder's log.
        /// </summary>
        private static ConfigurationService Create(TempFolder folder)
        {
            return new ConfigurationService(new HostingSystem(), new FileOperation(), new UserAccountService(folder.Log));
        }

        [Fact]
        public void ServiceDataIsSavedEncryptedAndReadBack()
        {
            using (var folder = new TempFolder())
            {
                var cfg = folder.Combine("WebServer", "ServiceData.cfg");
                // The DB password contains an equals sign, so the round trip also covers a value
                // that holds the key=value separator. DomainUserPwd is empty, so it must be
                // written as a bare "DomainUserPwd=" line and read back as empty.
                var data = new Hashtable
                {
                    ["DBServer"] = "sql01",
                    ["DBUserName"] = "sa",
                    ["DBPassword"] = "db=secret",
                    ["DomainUserPwd"] = "",
                    ["FennotraAppSqlPassword"] = "app-secret"
                };

                Assert.True(Create(folder).SaveServiceDataConfig(data, cfg));

                var text = File.ReadAllText(cfg);
                Assert.DoesNotContain("db=secret", text);
                Assert.DoesNotContain("app-secret", text);
                Assert.Contains("DomainUserPwd=" + Environment.NewLine, text);

                var read = Create(folder).GetSvrData(cfg);
                Assert.Equal("sql01", read["DBServer"]);
                Assert.Equal("db=secret", read["DBPassword"]);
                Assert.Equal("", read["DomainUserPwd"]);
                Assert.Equal("app-secret", read["FennotraAppSqlPassword"]);
                // UserAccountLock was never saved, yet the read is expected to supply it as the
                // string false.
                Assert.Equal("false", read["UserAccountLock"]);
            }
        }

        [Fact]
        public void DefaultCredentialsReplaceTheStoredLogins()
        {
            using (var folder = new TempFolder())
            {
                var cfg = folder.Combine("ServiceData.cfg");
                Create(folder).SaveServiceDataConfig(new Hashtable
                {
                    ["DBUserName"] = "sa",
                    ["DBPassword"] = "x",
                    ["DBDefaultCredentials"] = "true",
                    ["DMSUserName"] = "dms",
                    ["DefaultDMSCredentials"] = "false",
                    ["UserAccountLock"] = "true"
                }, cfg);

                var read = Create(folder).GetSvrData(cfg);
                // DBDefaultCredentials true replaces the saved sa/x login on read.
                // DefaultDMSCredentials false keeps the DMS user name as saved.
                Assert.Equal("datamart", read["DBUserName"]);
                Assert.Equal("<DEFAULT_DB_PASSWORD>", read["DBPassword"]);
                Assert.Equal("dms", read["DMSUserName"]);
                Assert.Equal("true", read["UserAccountLock"]);
            }
        }

        [Fact]
        public void MissingFileGivesNoData()
        {
            using (var folder = new TempFolder())
            {
                Assert.Empty(Create(folder).GetSvrData(folder.Combine("none.cfg")));
            }
        }

        [Fact]
        public void GetConfigurationReadsTheMachineServiceData()
        {
            using (var folder = new TempFolder())
            {
                // GetConfiguration takes no path and reads DATACFGPATH under the common
                // application data folder, so the test writes there. The finally block restores
                // the earlier bytes, or deletes the file if there was none before.
                var cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), VariableName.DATACFGPATH);
                var existed = File.Exists(cfg);
                var backup = existed ? File.ReadAllBytes(cfg) : null;
                try
                {
                    Create(folder).SaveServiceDataConfig(new Hashtable { ["AccountCode"] = "ACME", ["DBPassword"] = "pw" }, cfg);

                    var configuration = Create(folder).GetConfiguration();

                    Assert.Equal("ACME", configuration["AccountCode"]);
                    Assert.Equal("pw", configuration["DBPassword"]);
                    // A key that is not in the file reads as null; it does not throw.
                    Assert.Null(configuration["Missing"]);
                }
                finally
                {
                    if (existed) File.WriteAllBytes(cfg, backup); else File.Delete(cfg);
                }
            }
        }

        [Fact]
        public void AValueThatDoesNotDecryptIsLoggedAndEmpty()
        {
            using (var folder = new TempFolder())
            {
                // The argument is Base64 text but not a value this service encrypted.
                // DecryptPassword is expected to log a message containing decrypt and return an
                // empty string, not throw.
                Assert.Equal("", new UserAccountService(folder.Log).DecryptPassword("bm55WUThB4C1mDMcDP=="));
                Assert.Contains("decrypt", folder.LogText);
            }
        }
    }
}
