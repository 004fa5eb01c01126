/*
 * Wraps the SQL Server work of a setup tool. It creates or updates logins, database users and
 * roles with schema-wide grants, checks for databases and objects, runs script files, and reads
 * and writes the zzProfile name/value table. Every statement goes through the injected
 * IDataRepositoryHandler, with values bound as named SPParameter entries, and the T-SQL itself
 * builds identifiers with QUOTENAME. Most methods catch exceptions, log the message and return a
 * fallback such as an empty string, false, an empty list or null. GetLatestSqlVersionHistory,
 * GetZzProfileValue, IsInitInstallation, PreInstallSqlObjects and SqlUserExist let exceptions
 * reach the caller. PreInstallSqlObjects creates the procedure that the folder overload of
 * ExecSqlScripts calls, so it has to run first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;

using Fennotra.WebserverSetup.Shared.DBRepository;
using Fennotra.WebserverSetup.Shared.Helper;
using Fennotra.WebserverSetup.Shared.Models;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using Fennotra.WebserverSetup.Shared.Services.Log;

namespace Fennotra.WebserverSetup.Shared.Services
{
    public class DataRepositoryService : IDataRepositoryService
    {
        /// <summary>
        /// Receives error messages from the catch blocks and, in the folder overload of
        /// ExecSqlScripts, each row the script procedure returns.
        /// </summary>
        private readonly ILog _log;

        /// <summary>
        /// Runs every query issued here; the exceptions it throws are the ones the try blocks catch
        /// and log.
        /// </summary>
        private readonly IDataRepositoryHandler _dataRepositoryHandler;

        /// <summary>
        /// Supplies password generation and the file checks and reads used by the single-file
        /// overload of ExecSqlScripts.
        /// </summary>
        private readonly IHostingSystem _hostingSystem;

        public DataRepositoryService(IDataRepositoryHandler dataRepositoryHandler
            , IHostingSystem hostingSystem
            , ILog log)
        {
            _dataRepositoryHandler = dataRepositoryHandler;
            _log = log;
            _hostingSystem = hostingSystem;
        }

        /// <summary>
        /// Returns the password now set on the login, either the one passed in or a generated one.
        /// It returns an empty string only when the main batch throws. A failure in the
        /// FennotraBoard step is logged inside CreateFennotraAppSqlUserInDatabase and does not
        /// change the result.
        /// </summary>
        public string CreateFennotraAppSqlUser(string userId, string pwd, string roleName, string defaultDataBase)
        {
            // A blank or whitespace password is replaced by one from GeneratePassword with
            // VariableName.SqlPasswordLength. This runs before the try, so an exception here
            // reaches the caller.
            if (string.IsNullOrWhiteSpace(pwd))
            {
                _log.Write("CreateFennotraAppSqlUser:::Generate sql password");
                pwd = _hostingSystem.GeneratePassword(VariableName.SqlPasswordLength);
            }
            if (string.IsNullOrWhiteSpace(defaultDataBase))
            {
                // A blank name falls back to master, so the DEFAULT_DATABASE clause never gets an
                // empty name.
                defaultDataBase = "master";
            }
            try
            {
                // A missing login is created with the default database and with the policy and
                // expiration checks off. An existing login only has its password reset, and its
                // default database stays as it was. The batch then adds the user and role in the
                // current database if absent. It grants the role rights on each schema holding a
                // user table: the loop takes one name, grants, and deletes it until the table
                // variable is empty. With schemas dbo and app, two GRANTs run.
                // QUOTENAME(@password, '''') doubles embedded single quotes, so a password like
                // a'b stays one literal.
                string query = @"
                        DECLARE @SqlStatement NVARCHAR(max)
                        IF NOT EXISTS 
                                (SELECT name  
                                 FROM master.sys.server_principals
                                 WHERE name = @userName)
                            BEGIN
                            SELECT @SqlStatement = 
                                'CREATE LOGIN ' + QUOTENAME(@userName) +   
                                ' WITH PASSWORD = ' + QUOTENAME(@password, '''') + ',
                                DEFAULT_DATABASE = ' + QUOTENAME(@defaultDataBase) + ',
                                CHECK_POLICY = OFF,
                                CHECK_EXPIRATION = OFF'; 
	                            
	                            EXEC sp_executesql @SqlStatement
                            END
                            ELSE
                            BEGIN
                            SELECT @SqlStatement = 
                                'ALTER LOGIN ' + QUOTENAME(@userName) +   
                                ' WITH PASSWORD = ' + QUOTENAME(@password, ''''); 
	                            
	                            EXEC sp_executesql @SqlStatement
                            END

                            IF NOT EXISTS(SELECT principal_id FROM sys.database_principals WHERE name = @userName) BEGIN
                                SELECT @SqlStatement = 'CREATE USER '+QUOTENAME(@userName) +'FOR LOGIN '+QUOTENAME(@userName)
	                            EXEC sp_executesql @SqlStatement
                            END
                            -- Creates a database user for the login created above.  


                            IF DATABASE_PRINCIPAL_ID(@roleName) IS NULL
                            BEGIN 
                            SELECT @SqlStatement ='CREATE ROLE ' + QUOTENAME(@roleName)
                            EXEC sp_executesql @SqlStatement
                            END
                            DECLARE @tempSchemaTable TABLE(Name SYSNAME)
                            DECLARE @schemaName SYSNAME
                            INSERT INTO @tempSchemaTable
                            SELECT DISTINCT  s.name
                            FROM sys.all_objects ao
                            INNER JOIN sys.schemas s ON s.schema_id = ao.schema_id
                            WHERE ao.type='u' AND s.name<>'sys'

                            WHILE (SELECT COUNT(*) FROM @tempSchemaTable)>0
                            BEGIN
                            SELECT TOP 1 @schemaName = name FROM @tempSchemaTable
                            SELECT @SqlStatement ='
                            GRANT EXECUTE, SELECT,INSERT,DELETE,UPDATE,REFERENCES  ON SCHEMA:: '+QUOTENAME(@schemaName) +' TO ' + QUOTENAME(@roleName)
                            EXEC sp_executesql @SqlStatement
                            DELETE @tempSchemaTable WHERE Name=@schemaName
                            END

                            EXEC sp_addrolemember @rolename = @roleName, @membername = @userName";

                // Each ParamName must match an @ name used in the batch; a value missing from this
                // list would leave that variable undeclared.
                List<SPParameter> parameters = new List<SPParameter>();
                parameters.Add(new SPParameter() { ParamName = "@userName", Value = userId });
                parameters.Add(new SPParameter() { ParamName = "@password", Value = pwd });
                parameters.Add(new SPParameter() { ParamName = "@roleName", Value = roleName });
                parameters.Add(new SPParameter() { ParamName = "@defaultDataBase", Value = defaultDataBase });

                // The row count is discarded; success is taken from the call not throwing.
                _ = _dataRepositoryHandler.ExecuteNonQuery(query, CommandType.Text, parameters.ToArray());

                // The FennotraBoard database, when present, also gets the user with the
                // db_FennotraAppExecutor role, whatever roleName was passed in.
                if (DataBaseExists("FennotraBoard"))
                {
                    // The bool result is ignored, so a failure here shows only in the log.
                    CreateFennotraAppSqlUserInDatabase("FennotraBoard", userId, "db_FennotraAppExecutor");
                }
                // A failing batch throws, so the password is in effect once the batch has run; the
                // affected row count says nothing of it (none when no schema holds a user table).
                return pwd;
            }
            catch (Exception ex)
            {
                // The generated password, if any, is lost here because the fallback below is an
                // empty string.
                _log.Write($"Error to CreateFennotraAppSqlUser: {ex.Message}");
            }
            return string.Empty;
        }

        /// <summary>
        /// Any exception, including one raised while reading the result, is logged and reported as
        /// false, the same as a database that is not found.
        /// </summary>
        public bool DataBaseExists(string databaseName)
        {
            try
            {
                List<SPParameter> parameters = new List<SPParameter>() { new SPParameter() { ParamName = "@DatabaseName", Value = databaseName } };
                string query = "SELECT db_id(@DatabaseName)";
                int result = _dataRepositoryHandler.GetItem<int>(query, CommandType.Text, parameters.ToArray());
                // Database ids are positive, so any found database gives true.
                return result > 0;
            }
            catch (Exception ex)
            {
                _log.Write($"Error to check DataBaseExists:{databaseName} :::: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Hands a script folder to the server-side procedure created by PreInstallSqlObjects. The
        /// procedure lists the folder with dir through xp_cmdshell on the SQL Server host and runs
        /// each matching file with sqlcmd. Results and errors come back only through the log.
        /// </summary>
        public void ExecSqlScripts(string scriptsFolder, string appCode, Hashtable SrvData)
        {
            // The casts throw InvalidCastException for a non-string value, and a missing key
            // yields null; both happen outside any try.
            string dbName = (string)SrvData["DBName"];
            string dbUserName = (string)SrvData["DBUserName"];
            string dbPassword = (string)SrvData["DBPassword"];

            _log.Write("Scripts   Folder: " + scriptsFolder);
            // The path is used by the SQL Server host rather than this process, so it is first
            // converted to UNC form.
            string uncPath = AppHelper.GetUNCPath(scriptsFolder);
            // When GetUNCPath returned the input unchanged and it is still a C: path, GetUNCPath2
            // is tried as a second conversion.
            if (scriptsFolder == uncPath && uncPath.ToUpper().StartsWith("C:"))
            {
                uncPath = AppHelper.GetUNCPath2(scriptsFolder);
            }

            _log.Write("Scripts UNC Path: " + uncPath);

            // This existence check runs from this process, which may see the folder differently
            // from the SQL Server host that later lists it.
            if (Directory.Exists(uncPath))
            {
                // Only files whose names begin with appCode are run, in name order, using the
                // DBUserName and DBPassword credentials from SrvData.
                string query = "EXEC [dbo].[run_sql_scripts_from_directory_v3] @directoryPath = @directoryPath, @username = @username, @password = @password, @database = @database,  @AppCode = @AppCode";
                SPParameter[] parameters = new[]{
                            new SPParameter(){ParamName="@directoryPath", Value=uncPath},
                            new SPParameter(){ParamName="@username", Value=dbUserName},
                            new SPParameter(){ParamName="@password", Value=dbPassword},
                            new SPParameter(){ParamName="@database", Value=dbName},
                            new SPParameter(){ParamName="@AppCode", Value=appCode}
                        };
                // This call sits outside the try, so errors from running the procedure reach the
                // caller; the try below covers only the logging loop.
                List<string> items = _dataRepositoryHandler.GetItemsByDataReader(query, CommandType.Text, parameters);
                try
                {
                    foreach (string scriptItem in items)
                    {
                        _log.Write(scriptItem);
                    }
                }
                catch (Exception ex)
                {
                    _log.Write($"ExecSqlScripts: {query}");
                    _log.Write($"ExecSqlScripts: {ex.Message}");
                }
            }
            else
            {
                _log.Write("Scripts Folder does not exist: " + uncPath);
            }
        }

        /// <summary>
        /// Splits a script file into batches at GO lines and sends each one separately. It returns
        /// true only when every batch ran. Batches sent before a failing one stay applied, because
        /// no transaction is opened here.
        /// </summary>
        public bool ExecSqlScripts(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                _log.Write("File Path of SQL Script could not be null");
                return false;
            }
            if (!_hostingSystem.FileExist(filePath))
            {
                _log.Write("File: " + filePath + " is not exist");
                return false;
            }
            _log.Write($"SQL script is executing => file:{filePath}");
            try
            {
                string sqlQuery = string.Empty;

                // Splitting on \n and \r separately with RemoveEmptyEntries drops both the empty
                // piece between CR and LF and any blank lines. Lines are rejoined with \n.
                foreach (string sqlLine in _hostingSystem.ReadAllText(filePath).Split(new[] { "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // A line acts as a separator only when it is GO alone, in any letter case,
                    // with any surrounding whitespace. For example, CREATE TABLE t(a int) / GO /
                    // INSERT t VALUES(1) makes two calls.
                    if (sqlLine.ToUpperInvariant().Trim() == "GO")
                    {
                        // Two GO lines in a row, or a leading GO, have no batch to send.
                        if (!string.IsNullOrWhiteSpace(sqlQuery))
                        {
                            _dataRepositoryHandler.ExecuteNonQuery(sqlQuery, CommandType.Text);
                        }
                        sqlQuery = string.Empty;
                    }
                    else
                    {
                        sqlQuery += sqlLine + "\n";
                    }
                }
                // Text after the last GO, or a file with no GO at all, is sent as the final batch.
                if (!string.IsNullOrWhiteSpace(sqlQuery))
                {
                    _dataRepositoryHandler.ExecuteNonQuery(sqlQuery, CommandType.Text);
                }
                return true;
            }
            catch (Exception ex)
            {
                _log.Write($"Error to execute SQL script: {_hostingSystem.GetFileName(filePath)}, Message: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Lists user databases, leaving out master, tempdb, model and msdb. On any error the list
        /// created above is returned empty, because the assignment never happened.
        /// </summary>
        public List<string> GetDatabases()
        {
            List<string> items = new List<string>();
            try
            {
                string sqlQry = "SELECT name as output FROM sys.databases WHERE [name] NOT in ('master','tempdb','model','msdb')";
                items = _dataRepositoryHandler.GetItemsByDataReader(sqlQry, CommandType.Text);
            }
            catch (Exception ex)
            {
                _log.Write("Exception to get list of databases => " + ex.Message);
            }
            return items;
        }

        /// <summary>
        /// Returns 0 through ISNULL when _VersionHistory has no rows for targetSchema. When the
        /// table is missing, the batch returns no result set at all. Exceptions are not caught.
        /// </summary>
        public int GetLatestSqlVersionHistory(string targetSchema)
        {
            string sqlStr = @"IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[_VersionHistory]') AND type in (N'U'))
                                BEGIN
	                                SELECT ISNULL(Max(Version), 0) FROM dbo.[_VersionHistory] WHERE TargetSchema = @TargetSchema
                                END";
            List<SPParameter> parameters = new List<SPParameter>();
            parameters.Add(new SPParameter() { ParamName = "@TargetSchema", Value = targetSchema });
            return _dataRepositoryHandler.GetItem<int>(sqlStr, CommandType.Text, parameters.ToArray());
        }

        /// <summary>
        /// Name is the primary key of zzProfile, so at most one row matches; exceptions, including
        /// a missing table, reach the caller.
        /// </summary>
        public string GetZzProfileValue(string name)
        {
            string query = "SELECT [Value] FROM dbo.zzProfile WHERE [Name] = @Name";
            List<SPParameter> parameters = new List<SPParameter>();
            parameters.Add(new SPParameter() { ParamName = "@Name", Value = name });
            return _dataRepositoryHandler.GetItem<string>(query, CommandType.Text, parameters.ToArray());
        }

        /// <summary>
        /// Ensures the role exists and grants it rights on every schema that holds a user table in
        /// the current database. A failing batch throws and gives false.
        /// </summary>
        public bool GrantSqlRoleForExecutor(string roleName)
        {
            // Runs in whatever database the handler's connection is on; no USE switches it, and no
            // user is added to the role.
            try
            {
                //Granting default sql role
                string sqlStr = @"
                        DECLARE @SqlStatement NVARCHAR(max)
                            IF DATABASE_PRINCIPAL_ID(@roleName) IS NULL
                            BEGIN 
                            SELECT @SqlStatement ='CREATE ROLE ' + QUOTENAME(@roleName)
                            EXEC sp_executesql @SqlStatement
                            END
                            DECLARE @tempSchemaTable TABLE(Name SYSNAME)
                            DECLARE @schemaName SYSNAME
                            INSERT INTO @tempSchemaTable
                            SELECT DISTINCT  s.name
                            FROM sys.all_objects ao
                            INNER JOIN sys.schemas s ON s.schema_id = ao.schema_id
                            WHERE ao.type='u' AND s.name<>'sys'

                            WHILE (SELECT COUNT(*) FROM @tempSchemaTable)>0
                            BEGIN
                            SELECT TOP 1 @schemaName = name FROM @tempSchemaTable
                            SELECT @SqlStatement ='
                            GRANT EXECUTE, SELECT,INSERT,DELETE,UPDATE,REFERENCES  ON SCHEMA:: '+QUOTENAME(@schemaName) +' TO ' + QUOTENAME(@roleName)
                            EXEC sp_executesql @SqlStatement
                            DELETE @tempSchemaTable WHERE Name=@schemaName
                            END";

                // Only @roleName is bound, which is the one variable the batch reads besides its
                // own declarations.
                _ = _dataRepositoryHandler.ExecuteNonQuery(sqlStr, CommandType.Text, new SPParameter() { ParamName = "@roleName", Value = roleName });

                return true;
            }
            catch (Exception ex)
            {
                _log.Write($"Exception to add GRANT for role: {roleName} => {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns true when zzProfile does not exist yet, or when a row named appCode has Value 0.
        /// For example, a row (APP1,'0') gives true, a row (APP1,'1') gives false, and no APP1 row
        /// at all also gives false.
        /// </summary>
        public bool IsInitInstallation(string appCode)
        {
            bool isInitInstallation = true;
            string sqlStr = @"SELECT Count(*) FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[zzProfile]') AND type in (N'U')";
            // Counts the zzProfile table first, so the second query never runs against a table
            // that is not there.
            int count = _dataRepositoryHandler.GetItem<int>(sqlStr, CommandType.Text);

            if (count > 0)
            {
                List<SPParameter> parameters = new List<SPParameter>() { new SPParameter() { ParamName = "@AppCode", Value = appCode } };
                isInitInstallation = _dataRepositoryHandler.GetItem<int>("SELECT COUNT(*) From [dbo].[zzProfile] WHERE Name=@AppCode and Value=0", CommandType.Text, parameters.ToArray()) > 0;
            }
            return isInitInstallation;
        }

        public void PreInstallSqlObjects(string dbName)
        {
            // The procedure is looked up in the dbo schema of dbName. A count of 0 leads to the
            // CREATE PROCEDURE below; any other count skips it, so repeated calls do not try to
            // create it twice.
            string query = "Select count(*) From INFORMATION_SCHEMA.ROUTINES Where ROUTINE_NAME = 'RUN_SQL_SCRIPTS_FROM_DIRECTORY_V3' and ROUTINE_SCHEMA = 'DBO' and ROUTINE_CATALOG = @dbName";

            int numOfObjects = _dataRepositoryHandler.GetItem<int>(query, CommandType.Text, new SPParameter() { ParamName = "@dbName", Value = dbName });
            if (numOfObjects == 0)
            {
                // The procedure turns on xp_cmdshell, lists the folder with dir, and runs each
                // file whose name begins with @AppCode through sqlcmd, in name order, using the
                // supplied credentials; the password reaches sqlcmd through SQLCMDPASSWORD, not
                // its command line. It then sets both options back as they were.
                string sqlStr = @"
                                                  CREATE PROCEDURE [dbo].[run_sql_scripts_from_directory_v3](
                                                    @directoryPath varchar(2000),
                                                    @username varchar(100),
                                                    @password varchar(100),
                                                    @database varchar(100),
                                                    @AppCode nvarchar(10)
                                                    )
                                                AS
 
                                                declare @advancedOptions int, @cmdShell int
                                                select @advancedOptions = CONVERT(int, value_in_use) from sys.configurations where name = 'show advanced options'
                                                select @cmdShell = CONVERT(int, value_in_use) from sys.configurations where name = 'xp_cmdshell'

                                                    -- To allow advanced options to be changed.
                                                EXEC sp_configure 'show advanced options', 1
 
                                                RECONFIGURE
 
                                                -- To enable the feature.
                                                EXEC sp_configure 'xp_cmdshell', 1
 
                                                -- To update the currently configured value for this feature.
                                                RECONFIGURE
 
                                                declare @commandPath varchar(200)
                                                set @commandPath='dir /b ""' + @directoryPath  + '""'

                                                    BEGIN TRANSACTION
                                                        CREATE TABLE ##SQLFiles ( SQLFileName VARCHAR(2000))
                                                        INSERT INTO ##SQLFiles
                                                        EXECUTE master.dbo.xp_cmdshell @commandPath 

                                                        DECLARE cFiles CURSOR LOCAL FOR
                                                                SELECT DISTINCT[SQLFileName]
                                                                FROM ##SQLFiles
                                                                WHERE[SQLFileName] IS NOT NULL AND
                                                                        [SQLFileName] != 'NULL'
                                                                     AND 
                                                                     UPPER([SQLFileName]) LIKE (@AppCode+'%')
                                                                ORDER BY[SQLFileName]


                                                        DECLARE @vFileName            VARCHAR(200)
                                                        DECLARE @vSQLStmt             VARCHAR(4000)


                                                        OPEN cFiles
                                                        FETCH NEXT FROM cFiles INTO @vFileName
                                                        WHILE @@FETCH_STATUS = 0
                                                        BEGIN
                                                                Declare @hostName varchar(50)
                                                                select @hostName = @@SERVERNAME

                                                                SET @vSQLStmt = 'set ""SQLCMDPASSWORD=' + @password + '"" && sqlcmd -S ""' + @hostName + '"" -U ""' + @username + '"" -d ""' + @database + '"" -i ""' + @directoryPath + '\' + @vFileName + '""'
                                                                EXECUTE master.dbo.xp_cmdshell @vSQLStmt

                                                                FETCH NEXT FROM cFiles INTO @vFileName
                                                        END

                                                        CLOSE cFiles
                                                        DEALLOCATE cFiles

                                                        DROP TABLE ##SQLFiles
                                                COMMIT TRANSACTION

                                                EXEC sp_configure 'xp_cmdshell', @cmdShell
                                                RECONFIGURE
                                                EXEC sp_configure 'show advanced options', @advancedOptions
                                                RECONFIGURE";

                // Sent as a single batch, so CREATE PROCEDURE is its first statement, as T-SQL
                // requires. In the verbatim string each doubled quote reaches the server as one
                // double quote, which wraps the paths, server name and credentials handed to cmd.
                _dataRepositoryHandler.ExecuteNonQuery(sqlStr, CommandType.Text);
            }
        }

        /// <summary>
        /// Checks role membership in the current database, not whether a login exists.
        /// member_principal_id &gt; 1 leaves out dbo, whose principal_id is 1. The query always
        /// yields exactly one row, 1 or 0, and exceptions are not caught.
        /// </summary>
        public bool SqlUserExist(string userName, string roleName)
        {
            List<SPParameter> parameters = new List<SPParameter>() {
                new SPParameter() { ParamName = "@userName", Value = userName },
                new SPParameter() { ParamName = "@roleName", Value = roleName },
            };
            string query = @"IF EXISTS
(
    SELECT USER_NAME(DRM.member_principal_id) [DatabaseUser]
    FROM sys.database_role_members DRM
        INNER JOIN sys.database_principals DP
            ON DRM.member_principal_id = DP.principal_id
    WHERE DRM.member_principal_id > 1
          AND USER_NAME(DRM.member_principal_id) = @userName
          AND USER_NAME(DRM.role_principal_id) = @roleName
)
    SELECT 1;
ELSE
    SELECT 0;";
            return _dataRepositoryHandler.GetItem<int>(query, CommandType.Text, parameters.ToArray()) > 0;
        }

        /// <summary>
        /// Changes the caller's dictionary as well as the table: MfaSingleSignOn is removed and
        /// server, port and URL entries are set.
        /// </summary>
        public void UpdateZzProfile(SortedDictionary<string, string> appProfile, string httpPort)
        {
            _ = appProfile.Remove("MfaSingleSignOn");
            // Dns.GetHostEntry("") resolves the local machine, so FennotraServer is this host's
            // name.
            appProfile["FennotraServer"] = Dns.GetHostEntry("").HostName;
            appProfile["HTTPPort"] = string.IsNullOrWhiteSpace(httpPort) ? "" : httpPort;
            appProfile["FennotraServerUrl"] = $"http://{appProfile["FennotraServer"]}:{appProfile["HTTPPort"]}";
            string query = @"
                                       IF  NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[zzProfile]') AND type in (N'U'))
                                       CREATE TABLE [dbo].[zzProfile](
                                          [Name] [varchar](50) NOT NULL,
                                          [Value] [varchar](500) NULL,
                                       CONSTRAINT [PK_zzProfile] PRIMARY KEY CLUSTERED
                                          (
                                             [Name] ASC
                                           )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
                                           ) ON [PRIMARY]
                                               ";

            // Creates the table only when missing; this runs outside the try, so a failure here
            // reaches the caller.
            _ = _dataRepositoryHandler.ExecuteNonQuery(query, CommandType.Text);
            try
            {
                foreach (KeyValuePair<string, string> item in appProfile)
                {
                    // IsValid and Message are kept out of the table; every other key, in sorted
                    // key order, is stored.
                    if (item.Key == "IsValid" || item.Key == "Message")
                    {
                        continue;
                    }
                    SPParameter[] param = new[]{
                                new SPParameter(){ParamName="@Name", Value=item.Key},
                                new SPParameter(){ParamName="@Value", Value=item.Value}
                            };
                    // An upsert: UPDATE first, and INSERT only when no row matched. An exception,
                    // for example from a Name over 50 or a Value over 500 characters, ends the
                    // loop there, and the items already written stay.
                    if (_dataRepositoryHandler.ExecuteNonQuery("UPDATE [dbo].[zzProfile] SET [Value]=@Value WHERE [Name]=@Name;", CommandType.Text, param) == 0)
                    {
                        _dataRepositoryHandler.ExecuteNonQuery("INSERT INTO [dbo].[zzProfile] ([Name],[Value]) VALUES(@Name,@Value);", CommandType.Text, param);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Write("UpdateZzProfile: " + ex.Message);
            }
        }

        /// <summary>
        /// Same user, role and grant steps as CreateFennotraAppSqlUser, but switched into dbName
        /// first. The login must already exist.
        /// </summary>
        public bool CreateFennotraAppSqlUserInDatabase(string dbName, string userId, string roleName)
        {
            try
            {
                // dbName is bracketed with each ] doubled, so a]b becomes [a]]b]. The USE switches
                // the database before the user, role and grant steps. sp_addrolemember takes the
                // role first and the member second.
                string query = "USE [" + dbName.Replace("]", "]]") + @"];
                    DECLARE @tempSchemaTable TABLE(Name SYSNAME)
                    DECLARE @schemaName SYSNAME
                    , @SqlStatement NVARCHAR(MAX)
                    IF NOT EXISTS(SELECT principal_id FROM sys.database_principals WHERE name = @userName) BEGIN
                    SELECT @SqlStatement = 'CREATE USER '+QUOTENAME(@userName) +'FOR LOGIN '+QUOTENAME(@userName)
                    EXEC sp_executesql @SqlStatement
                    END
                    IF DATABASE_PRINCIPAL_ID(@roleName) IS NULL
                    BEGIN 
                    SELECT @SqlStatement ='CREATE ROLE ' + QUOTENAME(@roleName)
                    EXEC sp_executesql @SqlStatement
                    END
                    INSERT INTO @tempSchemaTable
                    SELECT DISTINCT  s.name
                    FROM sys.all_objects ao
                    INNER JOIN sys.schemas s ON s.schema_id = ao.schema_id
                    WHERE ao.type='u' AND s.name<>'sys'

                    WHILE (SELECT COUNT(*) FROM @tempSchemaTable)>0
                    BEGIN
                    SELECT TOP 1 @schemaName = name FROM @tempSchemaTable
                    SELECT @SqlStatement ='
                    GRANT EXECUTE, SELECT,INSERT,DELETE,UPDATE,REFERENCES  ON SCHEMA:: '+QUOTENAME(@schemaName) +' TO ' + QUOTENAME(@roleName)
                    EXEC sp_executesql @SqlStatement
                    DELETE @tempSchemaTable WHERE Name=@schemaName
                    END
                    EXEC sp_addrolemember @roleName, @userName";

                List<SPParameter> parameters = new List<SPParameter>();
                parameters.Add(new SPParameter() { ParamName = "@userName", Value = userId });
                parameters.Add(new SPParameter() { ParamName = "@roleName", Value = roleName });

                _ = _dataRepositoryHandler.ExecuteNonQuery(query, CommandType.Text, parameters.ToArray());

                // Like the other batches here, success means the call did not throw.
                return true;
            }
            catch (Exception ex)
            {
                _log.Write($"Error to CreateFennotraAppSqlUser: {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// Runs arbitrary SQL with string parameters. It reports true when at least one row was
        /// affected.
        /// </summary>
        public bool ExecuteNonSqlQuery(string query, Dictionary<string, string> sqlParameters = null)
        {
            try
            {
                // A null or empty dictionary sends the query without parameters.
                if (sqlParameters != null && sqlParameters.Count > 0)
                {
                    List<SPParameter> parameters = new List<SPParameter>();
                    foreach (KeyValuePair<string, string> item in sqlParameters)
                    {
                        parameters.Add(new SPParameter() { ParamName = item.Key ?? "", Value = item.Value });
                    }

                    int ret = _dataRepositoryHandler.ExecuteNonQuery(query, CommandType.Text, parameters.ToArray());

                    // A statement that runs but affects no rows also reports false, the same as a
                    // logged failure.
                    return ret > 0;
                }
                else
                {
                    int ret = _dataRepositoryHandler.ExecuteNonQuery(query, CommandType.Text);

                    return ret > 0;
                }
            }
            catch (Exception ex)
            {
                _log.Write($"Exception to execute {query} => {ex.Message}");
            }
            return false;
        }


        /// <summary>
        /// Parses SERVERPROPERTY('ProductVersion'), for example 15.0.2000.5, into a Version. A null
        /// or unparsable value throws inside the try, so the method returns null.
        /// </summary>
        public Version GetSqlVersion()
        {
            try
            {
                string sqlQuery = "SELECT SERVERPROPERTY('ProductVersion')";

                return new Version(_dataRepositoryHandler.GetItem<string>(sqlQuery, CommandType.Text));
            }
            catch (Exception ex)
            {
                _log.Write($"Exception to get SQL version => {ex.Message}");
            }
            return null;
        }
    }
}
