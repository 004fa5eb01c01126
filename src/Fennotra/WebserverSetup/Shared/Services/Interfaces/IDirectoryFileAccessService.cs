/*
 * Grants the given file system rights on a FileInfo, a DirectoryInfo, or a directory given by its
 * full path.
 */
using System.IO;
using System.Security.AccessControl;

namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IDirectoryFileAccessService
    {
        void GrantFileInfoAccess(FileInfo dInfo, FileSystemRights fsr);

        void GrantDirInfoAccess(DirectoryInfo dInfo, FileSystemRights fsr);

        void GrantDirAccess(string fullPath, FileSystemRights fsr);
    }
}
