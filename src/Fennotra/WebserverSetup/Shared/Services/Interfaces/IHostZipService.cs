/*
 * Extracts files from a source folder into the application folder, reporting through output and
 * error callbacks.
 */
using System;

namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IHostZipService
    {
        void ExtractFiles(string sourceDir, string appDir, Action outputCallback, Action errorCallback);
    }
}
