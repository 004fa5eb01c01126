using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fennotra.WebserverSetup.Shared.Enums;
using Fennotra.WebserverSetup.Shared.Models;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using Fennotra.WebserverSetup.Shared.Services.Log;
using Fennotra.WebserverSetup.Shared.Utilities;

namespace Fennotra.WebserverSetup.Shared.Services
{
    /// <summary>
    /// The package repository: each application code has its _repository.list and packages under
    /// &lt;code&gt;/. A package line is a file name ending in .jz, optionally followed by a space
    /// and its version; other lines are information only.
    /// </summary>
    public class HostRepoService : IHostRepoService
    {
        private readonly RepositoryClient _client;
        private readonly ILog _log;
        private readonly IHostingSystem _hostingSystem;

        public HostRepoService(string envVariableName, ILog log, IHostingSystem hostingSystem)
        {
            _client = new RepositoryClient(envVariableName, log);
            _log = log;
            _hostingSystem = hostingSystem;
        }

        public IEnumerable<AppCodeInfo> GetApplicationCodes()
        {
            string json = _client.GetString("applications");
            return json == null ? null : SerializerFactory.Create().Deserialize<List<AppCodeInfo>>(json);
        }

        public List<string> GetDefaultApplicationCodes()
        {
            return new List<string> { VariableName.APPLICATION_CODE_PREFIX + AppCode.WS };
        }

        /// <summary>
        /// The lines of every code's list, in the order of the codes; null when any list can't be
        /// read.
        /// </summary>
        public IEnumerable<string> GetAllAppRepoList(IEnumerable<string> applicationCodes)
        {
            if (applicationCodes == null)
            {
                return null;
            }
            var lines = new List<string>();
            foreach (string code in applicationCodes)
            {
                List<string> codeLines = GetRepoList(code);
                if (codeLines == null)
                {
                    return null;
                }
                lines.AddRange(codeLines);
            }
            return lines;
        }

        /// <summary>
        /// Saves the package of each package line into targetDir, from the first code whose list
        /// holds it. False when one of them could not be saved.
        /// </summary>
        public bool DownloadAllRepoFiles(string targetDir, IEnumerable<string> applicationCodes, IEnumerable<string> repoLines)
        {
            _hostingSystem.CreateDirectory(targetDir);
            var missing = new HashSet<string>(repoLines.Select(GetPackageFile).Where(f => f != null), StringComparer.OrdinalIgnoreCase);
            bool allSaved = true;
            foreach (string code in applicationCodes)
            {
                foreach (string package in (GetRepoList(code) ?? new List<string>()).Select(GetPackageFile).Where(missing.Contains).ToList())
                {
                    missing.Remove(package);
                    allSaved &= _client.DownloadFile($"{code}/{package}", _hostingSystem.PathCombine(targetDir, package));
                }
            }
            foreach (string package in missing)
            {
                _log.Write($"Package {package} is in no repository list");
            }
            return allSaved && missing.Count == 0;
        }

        /// <summary>
        /// Saves the Jcomm setup into targetDir and gives its path, or null.
        /// </summary>
        public Task<string> DownloadJcommSetup(string targetDir)
        {
            return Task.Run(() =>
            {
                _hostingSystem.CreateDirectory(targetDir);
                string setup = _hostingSystem.PathCombine(targetDir, "JcommSetup.exe");
                return _client.DownloadFile("Jcomm/JcommSetup.exe", setup) ? setup : null;
            });
        }

        private List<string> GetRepoList(string code)
        {
            string text = _client.GetString($"{code}/{VariableName.REPOSITORY_LIST}");
            return text?.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        }

        /// <summary>
        /// The package file of a repository line, e.g. "WebServer.jz 2.1" gives "WebServer.jz"; null
        /// for an information line.
        /// </summary>
        public static string GetPackageFile(string line)
        {
            string file = line.Trim().Split(' ')[0];
            return file.EndsWith(".jz", StringComparison.OrdinalIgnoreCase) ? file : null;
        }
    }
}
