/*
 * Wraps this machine's file system, paths, clock, random password generation and hidden process
 * start behind IHostingSystem, so services can be given a different implementation. Most members
 * pass straight to System.IO, apart from the null-skipping PathCombine and GeneratePassword. All
 * calls are synchronous, and exceptions from the file system reach the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;

namespace Fennotra.WebserverSetup.Shared.Services
{
    /// <summary>
    /// Thin wrapper over the file system, clock and process start of this machine.
    /// </summary>
    public class HostingSystem : IHostingSystem
    {
        /// <summary>
        /// The 57 characters leave out I, O, l, 0 and 1.
        /// </summary>
        private const string PASSWORD_CHARS = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";

        /// <summary>
        /// Null parts are skipped, so a missing application folder gives the parent path.
        /// </summary>
        public string PathCombine(params string[] paths)
        {
            // For example, PathCombine(@"C:\a", null, "b") gives C:\a\b, where Path.Combine alone
            // would throw on the null.
            return Path.Combine(paths.Where(p => p != null).ToArray());
        }

        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public void DeleteDirectory(string path, bool recursive)
        {
            // Without recursive, Directory.Delete throws on a folder that still holds files or
            // subfolders.
            Directory.Delete(path, recursive);
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public bool FileExist(string path)
        {
            return File.Exists(path);
        }

        public string ReadAllText(string path)
        {
            return File.ReadAllText(path);
        }

        public string GetFileName(string path)
        {
            return Path.GetFileName(path);
        }

        public string GetDirectoryName(string path)
        {
            return Path.GetDirectoryName(path);
        }

        public DirectoryInfo GetDirectoryInformation(string path)
        {
            return new DirectoryInfo(path);
        }

        /// <summary>
        /// By default only the top folder is searched, which the temporary-folder scans rely on.
        /// </summary>
        public string[] GetFiles(string path, string searchPattern = "*", SearchOption searchOption = SearchOption.TopDirectoryOnly)
        {
            return Directory.GetFiles(path, searchPattern, searchOption);
        }

        public FileInfo[] GetFiles(DirectoryInfo directory)
        {
            return directory.GetFiles();
        }

        public string GeneratePassword(int length)
        {
            var bytes = new byte[length];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            // Each random byte picks a character by modulo 57. For example, byte 200 gives 200 %
            // 57 = 29, which is 'f'.
            return new string(bytes.Select(b => PASSWORD_CHARS[b % PASSWORD_CHARS.Length]).ToArray());
        }

        public DateTime GetDateTimeNow()
        {
            // This is local time, not UTC.
            return DateTime.Now;
        }

        public string GetTempPath()
        {
            return Path.GetTempPath();
        }

        /// <summary>
        /// Starts the program without a window and returns at once.
        /// </summary>
        public void StartProcessHidden(string exeFile, string arguments, string workingDirectory)
        {
            // Output is not redirected, and the process is neither awaited nor kept.
            Process.Start(new ProcessStartInfo(exeFile, arguments)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
        }
    }
}
