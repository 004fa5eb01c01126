/*
 * Grants the Everyone group extra file-system rights across a directory tree. GrantDirAccess
 * checks the path through IHostingSystem and hands it to GrantDirInfoAccess. GrantDirInfoAccess
 * adds an allow rule on the folder, then recurses into subfolders and passes each file to
 * GrantFileInfoAccess. A failure is logged at the item where it happens; for a directory, it skips
 * whatever of that directory was not yet reached.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using Fennotra.WebserverSetup.Shared.Services.Log;

namespace Fennotra.WebserverSetup.Shared.Services
{
    public class DirectoryFileAccessService : IDirectoryFileAccessService
    {
        private readonly IHostingSystem _hostingSystem;
        private readonly ILog _log;

        public DirectoryFileAccessService(IHostingSystem hostingSystem, ILog log)
        {
            _hostingSystem = hostingSystem;
            _log = log;
        }

        /// <summary>
        /// Adds an allow rule to the file's existing ACL rather than replacing it; a null file is
        /// ignored without a log entry.
        /// </summary>
        public void GrantFileInfoAccess(FileInfo dInfo, FileSystemRights fsr)
        {
            if (dInfo == null)
            {
                return;
            }
            if (!dInfo.Exists)
            {
                _log.Write("Warning " + dInfo.Name + " is not exist");
                return;
            }
            try
            {
                FileSecurity fileAccess = dInfo.GetAccessControl();
                fileAccess.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                                                                               fsr,
                                                                               AccessControlType.Allow));

                dInfo.SetAccessControl(fileAccess);
            }
            catch (Exception ex)
            {
                _log.Write($"Error to GrantDirInfoAccess => {dInfo.Name} === " + ex.Message);
            }
        }

        public void GrantDirInfoAccess(DirectoryInfo dInfo, FileSystemRights fsr)
        {
            if (dInfo == null)
            {
                return;
            }
            if (!dInfo.Exists)
            {
                _log.Write("Warning " + dInfo.Name + " is not exist");
                return;
            }
            try
            {
                DirectorySecurity dirAccess = dInfo.GetAccessControl();
                // NoPropagateInherit limits inheritance to direct children, which is why the
                // method also walks subfolders and files itself.
                dirAccess.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                                                                   fsr, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                                                                   PropagationFlags.NoPropagateInherit,
                                                                   AccessControlType.Allow));

                dInfo.SetAccessControl(dirAccess);

                // Each recursive call catches its own exceptions, so one failing child does not
                // stop its siblings.
                dInfo.GetDirectories().ToList().ForEach(d => GrantDirInfoAccess(d, fsr));

                dInfo.GetFiles().ToList().ForEach(f => GrantFileInfoAccess(f, fsr));
            }
            catch (Exception ex)
            {
                _log.Write("Error to GrantDirInfoAccess => " + dInfo.Name + " === " + ex.Message);
            }
        }

        /// <summary>
        /// A null or empty path returns quietly; a missing directory is logged as a warning.
        /// </summary>
        public void GrantDirAccess(string fullPath, FileSystemRights fsr)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                return;
            }
            if (!_hostingSystem.DirectoryExists(fullPath))
            {
                _log.Write("Warning " + fullPath + " is not exist");
                return;
            }
            try
            {
                GrantDirInfoAccess(_hostingSystem.GetDirectoryInformation(fullPath), fsr);
            }
            catch (Exception ex)
            {
                _log.Write($"GrantDirAccess of {fullPath} ===> {ex.Message}");
            }
        }
    }
}
