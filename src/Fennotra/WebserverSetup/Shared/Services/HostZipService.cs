/*
 * Unpacks every downloaded package by running the archiver from the application folder once per
 * *.jz file in the temporary folder. The calls run one after another, each waiting for its process
 * to exit. Output and error lines reach the callbacks through the command executer.
 */
using System;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using Fennotra.WebserverSetup.Shared.Services.Log;

namespace Fennotra.WebserverSetup.Shared.Services
{
    public class HostZipService : IHostZipService
    {
        private readonly IHostingSystem _hostingSystem;
        private readonly ILog _log;
        private readonly IHostCmdExecuter _hostCmdExecuter;

        public HostZipService(IHostingSystem hostingSystem, ILog log, IHostCmdExecuter hostCmdExecuter)
        {
            _hostingSystem = hostingSystem;
            _log = log;
            _hostCmdExecuter = hostCmdExecuter;
        }

        /// <summary>
        /// Extracts every *.jz package in sourceDir with appDir\7zDec.exe, keeping the paths inside
        /// the package, so the contents land under sourceDir.
        /// </summary>
        public void ExtractFiles(string sourceDir, string appDir, Action outputCallback, Action errorCallback)
        {
            // The archiver is taken from appDir, so it must already be there before any package is
            // extracted.
            string archiver = _hostingSystem.PathCombine(appDir, VariableName.ARCHIVER);
            foreach (string package in _hostingSystem.GetFiles(sourceDir, "*.jz"))
            {
                _log.Write("Extracting " + _hostingSystem.GetFileName(package));
                // The path is quoted so spaces survive. Because the working directory is
                // sourceDir, the x command unpacks relative to it.
                _hostCmdExecuter.Execute(archiver, $"x \"{package}\"", sourceDir, outputCallback, errorCallback);
            }
        }
    }
}
