/*
 * Reserves the web server URLs for an account by running netsh through the command executer, and
 * deletes the same reservations. GetUrls builds the URL list from the service data for both
 * operations, so a delete with the same data matches what was reserved. Nothing is returned:
 * netsh's output and errors go only to the progress callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Fennotra.WebserverSetup.Shared.Helper;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using Fennotra.WebserverSetup.Shared.Services.Log;

namespace Fennotra.WebserverSetup.Shared.Services
{
    /// <summary>
    /// Reserves the web server's HTTP and, when set, HTTPS port URLs for the service account with
    /// netsh, and removes them again.
    /// </summary>
    public class WebServerConfigurator : IWebServerConfigurator
    {
        private const string LOCAL_SYSTEM_ACCOUNT = @"NT AUTHORITY\SYSTEM";
        private readonly IHostCmdExecuter _hostCmdExecuter;
        private readonly ILog _log;

        public WebServerConfigurator(IHostCmdExecuter hostCmdExecuter, ILog log)
        {
            _hostCmdExecuter = hostCmdExecuter;
            _log = log;
        }

        public void Configure(Hashtable srvData, Action progressCallback)
        {
            // The LocalSystem value is read as text and converted by Converter.StringToBoolean.
            // When it yields true, the reservation goes to the SYSTEM account and DomainUserName
            // is ignored.
            string user = Converter.StringToBoolean(Convert.ToString(srvData["LocalSystem"]))
                ? LOCAL_SYSTEM_ACCOUNT
                : Convert.ToString(srvData["DomainUserName"]);
            foreach (string url in GetUrls(srvData))
            {
                _log.Write($"Reserving {url} for {user}");
                // The quotes keep a user name with spaces, such as NT AUTHORITY\SYSTEM, as one
                // argument. No working directory is passed.
                _hostCmdExecuter.Execute("netsh", $"http add urlacl url={url} user=\"{user}\"", null, progressCallback, progressCallback);
            }
        }

        public void DeleteUrlAcl(Hashtable srvData, Action progressCallback)
        {
            foreach (string url in GetUrls(srvData))
            {
                // The delete uses the URL alone, so it removes the reservation whichever user it
                // was made for.
                _hostCmdExecuter.Execute("netsh", $"http delete urlacl url={url}", null, progressCallback, progressCallback);
            }
        }

        private static IEnumerable<string> GetUrls(Hashtable srvData)
        {
            yield return $"http://+:{srvData["HttpPort"]}/";
            string httpsPort = Convert.ToString(srvData["HTTPSPort"]);
            if (!string.IsNullOrWhiteSpace(httpsPort))
            {
                yield return $"https://+:{httpsPort}/";
            }
        }
    }
}
