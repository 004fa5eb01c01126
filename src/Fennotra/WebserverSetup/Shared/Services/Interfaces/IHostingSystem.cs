/*
 * Puts path handling, directory and file access, password generation, the clock, the temp path and
 * hidden process start behind one interface. Code written against it can take any implementation
 * of these operations.
 */
using System;
using System.IO;

namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IHostingSystem
    {
        string PathCombine(params string[] paths);

        void CreateDirectory(string path);

        void DeleteDirectory(string path, bool recursive);

        bool DirectoryExists(string path);

        bool FileExist(string path);

        string ReadAllText(string path);

        string GetFileName(string path);

        string GetDirectoryName(string path);

        DirectoryInfo GetDirectoryInformation(string path);

        /// <summary>
        /// With the defaults, this matches every file directly in the folder and none in its
        /// subfolders.
        /// </summary>
        string[] GetFiles(string path, string searchPattern = "*", SearchOption searchOption = SearchOption.TopDirectoryOnly);

        FileInfo[] GetFiles(DirectoryInfo directory);

        string GeneratePassword(int length);

        DateTime GetDateTimeNow();

        string GetTempPath();

        void StartProcessHidden(string exeFile, string arguments, string workingDirectory);
    }
}
