/*
 * Sets up the web server from the service data and removes its URL reservations, reporting through
 * a progress callback.
 */
using System;
using System.Collections;

namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IWebServerConfigurator
    {
        void Configure(Hashtable srvData, Action progressCallback);

        void DeleteUrlAcl(Hashtable srvData, Action progressCallback);
    }
}
