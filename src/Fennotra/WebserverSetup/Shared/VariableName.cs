/*
 * Holds shared constants for the web server setup, including service and executable names,
 * configuration paths relative to system folders, registry and event log names, SQL script search
 * filters, messages for email and account checks, and the file set for SSL updates. Members
 * declared const are fixed values. The static fields built with Path.Combine are computed at run
 * time from the machine's special folders.
 */
using System;
using System.IO;

namespace Fennotra.WebserverSetup.Shared
{
    public static class VariableName
    {
        public const string APPLICATION = "WebServer";
        public const string DISPLAY_NAME = "Fennotra WebServer";
        public const string FILEBEATSERVICE = "fennotra.filebeat";
        public const string WEBSERVER_VERKEY = "Web Server Version:";
        public const string ENV_VARIABLE = "FennotraRepo";
        public const string API_ENV_VARIABLE = "FennotraWebApi";
        public const string WEBSERVERNAME = "FennotraWebServer";
        /// <summary>
        /// Relative path; GetConfiguration joins it to the common application data folder to find
        /// the service data file.
        /// </summary>
        public const string DATACFGPATH = @"Fennotra Software\WebServer\ServiceData.cfg";
        public const string APPLICATIONCFGPATH = @"Fennotra Software\Applications.cfg";
        public const string FENNOTRA_EXE = "sbbwin.exe";
        public const string TEMPLATE_RUNNER_UTILITY_EXE = "TemplateRunnerUtility.exe";
        public const string TEMPLATE_RUNNER_UTILITY_NAME = "FennotraTemplateRunnerUtility";
        public const string DISPLAY_NAME_KEY = "DisplayName";
        public const string UNINSTALL_KEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        public const string REPOSITORY_LIST = "_repository.list";
        public const string TMP_REPOSITORY_LIST = "_repository_tmp.list";
        /// <summary>
        /// ARCHIVER and DEC_NAME_S hold the same file name.
        /// </summary>
        public const string ARCHIVER = "7zDec.exe";
        public const string VERKEY = "Version:";
        public const string EVENT_VIEWER_SOURCE = "WebServer/Installer";
        public const string EVENT_VIEWER_LOG_NAME = "Application";
        public const string DefaultEmailSender = "NoReply@vendor.example";
        public const string INVALID_EMAILADDRESS = "Invalid email address";
        public const string DefaultEmailSubject = "this is a smtp test email.";
        public const string DefaultEmailBody = "this is smtp test email body";
        public const string SMTP_AVAILABLE = "SMTP connection is available";
        public const string SMTP_NOT_AVAILABLE = "SMTP connection isn't available";
        public const string GETREPO_TOKEN = "<GETREPO_TOKEN>";
        public const string ACCOUNTINFO_TOKEN = "<ACCOUNTINFO_TOKEN>";
        /// <summary>
        /// A name ending in INIT_SQL_SEARCH_FILTER or UPDATE_CUSTOM_SQL_SEARCH_FILTER also ends in
        /// this value, and one ending in UPDATE_CUSTOM_SQL_SEARCH_FILTER also ends in
        /// UPDATE_SQL_SEARCH_FILTER. If these are used as suffix checks, the order in which they
        /// are tested decides which one matches.
        /// </summary>
        public const string GENERIC_SQL_SEARCH_FILTER = ".SQL.JZ";
        public const string INIT_SQL_SEARCH_FILTER = ".INIT.SQL.JZ";
        public const string UPDATE_SQL_SEARCH_FILTER = "UPDATE.SQL.JZ";
        public const string UPDATE_CUSTOM_SQL_SEARCH_FILTER = ".UPDATE.SQL.JZ";
        public const string COMMON_SQL_SEARCH_FILTER = "SQLSCRIPTS";
        public const string UTILS_SEARCH_FILTER = "Utils.jz";
        public const string SETUP_CORE_SEARCH_FILTER = "SetupCore.jz";
        public const string UPDATE_LOGFILE_KEY = "update.log";
        public const string DEC_NAME_S = "7zDec.exe";
        public const string PACKAGE_FOLDER = "Packages";
        public const string HEADER_KEY_HYBRID = "HYBRID_SYNC_ACCOUNT";
        public const string HEADER_KEY_FENNOTRA_APPS = "FENNOTRA_APPS_ACCOUNT";
        public const string WEB_SERVER_STATUS = "webserverstatus";
        public const string WEB_SERVER_STATUS_UPDATE = "webserverstatusupdate";
        //***************Fennotra Application Constants******************
        public const string FennotraAppSqlUser = "jonasapp";
        public const int SqlPasswordLength = 14;
        public const string FennotraAppSqlExecutorRole = "db_FennotraAppExecutor";
        public const string APPLICATION_CODE_PREFIX = "JA_";
        public const string ZIP_S = @"7z";
        public const string ASP_NETCORE_ENV_NAME = "ASPNETCORE_ENVIRONMENT";
        //***************SSL Update Constants*************************
        public static readonly string[] SslUpdateFiles = new[] { "jonasapp.pfx", "key.txt", "UpdateCert.ps1" };
        /// <summary>
        /// Members are numbered 0, 1 and 2 in declaration order, which matches the positions of the
        /// pfx, key and script names in SslUpdateFiles, so the two must be reordered together.
        /// </summary>
        public enum SslUpdateFileIndex
        {
            pfx,
            key,
            script
        }
        /// <summary>
        /// ProgramFiles follows process bitness: a 32-bit process on 64-bit Windows gets the x86
        /// Program Files folder.
        /// </summary>
        public static string FennotraSoftwareDirectory =  Path.Combine(Environment.GetFolderPath( Environment.SpecialFolder.ProgramFiles), "Fennotra Software Applications");
        //***************Check Installer Version*************************
        public static string INSTALLER_UPDATER_DIR = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Fennotra Software", "WebServer");
        public static class WinAccountMessage
        {
            public const string UserValid = "Successfully validated";
            public const string FailedToValidate = "Could not validate the account";
            public const string NotValidateAccount = "account name or password isn't correct";
        }
    }
}
