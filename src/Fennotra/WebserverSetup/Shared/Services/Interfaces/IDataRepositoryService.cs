/*
 * Creates and checks SQL users, roles and databases. It runs SQL scripts and plain statements, and
 * reads versions and the profile values named by GetZzProfileValue. Outcomes come back as bools,
 * strings or numbers rather than through a shared result type.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IDataRepositoryService
    {
        string CreateFennotraAppSqlUser(string userId, string pwd, string roleName, string defaultDataBase);

        bool DataBaseExists(string databaseName);

        /// <summary>
        /// This overload runs a folder of scripts for one application code with the service data.
        /// The overload below runs a single file and reports success as a bool.
        /// </summary>
        void ExecSqlScripts(string scriptsFolder, string appCode, Hashtable SrvData);

        bool ExecSqlScripts(string filePath);

        List<string> GetDatabases();

        int GetLatestSqlVersionHistory(string targetSchema);

        string GetZzProfileValue(string name);

        bool GrantSqlRoleForExecutor(string roleName);

        bool IsInitInstallation(string appCode);

        void PreInstallSqlObjects(string dbName);

        bool SqlUserExist(string userName, string roleName);

        void UpdateZzProfile(SortedDictionary<string, string> appProfile, string httpPort);

        bool CreateFennotraAppSqlUserInDatabase(string dbName, string userId, string roleName);

        bool ExecuteNonSqlQuery(string query, Dictionary<string, string> sqlParameters = null);

        Version GetSqlVersion();
    }
}
