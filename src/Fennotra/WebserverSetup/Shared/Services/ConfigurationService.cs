/*
 * Reads and writes a flat key=value service data file, decrypting three password entries on read
 * and encrypting them on write through the user account service. GetConfiguration reads the file
 * at a fixed place under the common application data folder and wraps the result in a
 * FennotraConfiguration. GetSvrData reads a path the caller gives into a Hashtable. Both readers
 * share the parsing, the default-credential overrides and the UserAccountLock default.
 * SaveServiceDataConfig writes a Hashtable back in the same key=value form, with keys in sorted
 * order.
 */
using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;

namespace Fennotra.WebserverSetup.Shared.Services
{
    public class ConfigurationService : IConfigurationService
    {
        /// <summary>
        /// Used only to join the relative data file path onto the common application data folder.
        /// </summary>
        private IHostingSystem _hostingSystem;
        private IFileOperation _fileOperation;
        private readonly IUserAccountService _userAccountService;
        public ConfigurationService(IHostingSystem hostingSystem, IFileOperation fileOperation, IUserAccountService userAccountService)
        {
            _hostingSystem = hostingSystem;
            _fileOperation = fileOperation;
            _userAccountService = userAccountService;
        }

        /// <summary>
        /// When the file is absent the map stays empty, so no decryption happens and no
        /// UserAccountLock default is added.
        /// </summary>
        public FennotraConfiguration GetConfiguration()
        {
            var map = new Dictionary<string, string>();
            string commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string dataConfigFile = _hostingSystem.PathCombine(commonData, VariableName.DATACFGPATH);
            if (_fileOperation.FileExists(dataConfigFile))
            {
                foreach (string ln in _fileOperation.ReadAllLines(dataConfigFile))
                {
                    // Splits at the first '=' only, so "DBPassword=ab=c" yields key "DBPassword"
                    // and value "ab=c". Lines without '=', such as blank ones, are skipped, and a
                    // repeated key keeps its last value.
                    string[] keyVal = ln.Split(new char[] { '=' }, 2);
                    if (keyVal.Count() > 1)
                    {
                        map[keyVal[0].Trim()] = keyVal[1].Trim();
                    }
                }
                // The Dictionary indexer throws KeyNotFoundException if any of these three keys is
                // missing, so an existing file must contain all three.
                map["DBPassword"] = this._userAccountService.DecryptPassword(map["DBPassword"]);
                map["DomainUserPwd"] = this._userAccountService.DecryptPassword(map["DomainUserPwd"]);
                map["FennotraAppSqlPassword"] = this._userAccountService.DecryptPassword(map["FennotraAppSqlPassword"]);

                //checking admin approved default login credentials for database connection
                if (map.ContainsKey("DBDefaultCredentials") && map["DBDefaultCredentials"] == "true")
                {
                    // This runs after decryption, so when the flag is exactly "true"
                    // (case-sensitive) the fixed name and password replace the decrypted values.
                    map["DBUserName"] = "datamart";
                    map["DBPassword"] = "<DEFAULT_DB_PASSWORD>";
                }
                if (map.ContainsKey("DefaultDMSCredentials") && map["DefaultDMSCredentials"] == "true")
                {
                    map["DMSUserName"] = "datamart";
                    map["DMSPwd"] = "<DEFAULT_DB_PASSWORD>";
                }

                // Only a missing key is defaulted; an existing value, even an empty one, is kept.
                if (!map.ContainsKey("UserAccountLock"))
                {
                    //adding UserAccountLock key if not exist
                    map["UserAccountLock"] = "false";
                }
            }
            return new FennotraConfiguration(map);
        }

        /// <summary>
        /// Mutates the caller's Hashtable, so its three password entries hold encrypted text after
        /// the call. A missing password key is formatted as an empty string and encrypted, so the
        /// file always gets all three keys. The method returns true unless encryption or the write
        /// throws.
        /// </summary>
        public bool SaveServiceDataConfig(Hashtable dataConfig, string fileConfigPath)
        {
            //encrypt sensitive data
            dataConfig["DBPassword"] = this._userAccountService.EncryptPassword(string.Format("{0}", dataConfig["DBPassword"]));
            dataConfig["DomainUserPwd"] = this._userAccountService.EncryptPassword(string.Format("{0}", dataConfig["DomainUserPwd"]));
            dataConfig["FennotraAppSqlPassword"] = this._userAccountService.EncryptPassword(string.Format("{0}", dataConfig["FennotraAppSqlPassword"]));

            var lines = new List<string>();
            // Every key must be a string or Cast throws InvalidCastException; sorting keeps the
            // line order the same between saves.
            foreach (string key in dataConfig.Keys.Cast<string>().OrderBy(k => k))
            {
                // A null value is formatted as empty text, producing a line such as "Key=".
                lines.Add(string.Format("{0}={1}", key, dataConfig[key]));
            }
            _fileOperation.WriteToFile(fileConfigPath, lines);
            return true;
        }

        /// <summary>
        /// A missing password key gives null from the Hashtable, which string.Format turns into an
        /// empty string before decryption, so unlike GetConfiguration a file without those keys
        /// does not throw.
        /// </summary>
        public Hashtable GetSvrData(string confFilePath)
        {
            Hashtable dataConfig = new Hashtable();
            if (_fileOperation.FileExists(confFilePath))
            {
                foreach (string ln in _fileOperation.ReadAllLines(confFilePath))
                {

                    string[] keyVal = ln.Split(new char[] { '=' }, 2); //limit split using 2 parts so that password will NOT be splits if there is '=' within the value
                    if (keyVal.Count() > 1)
                    {
                        dataConfig[keyVal[0].Trim()] = keyVal[1].Trim();
                    }
                }
                //decrypt sensitive data
                dataConfig["DBPassword"] = this._userAccountService.DecryptPassword(string.Format("{0}", dataConfig["DBPassword"]));
                dataConfig["DomainUserPwd"] = this._userAccountService.DecryptPassword(string.Format("{0}", dataConfig["DomainUserPwd"]));
                dataConfig["FennotraAppSqlPassword"] = this._userAccountService.DecryptPassword(string.Format("{0}", dataConfig["FennotraAppSqlPassword"]));
                
                //checking admin approved default login credentials for database connection
                if ((string)dataConfig["DBDefaultCredentials"] == "true")
                {
                    // The cast yields null for an absent key, so the comparison is just false;
                    // only the exact text "true" applies the override.
                    dataConfig["DBUserName"] = "datamart";
                    dataConfig["DBPassword"] = "<DEFAULT_DB_PASSWORD>";
                }
                if ((string)dataConfig["DefaultDMSCredentials"] == "true")
                {
                    dataConfig["DMSUserName"] = "datamart";
                    dataConfig["DMSPwd"] = "<DEFAULT_DB_PASSWORD>";
                }

                if (!dataConfig.ContainsKey("UserAccountLock"))
                {
                    //adding UserAccountLock key if not exist
                    dataConfig["UserAccountLock"] = "false";
                }
            }
            // Empty when the file does not exist.
            return dataConfig;
        }
    }
}
